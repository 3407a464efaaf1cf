namespace Zalvinia.Domain;

/// <summary>
/// Positional record, so equality compares all eight values.
/// </summary>
public sealed record Score(
    double GrossWpm,
    double NetWpm,
    double Accuracy,
    int CorrectFinal,
    int UncorrectedErrors,
    int Attempts,
    int Errors,
    double Seconds);

/// <summary>
/// LessonId is null when the suggestion names no lesson.
/// </summary>
public sealed record Recommendation(
    string Title,
    string Reason,
    string Mode,
    string? LessonId = null);
