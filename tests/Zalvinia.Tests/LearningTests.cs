using Zalvinia.Application;
using Zalvinia.Domain;
using Zalvinia.Engine;

namespace Zalvinia.Tests;

public class LearningTests
{
    private static readonly Curriculum Curriculum = new();
    private static Lesson Classic(int index) => Curriculum.Classic[index];

    [Fact]
    public void ScoringCountsRemainingMistakesAgainstNetSpeed()
    {
        var score = TypingScorer.Calculate("hello world", "hellx world", 12, 2, 6);
        Assert.Equal(10, score.CorrectFinal);
        Assert.Equal(1, score.UncorrectedErrors);
        Assert.Equal(24, score.GrossWpm);
        Assert.Equal(12, score.NetWpm);
        Assert.Equal(83.33, score.Accuracy);
        Assert.Throws<ArgumentException>(() => TypingScorer.Calculate("abc", "xyz", 3, 1, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => TypingScorer.Calculate("abc", "abc", 2, 0, 5));
    }

    [Fact]
    public void PassNeedsAccuracySpeedAndCorrectText()
    {
        var lesson = Classic(0);
        var perfect = TypingScorer.Calculate(lesson.Text, lesson.Text, lesson.Text.Length, 0, 30);
        Assert.True(LearningRules.Pass(perfect, lesson));
        var slow = TypingScorer.Calculate(lesson.Text, lesson.Text, lesson.Text.Length, 0, 600);
        Assert.False(LearningRules.Pass(slow, lesson));
        var half = lesson.Text[..(lesson.Text.Length / 2)];
        Assert.False(LearningRules.Pass(TypingScorer.Calculate(lesson.Text, half, half.Length, 0, 5), lesson));
        var assessment = lesson with { Kind = "Assessment" };
        var oneWrong = "x" + lesson.Text[1..];
        Assert.True(LearningRules.Pass(TypingScorer.Calculate(lesson.Text, oneWrong, oneWrong.Length, 1, 30), lesson));
        Assert.False(LearningRules.Pass(TypingScorer.Calculate(lesson.Text, oneWrong, oneWrong.Length, 1, 30), assessment));
    }

    [Fact]
    public void EveryClassicLessonCanBePassedAtItsTargets()
    {
        Assert.Equal(22, Curriculum.Classic.Count);
        Assert.Equal(22, Curriculum.Classic.Select(x => x.Id).Distinct().Count());
        foreach (var lesson in Curriculum.Classic)
        {
            Assert.Equal(("Classic", "Practice"), (lesson.Track, lesson.Kind));
            Assert.Same(lesson, Curriculum.Find(lesson.Id));
            var seconds = TypingScorer.Elements(lesson.Text).Length / 5.0 / (lesson.RequiredWpm + 5) * 60;
            Assert.True(LearningRules.Pass(TypingScorer.Calculate(lesson.Text, lesson.Text, lesson.Text.Length, 0, seconds), lesson), lesson.Id);
        }
    }

    [Fact]
    public void LevelXpRecommendationAndEntitlements()
    {
        Assert.Equal((1, 2, 3), (LearningRules.Level(99), LearningRules.Level(100), LearningRules.Level(400)));
        Assert.Equal(1, LearningRules.Xp(new Score(0, 0, 100, 0, 0, 0, 0, 1)));
        Assert.Equal(500, LearningRules.Xp(new Score(0, 0, 100, 5000, 0, 5000, 0, 600)));
        var lessons = Curriculum.ForLayout("QWERTY");
        var first = LearningRules.Recommend([], lessons);
        Assert.Equal(("lesson", lessons[0].Id), (first.Mode, first.LessonId));
        var careless = new PracticeSession { Accuracy = 80 };
        Assert.Equal("accuracy", LearningRules.Recommend([careless], lessons).Mode);
        var passed = new PracticeSession { Accuracy = 99, Passed = true, LessonId = lessons[0].Id };
        Assert.Equal(lessons[1].Id, LearningRules.Recommend([passed], lessons).LessonId);
        Assert.Equal("test", LearningRules.Recommend([passed], lessons, lessons.Select(x => x.Id).ToHashSet()).Mode);
        Assert.True(Entitlements.Allows("Personal", "practice"));
        Assert.False(Entitlements.Allows("Family", "organization"));
        Assert.True(Entitlements.Allows("School", "family"));
        Assert.False(Entitlements.Allows("Institution", "unknown"));
    }

    [Fact]
    public void CurriculumPerLayoutAndPassagesForEachKindOfMode()
    {
        foreach (var layout in new[] { "QWERTY", "AZERTY", "DVORAK" })
        {
            var lessons = Curriculum.ForLayout(layout);
            Assert.Equal(2880, lessons.Count);
            Assert.All(lessons, x => Assert.True(x.Layout == "all" || x.Layout == layout));
        }
        Assert.Throws<ArgumentException>(() => Curriculum.ForLayout("qwerty"));
        Assert.Equal(Classic(3).Text, Curriculum.Passage("lesson", Classic(3).Id));
        Assert.Equal(Curriculum.ForLayout("QWERTY")[0].Text, Curriculum.Passage("lesson", "missing"));
        Assert.Equal("my text", Curriculum.Passage("custom", custom: "  my text "));
        Assert.StartsWith("Your ideas", Curriculum.Passage("custom", custom: " "));
        Assert.All(Curriculum.Passage("weak", keys: "q", seed: 3).Split(' '), group => Assert.Matches("^q+$", group));
        Assert.Equal(Curriculum.PracticePassage("daily"), Curriculum.PracticePassage("daily"));
        Assert.Equal(Curriculum.Passage("words", seed: 9), Curriculum.Passage("words", seed: 9));
        Assert.True(Curriculum.PracticePassage("words", minimumCharacters: 3000, seed: 1).Length >= 3000);
        Assert.Equal(Classic(0).Text, Curriculum.PracticePassage("lesson", Classic(0).Id, minimumCharacters: 3000));
        Assert.Equal(20, Curriculum.Modes.Count);
        foreach (var mode in Curriculum.Modes)
        {
            Assert.False(string.IsNullOrWhiteSpace(Curriculum.PracticePassage(mode.Id, seed: 5)), mode.Id);
            Assert.NotNull(IconCatalog.Get(mode.Icon));
        }
    }

    [Fact]
    public void KeyGuidanceForHomeShiftedAndNumericPadKeys()
    {
        var f = KeyGuidanceCatalog.Find("f", "QWERTY")!;
        Assert.Equal(("Left", 3, "index finger", "f"), (f.Hand, f.Finger, f.FingerName, f.HomeKey));
        Assert.Equal("This finger is already on its home key, then return to F.", f.Movement);
        var semicolon = KeyGuidanceCatalog.Find(";", "QWERTY")!;
        Assert.Equal(("Right", 0, ";"), (semicolon.Hand, semicolon.Finger, semicolon.HomeKey));
        var shifted = KeyGuidanceCatalog.Find("P", "QWERTY")!;
        Assert.Equal(("p", "Right", "Left"), (shifted.BaseKey, shifted.Hand, shifted.ShiftHand));
        Assert.Contains("Hold left Shift", shifted.Instruction);
        Assert.Equal("u", KeyGuidanceCatalog.Find("u", "DVORAK")!.HomeKey);
        var pad = KeyGuidanceCatalog.Find("8", "QWERTY", numericPad: true)!;
        Assert.Equal(("Right", "middle finger", "5"), (pad.Hand, pad.FingerName, pad.HomeKey));
        Assert.Null(KeyGuidanceCatalog.Find("^", "AZERTY"));
    }

    [Fact]
    public void KeyLabAndScenarioIdsAreFoundAgain()
    {
        var drill = KeyPractice.ForKey("QWERTY", "f")[47];
        Assert.Equal(("key-qwerty-0066-048", "Assessment"), (drill.Id, drill.Kind));
        Assert.Same(drill, Curriculum.Find(drill.Id));
        Assert.Null(Curriculum.Find("key-QWERTY-0066-048"));
        Assert.Equal(240, KeyPractice.ForKey("AZERTY", "a").Select(x => x.Text).Distinct().Count());
        var scenario = ScenarioPractice.ForTopic("space")[9];
        Assert.Equal(("scenario-space-010", "Assessment"), (scenario.Id, scenario.Kind));
        Assert.Same(scenario, Curriculum.Find(scenario.Id));
        Assert.Null(Curriculum.Find("scenario-space-10"));
        Assert.Throws<ArgumentException>(() => KeyPractice.ForKey("QWERTY", "Shift"));
    }

    [Fact]
    public void TrainingProgressSuggestedLevelAndReviewQueue()
    {
        var level = Curriculum.ForLayout("QWERTY").Where(x => x.Difficulty == 1).ToArray();
        var progress = TrainingLevels.Progress(level, new HashSet<string> { level[0].Id, level[23].Id, "unknown" });
        Assert.Equal((2, 240, 1, 10, 2 * 100.0 / 240), (progress.Completed, progress.Total, progress.AssessmentsPassed, progress.AssessmentsTotal, progress.Percent));
        Assert.Equal(1, TrainingLevels.SuggestedLevel([]));
        var fast = Enumerable.Range(0, 5).Select(_ => new PracticeSession { Seconds = 60, Accuracy = 95, NetWpm = 26 }).ToArray();
        Assert.Equal(4, TrainingLevels.SuggestedLevel(fast));
        Assert.Equal(1, TrainingLevels.SuggestedLevel(fast.Select(x => new PracticeSession { Seconds = 20, Accuracy = 95, NetWpm = 26 })));
        var failed = new PracticeSession { Mode = "lesson", LessonId = level[5].Id, Passed = false };
        var old = new PracticeSession { Mode = "lesson", LessonId = level[2].Id, Passed = true, CompletedUtc = DateTime.UtcNow.AddDays(-10) };
        var recent = new PracticeSession { Mode = "lesson", LessonId = level[0].Id, Passed = true };
        var queue = TrainingLevels.Review(level, [failed, old, recent], 1, 4, new HashSet<string> { level[1].Id });
        Assert.Equal([level[5].Id, level[2].Id, level[3].Id, level[4].Id], queue.Select(x => x.Lesson.Id));
        Assert.Throws<InvalidOperationException>(() => TrainingLevels.Units(13));
    }

    [Fact]
    public void AchievementProgressComesFromTheSummary()
    {
        var day = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var summary = new LearnerSummary(3, 300, 12000, 50, ["a", "b"], ["free", "test"],
            [day, day.AddDays(1), day.AddDays(2), day.AddDays(5)], 31.7, 2, 0, null, []);
        long Of(string id) => Achievements.Progress(Achievements.All.Single(x => x.Id == id), summary);
        Assert.Equal(3, Of("three-days"));
        Assert.Equal(3, Of("first-practice"));
        Assert.Equal(31, Of("speed-30"));
        Assert.Equal(2, Of("precise-10"));
        Assert.Equal(2, Of("lessons-10"));
        Assert.Equal(2, Of("modes-5"));
        Assert.Equal(12000, Of("characters-10000"));
        Assert.All(Achievements.All, x => IconCatalog.Get(x.Icon));
        Assert.All(TrainingLevels.All, x => IconCatalog.Get(x.Icon));
        Assert.All(ScenarioPractice.Topics, x => IconCatalog.Get(x.Icon));
        IconCatalog.Get("grid");
    }
}
