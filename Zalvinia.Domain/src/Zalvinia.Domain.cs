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

/// <summary>
/// One exercise. Category is the level name, "Key mastery lab" or "Scenario studio"; Step is the
/// exercise's place within its unit.
/// </summary>
public sealed record Lesson(
    string Id,
    string Category,
    string Title,
    string Description,
    string Text,
    string Keys,
    int Minutes,
    int Order,
    double RequiredAccuracy,
    double RequiredWpm,
    int Difficulty,
    string Track,
    string Kind,
    int Unit,
    int Step,
    string Layout,
    string Coach,
    string Focus);

public sealed record KeyPerformance(int Attempts, int Errors);

public sealed record PracticeMode(string Id, string Title, string Description, string Icon, string Category);

/// <summary>
/// A saved practice result. A new session is completed now, in UTC, from the keyboard.
/// </summary>
public sealed class PracticeSession
{
    public Guid Id { get; set; }
    public Guid ProfileId { get; set; }
    public string Mode { get; set; } = "";
    public string LessonId { get; set; } = "";
    public string Layout { get; set; } = "QWERTY";
    public string InputKind { get; set; } = "keyboard";
    public string CorrectionPolicy { get; set; } = "correct";
    public double Seconds { get; set; }
    public int Attempts { get; set; }
    public int Errors { get; set; }
    public int CorrectFinal { get; set; }
    public int UncorrectedErrors { get; set; }
    public double GrossWpm { get; set; }
    public double NetWpm { get; set; }
    public double Accuracy { get; set; }
    public int Xp { get; set; }
    public bool Passed { get; set; }
    public string KeyStatsJson { get; set; } = "{}";
    public string CurriculumVersion { get; set; } = "";
    public DateTime CompletedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A local learner. A new profile has a fresh id, a daily goal of 10 minutes, QWERTY and the
/// light theme.
/// </summary>
public sealed class LearnerProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OwnerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string AgeGroup { get; set; } = "adult";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public int DailyGoalMinutes { get; set; } = 10;
    public string Layout { get; set; } = "QWERTY";
    public string Theme { get; set; } = "light";
}
