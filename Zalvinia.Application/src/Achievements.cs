namespace Zalvinia.Application;

public enum AchievementMeasure { Sessions, StreakDays, QualifiedSpeed, PreciseSessions, CompletedLessons, ModesTried, CorrectCharacters }

public sealed record AchievementDefinition(string Id, string Icon, string Title, string Description, AchievementMeasure Measure, int Target);

/// <summary>Awards earned from the learner summary's totals.</summary>
public static class Achievements
{
    public static IReadOnlyList<AchievementDefinition> All { get; } =
    [
        new("first-practice", "sparkles", "First steps", "Save your first practice.", AchievementMeasure.Sessions, 1),
        new("steady-habit", "activity", "Steady habit", "Save 25 practices.", AchievementMeasure.Sessions, 25),
        new("three-days", "daily", "Three days in a row", "Practice on three consecutive days.", AchievementMeasure.StreakDays, 3),
        new("full-week", "flag", "A full week", "Practice on seven consecutive days.", AchievementMeasure.StreakDays, 7),
        new("speed-30", "bolt", "Steady speed", "Reach 30 net WPM in a practice of at least 30 seconds.", AchievementMeasure.QualifiedSpeed, 30),
        new("precise-10", "target", "Precise hands", "Finish 10 practices of at least 30 seconds with 98% accuracy.", AchievementMeasure.PreciseSessions, 10),
        new("lessons-10", "book", "Lesson by lesson", "Complete 10 lessons.", AchievementMeasure.CompletedLessons, 10),
        new("modes-5", "shuffle", "Explorer", "Try five practice modes.", AchievementMeasure.ModesTried, 5),
        new("characters-10000", "type", "Ten thousand keys", "Type 10,000 correct characters.", AchievementMeasure.CorrectCharacters, 10000)
    ];

    public static long Progress(AchievementDefinition definition, LearnerSummary summary) => definition.Measure switch
    {
        AchievementMeasure.Sessions => summary.SessionCount,
        AchievementMeasure.StreakDays => LongestStreak(summary.PracticeDays),
        AchievementMeasure.QualifiedSpeed => (long)summary.QualifiedBestWpm,
        AchievementMeasure.PreciseSessions => summary.PreciseSessions,
        AchievementMeasure.CompletedLessons => summary.CompletedLessonIds.Count,
        AchievementMeasure.ModesTried => summary.Modes.Count,
        _ => summary.CorrectCharacters
    };

    /// <summary>The longest run of consecutive calendar days with practice.</summary>
    private static int LongestStreak(IEnumerable<DateTime> days)
    {
        int longest = 0, run = 0; DateTime? previous = null;
        foreach (var day in days.Select(x => x.Date).Distinct().Order())
        {
            run = previous == day.AddDays(-1) ? run + 1 : 1;
            longest = Math.Max(longest, run); previous = day;
        }
        return longest;
    }
}
