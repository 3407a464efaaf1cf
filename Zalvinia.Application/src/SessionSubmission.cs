/*
 * Immutable records that carry data between layers: one submitted typing session with a per-key
 * performance map, a learner's aggregated practice totals, and a dashboard bundle of a profile,
 * session list, profile list and summary.
 */
using Zalvinia.Domain;

namespace Zalvinia.Application;

/// <summary>
/// Record equality compares Keys by reference, so two submissions with identical key entries are
/// unequal unless they share one dictionary instance.
/// </summary>
public sealed record SessionSubmission(Guid Id, Guid ProfileId, string Mode, string? LessonId, string Expected, string Typed, int Attempts, int Errors, double Seconds, string InputKind, string Layout, string CorrectionPolicy, Dictionary<string, KeyPerformance> Keys);
public sealed record LearnerSummary(int SessionCount, double TotalSeconds, long CorrectCharacters, int TotalXp, IReadOnlyList<string> CompletedLessonIds, IReadOnlyList<string> Modes, IReadOnlyList<DateTime> PracticeDays, double QualifiedBestWpm, int PreciseSessions, double TodaySeconds, PracticeSession? LatestKeyboard, IReadOnlyList<PracticeSession> WeeklyAverages);
public sealed record DashboardData(LearnerProfile Profile, IReadOnlyList<PracticeSession> Sessions, IReadOnlyList<LearnerProfile> Profiles, LearnerSummary Summary);
