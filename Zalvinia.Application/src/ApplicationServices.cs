/*
 * Immutable records carrying history query options, a page of sessions, and per-key and per-finger
 * tallies with derived accuracy, gathered into one progress summary.
 */
using Zalvinia.Domain;

namespace Zalvinia.Application;

public sealed record HistoryFilter(int Days = 30, string InputKind = "keyboard", string Layout = "all");
public sealed record SessionPage(IReadOnlyList<PracticeSession> Items, int Total, int Page, int PageSize);
public sealed record KeyAnalysis(string Key, long Attempts, long Errors)
{
    /// <summary>
    /// 200 attempts with 10 errors gives 95; zero attempts reports 100 instead of dividing by zero.
    /// </summary>
    public double Accuracy => Attempts == 0 ? 100 : (Attempts - Errors) * 100.0 / Attempts;
}
public sealed record FingerAnalysis(string Hand, int Finger, long Attempts, long Errors)
{
    public double Accuracy => Attempts == 0 ? 100 : (Attempts - Errors) * 100.0 / Attempts;
    /// <summary>
    /// Fingers 0 to 3 name pinky through index; any other number gets thumb / other.
    /// </summary>
    public string Label => $"{Hand} {Finger switch { 0 => "pinky", 1 => "ring", 2 => "middle", 3 => "index", _ => "thumb / other" }}";
}
public sealed record ProgressOverview(int Count, double AverageNetWpm, double BestNetWpm, double Accuracy,
    double TotalSeconds, long CorrectCharacters, IReadOnlyList<PracticeSession> DailyAverages,
    IReadOnlyList<KeyAnalysis> Keys, IReadOnlyList<FingerAnalysis> Fingers);
