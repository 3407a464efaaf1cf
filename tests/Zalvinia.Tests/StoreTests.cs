/*
 * These tests check the local learning store and practice runs against a real database in a fresh
 * temporary folder for each test. A manual clock makes elapsed time exact, and a byte-flipping
 * protector lets drafts round-trip. Each test initializes the store first, and most read the
 * seeded profile from the dashboard before saving sessions or drafts for it. Disposal deletes the
 * folder once pooled SQLite connections are released.
 */
using System.Text.Json;
using Zalvinia.Application;
using Zalvinia.Desktop.Core;
using Zalvinia.Domain;

namespace Zalvinia.Tests;

/// <summary>A clock that moves only when a test advances it.</summary>
public sealed class TestClock(DateTimeOffset start) : TimeProvider
{
    /// <summary>
    /// Starts at zero, so the clock reads its start time until a test advances it.
    /// </summary>
    private TimeSpan elapsed;
    public void Advance(TimeSpan by) => elapsed += by;
    public override DateTimeOffset GetUtcNow() => start + elapsed;
    /// <summary>
    /// Timestamps are the elapsed ticks at one tick-per-second frequency, so any stopwatch
    /// measurement equals exactly the total the test advanced.
    /// </summary>
    public override long GetTimestamp() => elapsed.Ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
}

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// Inverts every byte, and inverting twice restores the input, so Unprotect can reuse Protect
    /// and saved drafts load back unchanged.
    /// </summary>
    private sealed class FlipProtector : IDraftProtector
    {
        public byte[] Protect(byte[] value) => value.Select(x => (byte)~x).ToArray();
        public byte[] Unprotect(byte[] value) => Protect(value);
    }

    /// <summary>
    /// A unique folder per test instance keeps each test's database separate from the others.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zalvinia-" + Guid.NewGuid());
    private readonly LocalLearningStore store;
    private readonly TestClock clock = new(DateTimeOffset.UtcNow);
    public StoreTests() => store = new(folder, new FlipProtector());
    /// <summary>
    /// Pools are cleared after the store is disposed because pooled SQLite connections can keep the
    /// database file open, which would make the folder delete fail.
    /// </summary>
    public void Dispose() { store.Dispose(); Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Layout is always QWERTY, and a null lesson id is passed through for non-lesson modes. A
    /// duration of 0 means an untimed run, as the draft test shows.
    /// </summary>
    private PracticeRun Run(Guid profile, string text, string mode = "free", string? lessonId = null, string policy = "correct", int duration = 0) =>
        new(new PracticeOptions(profile, mode, lessonId!, text, "QWERTY", policy, duration), clock);

    [Fact]
    public async Task ProfilesAreSeededCreatedEditedLimitedAndDeleted()
    {
        await store.Initialize();
        // Calling Initialize a second time must not seed another profile, which the single-profile
        // assert below relies on.
        await store.Initialize();
        var first = await store.Dashboard();
        Assert.Equal("Explorer", Assert.Single(first.Profiles).Name);
        var added = await store.SaveProfile("device", new LearnerProfile { Name = "Ada" });
        // These are the defaults filled in for a profile saved with only a name.
        Assert.Equal(("device", "adult", 10, "QWERTY", "light"), (added.OwnerId, added.AgeGroup, added.DailyGoalMinutes, added.Layout, added.Theme));
        added.DailyGoalMinutes = 30; added.Theme = "dark";
        await store.SaveProfile("device", added);
        await store.SetActive(added.Id);
        var now = await store.Dashboard();
        Assert.Equal(("Ada", 30, "dark"), (now.Profile.Name, now.Profile.DailyGoalMinutes, now.Profile.Theme));
        Assert.Equal(2, now.Profiles.Count);
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveProfile("device", new LearnerProfile { Name = "X", Layout = "COLEMAK" }));
        // A different owner id is refused even for a brand-new profile.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.SaveProfile("someone", new LearnerProfile { Name = "X" }));
        // With the seeded profile, Ada and these four, six profiles exist, so the next new one is
        // refused.
        for (var i = 0; i < 4; i++) await store.SaveProfile("device", new LearnerProfile { Name = "P" + i });
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveProfile("device", new LearnerProfile { Name = "Seventh" }));
        // Re-saving an existing profile still succeeds at the limit because it adds no profile.
        await store.SaveProfile("device", added);
        // Skipping the first listed profile leaves the seeded one, as the assert after the loop
        // confirms.
        foreach (var profile in (await store.Dashboard()).Profiles.Skip(1)) await store.DeleteProfile("device", profile.Id);
        var last = Assert.Single((await store.Dashboard()).Profiles);
        Assert.Equal(first.Profile.Id, last.Id);
        // The only remaining profile cannot be deleted.
        await Assert.ThrowsAsync<ArgumentException>(() => store.DeleteProfile("device", last.Id));
    }

    [Fact]
    public async Task FinishedRunIsSavedAndCountedInSummaryOverviewAndHistory()
    {
        await store.Initialize();
        var profile = (await store.Dashboard()).Profile.Id;
        var lesson = new Curriculum().Classic[0];
        var run = Run(profile, lesson.Text, "lesson", lesson.Id);
        // The run spans 1 plus 30 seconds, which is why today's total below is at least 31.
        clock.Advance(TimeSpan.FromSeconds(1));
        run.ApplyInput(lesson.Text[..1]);
        clock.Advance(TimeSpan.FromSeconds(30));
        run.ApplyInput(lesson.Text);
        Assert.True(run.Finished);
        var saved = await store.SaveSession("device", run.Submission());
        Assert.True(saved.Passed);
        Assert.Equal(("keyboard", DateTimeKind.Utc), (saved.InputKind, saved.CompletedUtc.Kind));
        // Submitting the same finished run again yields the same XP.
        Assert.Equal(saved.Xp, (await store.SaveSession("device", run.Submission())).Xp);
        // Each free run types "abd" for "abc", so "c" gains one attempt and one error per run,
        // giving 11 and 11 below.
        for (var i = 0; i < 11; i++)
        {
            var free = Run(profile, "abc");
            clock.Advance(TimeSpan.FromSeconds(1));
            free.ApplyInput("abd");
            await store.SaveSession("device", free.Submission());
        }
        var dashboard = await store.Dashboard();
        // 12 is the one lesson session plus the eleven free ones.
        Assert.Equal(12, dashboard.Summary.SessionCount);
        Assert.Equal([lesson.Id], dashboard.Summary.CompletedLessonIds);
        Assert.Equal(["free", "lesson"], dashboard.Summary.Modes.Order());
        Assert.Equal(saved.NetWpm, dashboard.Summary.QualifiedBestWpm);
        Assert.True(dashboard.Summary.TodaySeconds >= 31);
        var overview = await store.Overview("device", profile, new HistoryFilter());
        Assert.Equal(12, overview.Count);
        var c = Assert.Single(overview.Keys, x => x.Key == "c");
        Assert.Equal((11, 11), (c.Attempts, c.Errors));
        // The key with errors in every free run heads the key list.
        Assert.Equal("c", overview.Keys[0].Key);
        Assert.Equal(0, (await store.Overview("device", profile, new HistoryFilter(Layout: "DVORAK"))).Count);
        Assert.Equal(0, (await store.History("device", profile, new HistoryFilter(InputKind: "touch"))).Total);
        // Asking for page 1 returns only 2 of the 12 sessions while the total still reports all
        // 12.
        var second = await store.History("device", profile, new HistoryFilter(), page: 1);
        Assert.Equal((12, 2), (second.Total, second.Items.Count));
        await Assert.ThrowsAsync<ArgumentException>(() => store.History("device", profile, new HistoryFilter(Days: -1)));
        var export = JsonDocument.Parse(await store.ExportJson()).RootElement;
        Assert.Equal(12, export.GetProperty("sessions").GetArrayLength());
        Assert.Equal(1, export.GetProperty("profiles").GetArrayLength());
    }

    [Fact]
    public async Task InconsistentSubmissionsAreRefused()
    {
        await store.Initialize();
        var profile = (await store.Dashboard()).Profile.Id;
        var run = Run(profile, "abc");
        run.ApplyInput("abc");
        var good = run.Submission();
        // Lesson mode with text that does not match that lesson's id is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveSession("device", good with { Mode = "lesson", LessonId = "classic-01" }));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveSession("device", good with { Errors = 1 }));
        // A profile id that is not in the store is refused as unauthorized.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.SaveSession("device", good with { ProfileId = Guid.NewGuid() }));
    }

    [Fact]
    public async Task DraftIsSavedLoadedResumedAndDiscarded()
    {
        await store.Initialize();
        var profile = (await store.Dashboard()).Profile.Id;
        var run = Run(profile, "hello world", duration: 60);
        run.ApplyInput("hel");
        clock.Advance(TimeSpan.FromSeconds(10));
        // The draft is saved 10 seconds into a 60-second run.
        await store.SaveDraft(run.Draft());
        var draft = await store.LoadDraft(profile);
        Assert.NotNull(draft);
        Assert.Equal(("hel", 3), (draft.Typed, draft.Attempts));
        clock.Advance(TimeSpan.FromSeconds(20));
        var resumed = PracticeRun.Resume(draft, profile, clock);
        Assert.Equal((run.Id, "hel"), (resumed.Id, resumed.Typed));
        // For a timed run the 20 seconds away count as well: 10 + 20 = 30.
        Assert.Equal(30, resumed.Seconds, 3);
        Assert.Throws<ArgumentException>(() => PracticeRun.Resume(draft, Guid.NewGuid(), clock));
        clock.Advance(TimeSpan.FromSeconds(40));
        // Another 40 seconds brings the timed run to 70 of its 60 seconds, so resuming is refused.
        Assert.Throws<ArgumentException>(() => PracticeRun.Resume(draft, profile, clock));
        var untimed = draft with { Options = draft.Options with { Duration = 0 } };
        // The untimed copy ignores time away and keeps the 10 seconds typed.
        Assert.Equal(10, PracticeRun.Resume(untimed, profile, clock).Seconds, 3);
        clock.Advance(TimeSpan.FromHours(25));
        // After 25 more hours even the untimed draft is too old to resume.
        Assert.Throws<ArgumentException>(() => PracticeRun.Resume(untimed, profile, clock));
        // Four attempts cannot match the three typed characters.
        Assert.Throws<ArgumentException>(() => PracticeRun.Resume(untimed with { Attempts = 4 }, profile, clock));
        await store.DiscardDraft(profile);
        Assert.Null(await store.LoadDraft(profile));
    }

    [Fact]
    public void CorrectAndStrictPoliciesAndTimedFinish()
    {
        var profile = Guid.NewGuid();
        var correct = Run(profile, "abc");
        // Under the correct policy the wrong "x" stays visible and the next key must be Backspace.
        Assert.Equal("ax", correct.ApplyInput("ax"));
        Assert.True(correct.NeedsCorrection);
        Assert.Equal("Backspace", correct.NextCharacter);
        Assert.Equal("a", correct.ApplyInput("a"));
        Assert.Equal("abc", correct.ApplyInput("abc"));
        Assert.True(correct.Finished);
        // Attempts count a, x, b and c; the single error is the x.
        Assert.Equal((4, 1), (correct.Attempts, correct.Errors));
        // The x was typed where "b" was expected, so it counts against b: 2 attempts, 1 error.
        Assert.Equal(new KeyPerformance(2, 1), correct.Keys["b"]);

        var strict = Run(profile, "abc", policy: "strict");
        // Strict drops the wrong character, keeping only "a".
        Assert.Equal("a", strict.ApplyInput("ax"));
        // Deleting is ignored under strict, so the text stays "a".
        Assert.Equal("a", strict.ApplyInput(""));
        Assert.Equal("ab", strict.ApplyInput("ab"));
        Assert.Equal((3, 1), (strict.Attempts, strict.Errors));
        Assert.False(strict.NeedsCorrection);

        var timed = Run(profile, "a long passage", duration: 15);
        timed.ApplyInput("a");
        clock.Advance(TimeSpan.FromSeconds(20));
        timed.Tick();
        Assert.True(timed.Finished);
        // The 20 seconds elapsed are capped at the 15-second duration.
        Assert.Equal(15, timed.Submission().Seconds);
        // Input after the run finishes is ignored.
        Assert.Equal("a", timed.ApplyInput("a l"));
        Assert.Throws<InvalidOperationException>(() => Run(profile, "abc").Submission());
        // 45 seconds is not an accepted duration.
        Assert.Throws<ArgumentException>(() => Run(profile, "abc", duration: 45));
    }
}
