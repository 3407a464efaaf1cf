/*
 * Runs the desktop typing trainer's main window. It exposes the lists, choices and computed labels
 * that WPF binds to, routes each button through an AsyncCommand wrapper, and holds one active
 * PracticeRun. Reload pulls a dashboard from LocalLearningStore into Data and rebuilds profiles,
 * awards, chart, lesson lists and the recovery draft; RefreshLearning and RefreshLessons then
 * filter the curriculum and show it 24 exercises per page. Typing arrives through Input and Tick,
 * which advance the run, checkpoint a draft and save a finished result through SaveCompleted.
 * Initialize must run before members that read Data, and PrepareForClose must run before closing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Zalvinia.Application;
using Zalvinia.Desktop.Core;
using Zalvinia.Domain;
using Zalvinia.Engine;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Zalvinia.Desktop.ViewModels;

/// <summary>
/// Setters below run their side effects only when Observable's Set returns true, so assigning an
/// unchanged value triggers no refresh.
/// </summary>
public sealed class MainViewModel : Observable
{
    public ObservableCollection<ProfileCard> Profiles { get; } = new();
    /// <summary>
    /// The only values ChosenLayout accepts; PhysicalKeys is keyed by the same three names, so
    /// KeyChoices can index it directly.
    /// </summary>
    public IReadOnlyList<string> Layouts { get; } = ["QWERTY", "AZERTY", "DVORAK"];
    /// <summary>
    /// Adds NUMPAD for the key explorer only; ChosenLayout rejects it.
    /// </summary>
    public IReadOnlyList<string> ExplorerLayouts { get; } = ["QWERTY", "AZERTY", "DVORAK", "NUMPAD"];
    public IReadOnlyList<string> Themes { get; } = ["light", "dark", "system"];
    /// <summary>
    /// Choices for ReportLayout, whose initial value is "all"; RefreshReport passes the chosen one
    /// into HistoryFilter.
    /// </summary>
    public IReadOnlyList<string> ReportLayouts { get; } = ["all", "QWERTY", "AZERTY", "DVORAK"];
    /// <summary>
    /// Day counts for ReportDays, which RefreshReport passes into HistoryFilter.
    /// </summary>
    public IReadOnlyList<int> ReportRanges { get; } = [7, 30, 365, 0];
    /// <summary>
    /// StartPractice and Resume select entries with First by seconds, so 0, 60 and 120 must stay in
    /// this list, and a resumed draft's duration must match an entry, or First throws.
    /// </summary>
    public IReadOnlyList<DurationChoice> Durations { get; } =
    [
        new(0, "Complete the passage"), new(15, "15 seconds"), new(30, "30 seconds"), new(60, "1 minute"), new(120, "2 minutes"), new(300, "5 minutes")
    ];
    /// <summary>
    /// The number is what StartPractice passes to KeyboardCatalog.FingerKeys for finger mode.
    /// </summary>
    public IReadOnlyList<FingerChoice> Fingers { get; } =
    [
        new(0, "Pinky fingers"), new(1, "Ring fingers"), new(2, "Middle fingers"), new(3, "Index fingers")
    ];
    public ObservableCollection<LessonCard> Lessons { get; } = new();
    public ObservableCollection<AwardCard> Awards { get; } = new();
    public ObservableCollection<ChartBar> Chart { get; } = new();
    public ObservableCollection<PracticeSession> History { get; } = new();
    public ObservableCollection<KeyAnalysis> DifficultKeys { get; } = new();
    /// <summary>
    /// RefreshLessons compares against these exact strings, and the LessonFilter setter rejects
    /// anything else.
    /// </summary>
    public IReadOnlyList<string> LessonFilters { get; } =
        ["All exercises", "Still to master", "Completed"];
    /// <summary>
    /// The first entry turns the kind filter off; every other entry is matched against Lesson.Kind.
    /// </summary>
    public IReadOnlyList<string> LessonKinds { get; } = [
        "Every type", "Technique", "Precision", "Rhythm", "Transitions", "Review",
        "Rehearsal", "Assessment", "Practice", "Applied practice"];
    public ObservableCollection<TrainingLevelCard> LevelCards { get; } = new();
    public ObservableCollection<ReviewCard> Reviews { get; } = new();
    private readonly Curriculum curriculum = new();
    /// <summary>
    /// Built once for levels 1 to 12. A pseudo-unit numbered 0 is placed first, and a SelectedUnit
    /// of 0 makes RefreshLessons skip unit filtering.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyList<TrainingUnit>> UnitChoices =
        Enumerable.Range(1, 12).ToDictionary(number => number, number => (IReadOnlyList<TrainingUnit>)([
            new(0, "All ten units", ""), .. TrainingLevels.Units(number)]));
    /// <summary>
    /// Same unit-0 convention as UnitChoices, for the key mastery lab.
    /// </summary>
    private static readonly IReadOnlyList<TrainingUnit> KeyUnitChoices = [
        new(0, "All ten sets", ""), .. KeyPractice.Units];
    /// <summary>
    /// Key lists for the three layouts, computed once; KeyChoices, TargetKey and RefreshLearning
    /// validate keys against them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> PhysicalKeys =
        new[] { "QWERTY", "AZERTY", "DVORAK" }.ToDictionary(layout => layout,
            layout => KeyPractice.Keys(layout));
    public string SaveStatus { get; private set; } = "";
    public LicenseWorkspace Licensing { get; }
    public bool IsLicense => Page == "Account & license";

    /// <summary>
    /// Null until the first Reload; members that use Data! assume Initialize has already run.
    /// </summary>
    public DashboardData? Data { get; private set; }
    public PracticeRun? Run { get; private set; }

    /// <summary>
    /// explorerBaseKey is the key the explorer currently shows; ExplorerLayout and
    /// SelectExplorerKey replace it.
    /// </summary>
    private string page = "Overview", status = "Your learning stays on this Windows device.",
        chosenLayout = "QWERTY", profileName = "Explorer", chosenTheme = "light", explorerLayout = "QWERTY", explorerBaseKey = "f";
    private string customText = "";
    private string reportLayout = "all";
    private int reportDays = 30;
    /// <summary>
    /// composing is true during an input-method composition; while it is set, Input ignores
    /// incoming text and the hint properties show composition guidance.
    /// </summary>
    private bool strict, showHands = true, explorerShift, composing;
    private int dailyGoal = 10;
    /// <summary>
    /// Zero-based page index into the history, at 20 sessions per page.
    /// </summary>
    private int reportPage;
    private int selectedUnit;
    private int selectedTrainingLevel = 1;
    /// <summary>
    /// Zero-based page index into filteredLessons, at 24 lessons per page.
    /// </summary>
    private int lessonPage;
    /// <summary>
    /// classicLessons, keyLab and scenarioStudio select the lesson source. Every command that turns
    /// one on clears the others, and RefreshLessons and TrainingUnits test scenario first, then key
    /// lab, then classic.
    /// </summary>
    private bool classicLessons;
    private bool keyLab;
    private bool scenarioStudio;
    private string lessonSearch = "";
    private string lessonFilter = "All exercises";
    private string lessonKind = "Every type";
    private ScenarioTopic scenarioTopic = ScenarioPractice.Topics[0];
    /// <summary>
    /// One-based level from 1 to 12; PracticeLevel and PracticeTargets index TrainingLevels.All
    /// with practiceLevel - 1.
    /// </summary>
    private int practiceLevel = 1;
    private string targetKey = "f";
    /// <summary>
    /// The profile for which practiceLevel was last suggested. Reload recomputes the level only
    /// when this differs, so a level the user picks survives reloads of the same profile.
    /// </summary>
    private Guid? practiceProfile;
    private string newProfileName = "";
    private string newProfileLayout = "QWERTY";
    private bool creatingProfile;
    private string profileFormError = "";
    private string preferencesError = "";
    private int newProfileGoal = 10;
    private DurationChoice duration = new(0, "Complete the passage");
    private FingerChoice finger = new(3, "Index fingers");
    /// <summary>
    /// Placeholder score also used by UpdatePractice when there is no run; it supplies 100 for
    /// Accuracy.
    /// </summary>
    private Score score = new(0, 0, 100, 0, 0, 0, 0, 0);
    /// <summary>
    /// Both tasks start completed so the first Checkpoint or SaveCompleted starts new work; later
    /// calls return the in-flight task instead of starting a second write.
    /// </summary>
    private Task checkpointTask = Task.CompletedTask;
    private Task saveTask = Task.CompletedTask;
    /// <summary>
    /// Tasks of commands still running; PrepareForClose waits for all of them before its final
    /// save.
    /// </summary>
    private readonly HashSet<Task> commandsInProgress = [];
    /// <summary>
    /// MinValue makes the first Tick after a run starts eligible to checkpoint at once;
    /// lastSaveAttempt drives the 10-second retry throttle in SaveCompletedCore.
    /// </summary>
    private DateTime lastCheckpoint = DateTime.MinValue, lastSaveAttempt = DateTime.MinValue;
    private bool saving, shuttingDown;
    private readonly LocalLearningStore store;
    private readonly TimeProvider practiceClock;
    /// <summary>
    /// Error from the most recent checkpoint attempt, cleared when a new attempt starts;
    /// PrepareForClose reports false while it is set.
    /// </summary>
    private Exception? checkpointFailure;
    /// <summary>
    /// Submission for a finished run that the store has not yet accepted. While it is set, starting
    /// practice, switching profiles and creating profiles are all refused.
    /// </summary>
    private SessionSubmission? pending;
    /// <summary>
    /// The full filtered result before paging; page labels and paging checks count this array, not
    /// Lessons.
    /// </summary>
    private Lesson[] filteredLessons = [];
    /// <summary>
    /// Unfinished draft loaded by Reload; RecoveryAvailable and RecoveryText read it, and Resume
    /// rebuilds a run from it.
    /// </summary>
    private PracticeDraft? recovery;

    /// <summary>
    /// Each command is built through Command, so it does nothing during shutdown, is tracked for
    /// PrepareForClose and reports failures through Fail. The clock defaults to the system clock
    /// and is handed to every PracticeRun.
    /// </summary>
    public MainViewModel(LocalLearningStore store, TimeProvider? practiceClock = null,
        LicenseWorkspace? licensing = null)
    {
        this.store = store;
        Licensing = licensing!;
        this.practiceClock = practiceClock ?? TimeProvider.System;
        // Checkpoints before leaving the page so an active run's draft is stored, and loads the
        // report only when the destination is My progress.
        NavigateCommand = Command(async p => { await Checkpoint(); Page = p?.ToString() ?? "Overview"; if (IsProgress) await RefreshReport(); });
        // Accepts either a PracticeMode card or a plain string id, and falls back to "free" when
        // given neither.
        StartModeCommand = Command(p => StartPractice(p is PracticeMode mode ? mode.Id : p?.ToString() ?? "free"));
        StartLessonCommand = Command(p => StartPractice("lesson", (p as LessonCard)?.Lesson));
        // With no recommendation the mode falls back to "lesson"; if Find returns no lesson,
        // StartPractice only opens the Learning path.
        RecommendCommand = Command(d => StartPractice(Recommendation?.Mode ?? "lesson", curriculum.Find(Recommendation?.LessonId)));
        // Restarts the same mode and lesson with the current settings. The old run's draft, which
        // StartPractice may have just checkpointed, is then discarded from the store.
        FreshCommand = Command(async d => { if (Run is null) return; await StartPractice(Run.Options.Mode, curriculum.Find(Run.Options.LessonId)); await store.DiscardDraft(Data!.Profile.Id); });
        // Ends the run early, pushes the final state to the bindings, then saves the result.
        FinishCommand = Command(async d => { Run?.Finish(); UpdatePractice(); await SaveCompleted(); });
        ResumeCommand = Command(d => Resume());
        // Removes the stored draft and clears the in-memory copy so the recovery banner
        // disappears.
        DiscardCommand = Command(async d => { await store.DiscardDraft(Data!.Profile.Id); recovery = null; Notify(nameof(RecoveryAvailable)); });
        SaveProfileCommand = Command(d => SaveProfile());
        AddProfileCommand = Command(_ =>
        {
            // Opens the creation form with a blank name, the current layout and a 10-minute goal.
            NewProfileName = ""; NewProfileLayout = ChosenLayout; NewProfileGoal = 10;
            ProfileFormError = ""; IsCreatingProfile = true; return Task.CompletedTask;
        });
        CancelCreateProfileCommand = Command(_ => { IsCreatingProfile = false; ProfileFormError = ""; return Task.CompletedTask; });
        CreateProfileCommand = Command(_ => AddProfile());
        // Switching refuses the current profile and any switch while a result is unsaved. The
        // checkpoint runs before SetActive so the draft is stored under the old profile. Reload
        // then sees the new id and resets per-profile settings.
        OpenProfileCommand = Command(async p =>
        {
            // When the parameter is not a profile, the selected profile is used; that may be null,
            // which the next line handles.
            if (p is not LearnerProfile profile) profile = SelectedProfile!;
            if (profile is null) return;
            if (profile.Id == Data?.Profile.Id) { Status = $"{CurrentName} is already the current learner."; return; }
            if (pending is not null) { Status = "Save the waiting result before switching profiles."; return; }
            await Checkpoint(); await store.SetActive(profile.Id); Run = null; IsCreatingProfile = false;
            await Reload(); Page = "Settings"; Status = $"You are now practicing as {CurrentName}."; UpdatePractice();
        });
        ExportCommand = Command(d => Export());
        // Any refresh returns to the first page, because the filter may have changed the total.
        RefreshReportCommand = Command(async d => { reportPage = 0; await RefreshReport(); });
        // Paging moves only within bounds, then reloads that page from the store.
        PreviousCommand = Command(async d => { if (CanPrevious) { reportPage--; await RefreshReport(); } });
        NextCommand = Command(async d => { if (CanNext) { reportPage++; await RefreshReport(); } });
        // force bypasses the 10-second throttle, so a manual retry is attempted immediately.
        RetryCommand = Command(d => SaveCompleted(true));
        // Checkpoints first because the page changes. Unit, page, kind, search and filter are then
        // reset to their first entries before the scenario lists are built.
        OpenScenariosCommand = Command(async d =>
        {
            await Checkpoint(); scenarioStudio = true; keyLab = false; classicLessons = false;
            selectedUnit = 0; lessonPage = 0; lessonKind = LessonKinds[0]; lessonSearch = "";
            lessonFilter = LessonFilters[0]; RefreshLearning(); Page = "Learning path";
        });
        // Flips the key lab on or off and returns to the start of the unit and page lists;
        // lessonFilter is left as it was.
        ToggleKeyLabCommand = Command(d => { scenarioStudio = false; keyLab = !keyLab; classicLessons = false; selectedUnit = 0; lessonPage = 0; lessonKind = LessonKinds[0]; lessonSearch = ""; RefreshLearning(); return Task.CompletedTask; });
        // Sets the level one higher, capped at 12. At level 12 the setter sees no change and
        // refreshes nothing, so RefreshLearning is called here as well.
        SkipLevelCommand = Command(_ => { scenarioStudio = false; keyLab = false; classicLessons = false; selectedUnit = 0; lessonPage = 0; lessonKind = LessonKinds[0]; lessonSearch = ""; SelectedTrainingLevel = Math.Min(12, SelectedTrainingLevel + 1); RefreshLearning(); Status = "You moved ahead by choice. Earlier exercises remain available and keep their actual completion status."; return Task.CompletedTask; });
        // Does nothing unless CanNextExercise holds, so the next exercise opens only after the
        // current result is saved.
        NextExerciseCommand = Command(_ => CanNextExercise ? StartPractice("lesson", NextExercise) : Task.CompletedTask);
        // Any parameter other than a TrainingLevelCard is ignored.
        SelectTrainingLevelCommand = Command(p =>
        {
            if (p is TrainingLevelCard card)
            {
                selectedUnit = 0; lessonPage = 0; lessonKind = LessonKinds[0]; lessonSearch = ""; SelectedTrainingLevel = card.Level.Number;
                scenarioStudio = false; classicLessons = false; keyLab = false; RefreshLearning();
            }
            return Task.CompletedTask;
        });
        // Lesson paging happens in memory through RefreshLessons; nothing is read from the store.
        PreviousLessonsCommand = Command(_ => { if (CanPreviousLessons) { lessonPage--; RefreshLessons(); } return Task.CompletedTask; });
        NextLessonsCommand = Command(_ => { if (CanNextLessons) { lessonPage++; RefreshLessons(); } return Task.CompletedTask; });
        // Switching to or from the original lessons also clears the scenario and key lab modes and
        // resets unit, page, kind and search.
        ToggleClassicCommand = Command(_ => { classicLessons = !classicLessons; scenarioStudio = false; keyLab = false; selectedUnit = 0; lessonPage = 0; lessonKind = "Every type"; lessonSearch = ""; RefreshLearning(); return Task.CompletedTask; });
    }

    public ICommand NavigateCommand { get; }
    public ICommand StartModeCommand { get; }
    public ICommand StartLessonCommand { get; }
    public ICommand RecommendCommand { get; }
    public ICommand FreshCommand { get; }
    public ICommand FinishCommand { get; }
    public ICommand ResumeCommand { get; }
    public ICommand DiscardCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand AddProfileCommand { get; }
    public ICommand CreateProfileCommand { get; }
    public ICommand CancelCreateProfileCommand { get; }
    public ICommand OpenProfileCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand RefreshReportCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand RetryCommand { get; }

    /// <summary>
    /// action runs as soon as the command executes, and the task it returns is tracked until it
    /// finishes. During shutdown a completed task is returned and the action is never called. Fail
    /// is handed to AsyncCommand alongside the action.
    /// </summary>
    private AsyncCommand Command(Func<object?, Task> action) =>
        new(parameter => shuttingDown ? Task.CompletedTask : TrackCommand(action(parameter)), Fail);

    /// <summary>
    /// Order matters: the store must initialize before Dashboard is read, and Reload must set Data
    /// before RefreshReport, which returns early while Data is null.
    /// </summary>
    public async Task Initialize()
    {
        await store.Initialize();
        await Reload();
        await RefreshReport();
    }

    /// <summary>
    /// Only argument and access errors show their own message; every other failure gets a generic
    /// status line.
    /// </summary>
    private void Fail(Exception error) =>
        Status = error is ArgumentException or UnauthorizedAccessException ? error.Message :
            "That action could not be completed. Your existing data has been kept. Check the data folder and try again.";

    /// <summary>
    /// Rebuilds all dashboard state from the store. Per-profile preferences are reset only when the
    /// active profile changed, so layout or theme edits survive a reload after saving a session.
    /// </summary>
    public async Task Reload()
    {
        var dashboard = await store.Dashboard();
        // On the first load Data is null, so the comparison is null against an id and counts as a
        // change.
        var profileChanged = Data?.Profile.Id != dashboard.Profile.Id;
        Data = dashboard;
        SelectedProfile = Data.Profile;
        ProfileName = Data.Profile.Name;
        DailyGoal = Data.Profile.DailyGoalMinutes;
        if (profileChanged)
        {
            reportPage = 0;
            ChosenLayout = Data.Profile.Layout;
            ChosenTheme = Data.Profile.Theme;
            selectedUnit = 0;
            lessonPage = 0;
            PreferencesError = ProfileFormError = "";
        }
        // Runs after ChosenLayout was updated above, so the suggestion uses the new profile's
        // layout on a switch.
        if (practiceProfile != Data.Profile.Id)
        {
            practiceLevel = TrainingLevels.SuggestedLevel(Data.Sessions
                .Where(x => x.Layout == ChosenLayout));
            practiceProfile = Data.Profile.Id;
        }
        // Raised on every reload, even when the theme did not change.
        ThemeChanged?.Invoke(ChosenTheme);
        // The recommendation uses the profile's saved layout, not ChosenLayout.
        Recommendation = LearningRules.Recommend([.. Data.Sessions], curriculum.ForLayout(Data.Profile.Layout),
            Data.Summary.CompletedLessonIds.ToHashSet());
        Profiles.Clear();
        foreach (var profile in Data.Profiles) Profiles.Add(new(profile, profile.Id == Data.Profile.Id));
        RefreshLearning();
        Awards.Clear();
        // Percentage and label per award: current 3 with target 10 gives 30 and "3 / 10"; current
        // 12 gives 100 and "Earned".
        foreach (var def in Achievements.All)
        {
            var current = Achievements.Progress(def, Data.Summary);
            Awards.Add(new(def.Icon, def.Title, def.Description,
                (int)Math.Min(100, current * 100d / def.Target),
                current >= def.Target ? "Earned" : $"{Math.Min(current, def.Target)} / {def.Target}"));
        }
        Chart.Clear();
        // Bar height is NetWpm times 1.5, kept within 3 to 120: 40 WPM gives 60, 100 WPM is capped
        // at 120, and a 0-WPM day still gets 3.
        foreach (var bar in Data.Summary.WeeklyAverages)
            Chart.Add(new(bar.CompletedUtc.ToString("ddd", CultureInfo.CurrentCulture),
                Math.Max(3, Math.Min(120, bar.NetWpm * 1.5)), $"{bar.NetWpm:0.0} WPM"));
        // A CryptographicException while loading the draft only drops the recovery offer; the rest
        // of the reload stands. Other exceptions propagate.
        try
        {
            recovery = await store.LoadDraft(Data.Profile.Id);
        }
        catch (CryptographicException)
        {
            recovery = null;
            Status = "An unfinished draft could not be unlocked by this Windows account. Saved results are intact.";
        }
        // A null name is the INotifyPropertyChanged convention for every property, so all bindings
        // re-read after the reload.
        Notify(null!);
    }

    /// <summary>
    /// The guards run in this order: shutdown, unsaved result, license, then a missing lesson,
    /// which only opens the Learning path. Only after all of them is the old run checkpointed and
    /// replaced.
    /// </summary>
    public async Task StartPractice(string mode, Lesson? lesson = null)
    {
        if (shuttingDown) return;
        if (pending is not null) { Status = "Save or export the waiting result before starting another practice."; return; }
        if (Licensing is not null && !Licensing.CanPractice) { Page = "Account & license"; Status = Licensing.Status; return; }
        if (mode == "lesson" && lesson is null) { Page = "Learning path"; return; }
        await Checkpoint();
        // Defaults in seconds: 60 for test, speed and race, 120 for daily, and 0 for the rest.
        var defaults = mode is "test" or "speed" or "race" ? 60 : mode == "daily" ? 120 : 0;
        // The default is applied only when the mode changes, so a duration chosen for the current
        // mode is kept on restart.
        if (Run?.Options.Mode != mode) Duration = Durations.First(x => x.Seconds == defaults);
        var focus = mode == "finger" ? KeyboardCatalog.FingerKeys(ChosenLayout, Finger.Number) : null;
        if (mode is "weak" or "adaptive")
        {
            // Picks up to five keys, in the order Overview returns them, that have at least three
            // attempts and at least one error.
            var analysis = await store.Overview(LocalLearningStore.Owner, profileId: Data!.Profile.Id, filter: new HistoryFilter(0, "keyboard", ChosenLayout));
            focus = string.Concat(analysis.Keys.Where(x => x.Attempts >= 3 && x.Errors > 0).Take(5).Select(x => x.Key));
        }
        // A lesson tied to a specific layout switches ChosenLayout to it; lessons marked "all"
        // keep the current layout.
        if (mode is "lesson" && lesson?.Layout is not null and not "all") ChosenLayout = lesson.Layout;
        // Adaptive mode averages accuracy over up to five of this layout's keyboard sessions, with
        // no sessions counting as 100. Below 92 it picks "accuracy"; otherwise it picks "weak" if
        // focus keys exist, else "free". Run.Options.Mode still records "adaptive".
        var requestedMode = mode == "adaptive"
            ? (Data!.Sessions.Where(x => x.Layout == ChosenLayout && x.InputKind == "keyboard").Take(5)
                .Select(x => x.Accuracy).DefaultIfEmpty(100).Average() < 92 ? "accuracy" :
                string.IsNullOrEmpty(focus) ? "free" : "weak")
            : mode;
        // 8000 is passed for timed runs outside lessons and 0 otherwise.
        var text = curriculum.PracticePassage(requestedMode, lesson?.Id, CustomText, focus,
            practiceLevel, ChosenLayout, Duration.Seconds > 0 && mode != "lesson" ? 8000 : 0);
        // The run stores the settings in force now; later edits show up only through
        // PracticeSettingsChanged.
        Run = new(new(Data!.Profile.Id, mode, lesson?.Id, text, ChosenLayout, Strict ? "strict" : "correct",
            Duration.Seconds, practiceLevel), practiceClock);
        // Clearing SaveStatus matters, because SaveCompletedCore skips any run whose status
        // already starts with "Saved".
        composing = false; SaveStatus = ""; Page = "Practice"; UpdatePractice(); FocusPractice?.Invoke();
    }

    /// <summary>
    /// Rebuilds a run from the loaded draft and copies its settings back into the visible choices,
    /// so PracticeSettingsChanged starts false.
    /// </summary>
    private async Task Resume()
    {
        if (recovery is null || Data is null) return;
        if (Licensing is not null && !Licensing.CanPractice) { Page = "Account & license"; Status = Licensing.Status; return; }
        Run = PracticeRun.Resume(recovery, Data.Profile.Id, practiceClock);
        ChosenLayout = Run.Options.Layout;
        Strict = Run.Options.Policy == "strict";
        Duration = Durations.First(x => x.Seconds == Run.Options.Duration);
        // Difficulty is one-based, hence the - 1 index.
        PracticeLevel = TrainingLevels.All[Run.Options.Difficulty - 1];
        composing = false; recovery = null; SaveStatus = ""; Page = "Practice"; UpdatePractice();
        Notify(nameof(RecoveryAvailable));
        FocusPractice?.Invoke();
        // Only keeps the async signature that Command expects.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the text the box should display. While composing, or without a run, the existing
    /// typed text is returned unchanged. A finished run starts a save without awaiting it; saveTask
    /// keeps that save joinable for later callers and PrepareForClose.
    /// </summary>
    public string Input(string text)
    {
        if (shuttingDown || Run is null || composing) return Run?.Typed ?? "";
        var visible = Run.ApplyInput(text);
        UpdatePractice();
        if (Run.Finished) _ = SaveCompleted();
        return visible;
    }

    /// <summary>
    /// BeginComposition is called only when a composition starts; ending one just clears the flag
    /// and refreshes the hint.
    /// </summary>
    public void Composition(bool active)
    {
        if (shuttingDown) return;
        composing = active;
        if (active) Run?.BeginComposition();
        UpdatePractice();
    }

    /// <summary>
    /// Refreshes the license state on every tick, even with no run. A finished run is saved;
    /// otherwise a checkpoint is taken once more than five seconds have passed since the last
    /// successful one.
    /// </summary>
    public async Task Tick()
    {
        if (shuttingDown) return;
        if (Licensing is not null) Licensing.Refresh(false);
        if (Run is null) return;
        Run.Tick();
        UpdatePractice();
        if (Run.Finished) await SaveCompleted();
        else if (DateTime.UtcNow - lastCheckpoint > TimeSpan.FromSeconds(5)) await Checkpoint();
    }

    /// <summary>
    /// Joins an in-flight checkpoint instead of writing twice. No draft is written before the run
    /// starts, after it finishes, or when there are no attempts yet.
    /// </summary>
    public Task Checkpoint()
    {
        if (!checkpointTask.IsCompleted) return checkpointTask;
        if (Run is null || !Run.HasStarted || Run.Finished || Run.Attempts <= 0)
            return Task.CompletedTask;
        return checkpointTask = SaveCheckpoint(Run.Draft());
    }

    /// <summary>
    /// lastCheckpoint advances only on success, so after a failure the next Tick tries again.
    /// Exceptions other than the four listed propagate to the caller.
    /// </summary>
    private async Task SaveCheckpoint(PracticeDraft draft)
    {
        checkpointFailure = null;
        try
        {
            await store.SaveDraft(draft);
            lastCheckpoint = DateTime.UtcNow;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            SqliteException or CryptographicException)
        {
            checkpointFailure = error;
            Status = "Practice continues, but its recovery checkpoint could not be saved. Check the data folder.";
        }
    }

    /// <summary>
    /// Returns the in-flight save when one is running, so Input, Tick and commands share one write.
    /// </summary>
    private Task SaveCompleted(bool force = false)
    {
        if (!saveTask.IsCompleted) return saveTask;
        return saveTask = SaveCompletedCore(force);
    }

    private async Task SaveCompletedCore(bool force)
    {
        // Needs a finished run with at least one attempt; saving also stops re-entry while Reload
        // runs.
        if (saving || Run is not { Finished: true, Attempts: > 0 }) return;
        // Once saved, repeated calls from Input, Tick or Finish do nothing until StartPractice
        // clears SaveStatus.
        if (SaveStatus.StartsWith("Saved", StringComparison.Ordinal)) { return; }
        // Automatic retries of a waiting result are spaced: a failure at 12:00:00 blocks unforced
        // attempts until 12:00:10, while Retry and close pass force.
        if (!force && pending is not null && DateTime.UtcNow - lastSaveAttempt < TimeSpan.FromSeconds(10)) return;
        saving = true; lastSaveAttempt = DateTime.UtcNow;
        // The submission is built once and reused on retries, so each attempt sends the same data.
        pending ??= Run.Submission();
        try
        {
            var saved = await store.SaveSession(LocalLearningStore.Owner, pending);
            SaveStatus = $"Saved on this device · {saved.Xp} XP" + (saved.Passed ? " · lesson completed" : "");
            pending = null;
            // Reload refreshes XP, awards and completed lessons, which decides CanNextExercise.
            await Reload();
        }
        catch (Exception error) when (error is IOException or SqliteException or ArgumentException)
        {
            // pending stays set, which keeps new practice and profile changes blocked until a
            // retry succeeds. Other exception types propagate.
            SaveStatus = "This result is waiting in memory. Retry saving before closing the application.";
            Status = error is ArgumentException ? error.Message : "The local result could not be written. Check available space and retry.";
        }
        finally { saving = false; Notify(nameof(SaveStatus)); Notify(nameof(PendingResult)); Notify(nameof(CanNextExercise)); }
    }

    /// <summary>
    /// The task is kept in the set until it ends, whether it succeeds or fails.
    /// </summary>
    private async Task TrackCommand(Task operation)
    {
        commandsInProgress.Add(operation);
        try { await operation; }
        finally { commandsInProgress.Remove(operation); }
    }

    /// <summary>
    /// Sets shuttingDown first so new commands and input do nothing, then drains license work,
    /// running commands and any save or checkpoint. The method returns false when the last
    /// checkpoint failed and no finished result cleared that failure, or when any step throws.
    /// </summary>
    public async Task<bool> PrepareForClose()
    {
        shuttingDown = true;
        if (Licensing is not null) await Licensing.Drain();
        try
        {
            // ToArray takes a snapshot, because TrackCommand removes tasks from the set while they
            // finish.
            await Task.WhenAll(commandsInProgress.ToArray());
            await saveTask;
            await checkpointTask;
            if (Run is { Finished: true, Attempts: > 0 })
            {
                await SaveCompleted(true);
                if (pending is null) checkpointFailure = null;
            }
            else await Checkpoint();
            return checkpointFailure is null;
        }
        catch (Exception error) { Fail(error); return false; }
    }

    /// <summary>
    /// Turns commands and input back on if the window ends up staying open.
    /// </summary>
    public void CancelClose() => shuttingDown = false;

    /// <summary>
    /// The current goal is always offered: a goal of 25 is placed between 20 and 30, and a
    /// duplicate of a preset appears once.
    /// </summary>
    public IReadOnlyList<int> GoalChoices => new[] { 5, 10, 15, 20, 30, 45, 60, 90, 120, DailyGoal }
        .Distinct().Order().ToArray();
    public bool IsCreatingProfile { get => creatingProfile; private set => Set(ref creatingProfile, value); }
    public string NewProfileName { get => newProfileName; set => Set(ref newProfileName, value); }
    public string NewProfileLayout { get => newProfileLayout; set => Set(ref newProfileLayout, value); }
    public int NewProfileGoal { get => newProfileGoal; set => Set(ref newProfileGoal, value); }
    public string PreferencesError { get => preferencesError; private set => Set(ref preferencesError, value); }
    public string ProfileFormError { get => profileFormError; private set => Set(ref profileFormError, value); }
    public bool HasNoLessons => Lessons.Count == 0;
    /// <summary>
    /// Compares the run's stored options with the current choices; always false when there is no
    /// run.
    /// </summary>
    public bool PracticeSettingsChanged => Run is { } && (Run.Options.Layout != ChosenLayout
        || Run.Options.Duration != Duration.Seconds
        || Run.Options.Policy != (Strict ? "strict" : "correct")
        || Run.Options.Difficulty != practiceLevel);
    public string PracticeSettingsNote => PracticeSettingsChanged
        ? "Settings changed. Apply and start fresh to use them; the current passage keeps its original settings."
        : "Current practice settings are applied.";
    public string ActiveLayoutSummary => $"Active keyboard: {PracticeLayout}. Match this layout in Windows.";
    /// <summary>
    /// Values are clamped to 1 to 12; a real change resets unit, page, modes, kind and search and
    /// rebuilds the lists.
    /// </summary>
    public int SelectedTrainingLevel
    {
        get => selectedTrainingLevel;
        set { if (Set(ref selectedTrainingLevel, Math.Clamp(value, 1, 12))) { selectedUnit = 0; lessonPage = 0; classicLessons = false; keyLab = false; scenarioStudio = false; lessonKind = "Every type"; lessonSearch = ""; RefreshLearning(); } }
    }
    /// <summary>
    /// Any unit change returns to the first page of lessons.
    /// </summary>
    public int SelectedUnit { get => selectedUnit; set { if (Set(ref selectedUnit, value)) { lessonPage = 0; RefreshLessons(); } } }
    public string LessonSearch
    {
        get => lessonSearch;
        set { if (Set(ref lessonSearch, value)) { lessonPage = 0; RefreshLessons(); } }
    }
    public string LessonFilter
    {
        get => lessonFilter;
        // Null and unknown values, which can come from bindings, are ignored.
        set { if (value is null || !LessonFilters.Contains(value)) { return; } if (Set(ref lessonFilter, value)) { lessonPage = 0; RefreshLessons(); } }
    }
    public string LessonKind
    {
        get => lessonKind;
        set { if (value is null || !LessonKinds.Contains(value)) { return; } if (Set(ref lessonKind, value)) { lessonPage = 0; RefreshLessons(); } }
    }
    /// <summary>
    /// Null from a binding is ignored; the getter indexes with practiceLevel - 1.
    /// </summary>
    public TrainingLevel PracticeLevel
    {
        get => TrainingLevels.All[practiceLevel - 1];
        set { if (value is not null) { practiceLevel = value.Number; Notify(nameof(PracticeLevel)); NotifyPracticeSettings(); } }
    }
    public IReadOnlyList<TrainingLevel> TrainingTiers => TrainingLevels.All;
    /// <summary>
    /// Scenario units take precedence over key lab units, which take precedence over the current
    /// level's units.
    /// </summary>
    public IReadOnlyList<TrainingUnit> TrainingUnits => scenarioStudio ? ScenarioPractice.Units : keyLab ? KeyUnitChoices : UnitChoices[SelectedTrainingLevel];
    public IReadOnlyList<string> KeyChoices => PhysicalKeys[ChosenLayout];
    /// <summary>
    /// Only keys of the chosen layout are accepted; a change refreshes the key lab lessons and
    /// title.
    /// </summary>
    public string TargetKey
    {
        get => targetKey;
        set { if (value is null || !KeyChoices.Contains(value)) return; if (Set(ref targetKey, value)) { lessonPage = 0; RefreshLessons(); Notify(nameof(SelectedTrainingTitle)); } }
    }
    public bool IsKeyLab => keyLab;
    public bool IsScenarioStudio => scenarioStudio;
    public IReadOnlyList<ScenarioTopic> ScenarioTopics => ScenarioPractice.Topics;
    public ScenarioTopic ScenarioTopic
    {
        get => scenarioTopic;
        set { if (value is not null && Set(ref scenarioTopic, value)) { selectedUnit = 0; lessonPage = 0; RefreshLearning(); } }
    }
    public ICommand OpenScenariosCommand { get; }
    public string KeyLabToggleLabel => keyLab ? "Return to level exercises" : "Key mastery lab - 240 drills per key";
    public string SkipLevelLabel => SelectedTrainingLevel >= 12 ? "Explore expert exercises" : "Ready? Move to the next level";
    public ICommand ToggleKeyLabCommand { get; }
    public ICommand SkipLevelCommand { get; }
    /// <summary>
    /// The title source follows the same order as the lesson source: scenario, key lab, classic,
    /// then level.
    /// </summary>
    public string SelectedTrainingTitle => scenarioStudio ? ScenarioTopic.Name : keyLab ? $"{TargetKey.ToUpperInvariant()} - Key mastery lab" : classicLessons ? "Your original 22 lessons" : TrainingLevels.All[SelectedTrainingLevel - 1].Label;
    public string SelectedTrainingDescription => scenarioStudio ? ScenarioTopic.Introduction : keyLab ? "240 distinct drills for this key: contact and return, cross-row transitions, and precision endurance. Move on whenever you feel ready." : classicLessons ? "Your original lesson IDs and saved progress are preserved." : TrainingLevels.All[SelectedTrainingLevel - 1].Description;
    public string ClassicToggleLabel => classicLessons ? "Return to level exercises" : "Original 22 lessons";
    public string CoreCompletedLabel => $"{CoreCompleted} / 2,880";
    /// <summary>
    /// Counts completed ids among the chosen layout's curriculum; the 2,880 in the label is fixed
    /// text.
    /// </summary>
    public int CoreCompleted => curriculum.ForLayout(ChosenLayout).Count(x => Data?.Summary.CompletedLessonIds.Contains(x.Id) == true);
    public string CurriculumProgress =>
        $"{curriculum.ForLayout(ChosenLayout).Count(x => Data?.Summary.CompletedLessonIds.Contains(x.Id) == true):N0} / 2,880 exercises complete · {ChosenLayout}";
    /// <summary>
    /// 50 lessons gives ceil(50 / 24) = 3 pages; an empty list still shows "page 1 of 1".
    /// </summary>
    public string LessonPageLabel =>
        $"{filteredLessons.Length} exercises · page {lessonPage + 1} of {Math.Max(1, (int)Math.Ceiling(filteredLessons.Length / 24.0))}";
    public bool CanPreviousLessons => lessonPage > 0;
    /// <summary>
    /// With 50 lessons, page index 1 can advance because 2 × 24 = 48 &lt; 50, and page index 2
    /// cannot.
    /// </summary>
    public bool CanNextLessons => (lessonPage + 1) * 24 < filteredLessons.Length;
    public string PracticeCoaching => Run?.Options.Mode == "lesson" ? curriculum.Find(Run.Options.LessonId)?.Coach ?? "Meet the displayed pace and accuracy targets." : "Free practice, tests and daily challenges follow your selected level. Skill modes draw from their corresponding curriculum track.";
    public string PracticeTargets
    {
        get
        {
            // Lesson runs show the track, or the level as two digits, plus the required pace and
            // accuracy.
            if (Run?.Options.Mode == "lesson" && curriculum.Find(Run.Options.LessonId) is { } lesson)
                return $"{(lesson.Track == "Scenario" ? "Scenario studio" : lesson.Track == "Key lab" ? $"Key lab - drill {lesson.Order:000}" : lesson.Difficulty == 0 ? "Classic lesson" : $"Level {lesson.Difficulty:00}")} · {lesson.Kind} · {lesson.RequiredWpm} net WPM · {lesson.RequiredAccuracy}% accuracy";
            // Other modes show the run's difficulty, or the selected level when no run exists,
            // such as "Challenge level 03".
            return $"Challenge level {Run?.Options.Difficulty ?? practiceLevel:00} · {TrainingLevels.All[(Run?.Options.Difficulty ?? practiceLevel) - 1].Name}";
        }
    }
    /// <summary>
    /// The sequence is chosen by the current lesson's track: its scenario topic, its key's drills,
    /// the classic list, or the layout curriculum. The item after the current id is returned, and
    /// null comes back after the last item or outside lesson mode.
    /// </summary>
    private Lesson? NextExercise => Run?.Options.Mode != "lesson" ? null :
        (curriculum.Find(Run?.Options.LessonId) is { Track: "Scenario" } scenarioLesson
            ? ScenarioPractice.ForTopic(scenarioLesson.Focus)
            : curriculum.Find(Run?.Options.LessonId) is { Track: "Key lab" } keyLesson
                ? KeyPractice.ForKey(PracticeLayout, keyLesson.Focus)
            : curriculum.Find(Run?.Options.LessonId)?.Difficulty == 0
                ? curriculum.Classic : curriculum.ForLayout(PracticeLayout))
            .SkipWhile(x => x.Id != Run?.Options.LessonId).Skip(1).FirstOrDefault();
    /// <summary>
    /// Requires a finished lesson run whose result is saved and an exercise that follows it.
    /// </summary>
    public bool CanNextExercise => Run is { Finished: true } && Run.Options.Mode == "lesson"
        && pending is null && SaveStatus.StartsWith("Saved", StringComparison.Ordinal) && NextExercise is not null;
    public ICommand NextExerciseCommand { get; }
    public ICommand SelectTrainingLevelCommand { get; }
    public ICommand PreviousLessonsCommand { get; }
    public ICommand NextLessonsCommand { get; }
    public ICommand ToggleClassicCommand { get; }
    public LearnerProfile? SelectedProfile { get; set; }
    public Recommendation? Recommendation { get; private set; }
    public event Action? FocusPractice;
    public event Action<string>? ThemeChanged;

    public ProgressOverview? Report { get; private set; }
    public int HistoryTotal { get; private set; }
    /// <summary>
    /// 45 practices gives ceil(45 / 20) = 3 pages.
    /// </summary>
    public string HistoryLabel => $"Page {reportPage + 1} of {Math.Max(1, (int)Math.Ceiling(HistoryTotal / 20d))} · {HistoryTotal} practices";
    public bool CanPrevious => reportPage > 0;
    public bool CanNext => (reportPage + 1) * 20 < HistoryTotal;
    public int Level => LearningRules.Level(Data?.Summary.TotalXp ?? 0);
    public double TodayMinutes => (Data?.Summary.TodaySeconds ?? 0) / 60;
    /// <summary>
    /// A goal of 10 minutes with 5 minutes practiced today gives 50; the value is capped at 100.
    /// </summary>
    public double DailyPercent => Math.Min(100, TodayMinutes / (Data?.Profile.DailyGoalMinutes ?? 10) * 100);
    public double TotalMinutes => (Data?.Summary.TotalSeconds ?? 0) / 60;
    public bool IsOverview => Page == "Overview";
    public bool IsLearning => Page == "Learning path";
    public bool IsStudio => Page == "Practice studio";
    public bool IsPractice => Page == "Practice";
    public bool IsProgress => Page == "My progress";
    public bool IsAwards => Page == "Achievements";
    public bool IsTechnique => Page == "Hand & key guide";
    public bool IsSettings => Page == "Settings";
    public bool RecoveryAvailable => recovery is not null;
    /// <summary>
    /// Title lookup uses the draft's mode; an unknown mode leaves the name blank.
    /// </summary>
    public string RecoveryText => recovery is null ? ""
        : $"Your {Modes.FirstOrDefault(x => x.Id == recovery.Options.Mode)?.Title.ToLowerInvariant()} is waiting. Timed practice keeps its original deadline.";
    public string PracticeTitle => Run?.Options.Mode == "lesson"
        ? curriculum.Find(Run.Options.LessonId)?.Title ?? "Guided practice"
        : Modes.FirstOrDefault(x => x.Id == Run?.Options.Mode)?.Title ?? "Your focused moment";
    public string Expected => Run?.Options.Expected ?? "";
    public string Typed => Run?.Typed ?? "";
    public double NetWpm => score.NetWpm;
    public double GrossWpm => score.GrossWpm;
    public double Accuracy => score.Accuracy;
    public int ErrorCount => Run?.Errors ?? 0;
    public string PositionLabel => $"{Run?.Position ?? 0} / {Run?.Length ?? 0} characters";
    /// <summary>
    /// Untimed runs count elapsed time up; timed runs count down and stop at zero. Duration 60 with
    /// 12.3 seconds elapsed gives 47.7, rounded up to 48, shown as "0:48".
    /// </summary>
    public string TimeLabel => TimeSpan.FromSeconds(Math.Ceiling(Run is null ? 0 : Run.Options.Duration == 0
        ? Run.Seconds : Math.Max(0, Run.Options.Duration - Run.Seconds))).ToString(@"m\:ss", CultureInfo.InvariantCulture);
    public string PracticeLayout => Run?.Options.Layout ?? ChosenLayout;
    public bool PracticeNumpad => Run?.Options.Mode == "numpad";
    public bool CanFinish => Run is { Finished: false };
    public bool ResultVisible => Run is { Finished: true, Attempts: > 0 };
    public bool PendingResult => pending is not null;
    /// <summary>
    /// Null while composing or after the run ends, so the guide falls back to the texts below.
    /// </summary>
    public KeyGuidance? Hint => !composing && Run?.Finished != true ? Run?.Hint : null;
    public string GuideKey => Run?.Finished == true ? "✓" : composing ? "…" : Hint?.KeyLabel ?? Run?.NextCharacter ?? "·";
    public string HintTitle => Run?.Finished == true ? "Let your hands relax." : composing ? "Finish your composed character" : Hint is { Hand: "Both" } ? "Either thumb" : Hint is null ? "Use your selected input method" : $"{Hint.Hand} {Hint.FingerName}";
    public string HintInstruction => Run?.Finished == true ? "Take a breath and give your hands a short rest." : composing ? "Your input method controls this sequence. The finger hint returns after composition." : Hint?.Instruction ?? "This character may require a dead key, AltGr or composition. The guide does not invent a one-key assignment.";
    public string HintMovement => Hint?.Movement ?? "Select the same logical layout in Windows before typing.";
    public bool IsOrbit => Run?.Options.Mode == "game";
    public bool IsRace => Run?.Options.Mode == "race";
    /// <summary>
    /// The last space-separated piece is still being typed and is skipped; the other pieces count
    /// when they equal the expected word at the same index. Typing "the cat sa" against "the cat
    /// sat" counts 2.
    /// </summary>
    public int WordsCollected => Typed.Split(' ').Take(Math.Max(0, Typed.Split(' ').Length - 1))
        .Where((word, i) => word == Expected.Split(' ').ElementAtOrDefault(i)).Count();
    public string OrbitLabel => $"{WordsCollected} words · {WordsCollected * 10} points";
    /// <summary>
    /// Grows by 32 for each collected word.
    /// </summary>
    public double SatelliteAngle => WordsCollected * 32;
    /// <summary>
    /// The target is the best qualified WPM, or 20 when none exists, times minutes times 5
    /// characters. A best of 40 over 60 seconds gives 200 characters, so position 50 shows 25.
    /// </summary>
    public double RacePercent => Math.Min(100, (Run?.Position ?? 0) / Math.Max(1, (Data?.Summary.QualifiedBestWpm > 0 ? Data.Summary.QualifiedBestWpm : 20) * (Run?.Options.Duration ?? 60) / 60d * 5) * 100);
    /// <summary>
    /// Elapsed seconds as a share of the duration; a duration of 0 is divided by 1.
    /// </summary>
    public double GhostPercent => Math.Min(100, (Run?.Seconds ?? 0) / Math.Max(1, Run?.Options.Duration ?? 60) * 100);
    public IReadOnlyList<PracticeMode> Modes => Curriculum.Modes;
    /// <summary>
    /// Every page flag is re-announced on each real page change.
    /// </summary>
    public string Page { get => page; private set { if (Set(ref page, value)) NotifyPages(); } }
    public string Status { get => status; private set => Set(ref status, value); }
    public string CurrentName => Data?.Profile.Name ?? "Explorer";
    public string ProfileName { get => profileName; set => Set(ref profileName, value); }
    /// <summary>
    /// Accepts only the three practice layouts; a change rebuilds lesson lists and the settings
    /// note.
    /// </summary>
    public string ChosenLayout { get => chosenLayout; set { if (value is not null && Layouts.Contains(value) && Set(ref chosenLayout, value)) { RefreshLearning(); NotifyPracticeSettings(); } } }
    /// <summary>
    /// ThemeChanged fires only for an accepted theme that changed.
    /// </summary>
    public string ChosenTheme { get => chosenTheme; set { if (value is not null && Themes.Contains(value) && Set(ref chosenTheme, value)) ThemeChanged?.Invoke(value); } }
    public int DailyGoal { get => dailyGoal; set => Set(ref dailyGoal, value); }
    public bool Strict { get => strict; set { if (Set(ref strict, value)) NotifyPracticeSettings(); } }
    public bool ShowHands { get => showHands; set => Set(ref showHands, value); }
    public string CustomText { get => customText; set => Set(ref customText, value); }
    /// <summary>
    /// Null is ignored; a change updates the settings-changed note.
    /// </summary>
    public DurationChoice Duration { get => duration; set { if (value is null) return; if (Set(ref duration, value)) NotifyPracticeSettings(); } }
    public FingerChoice Finger { get => finger; set { if (value is not null) Set(ref finger, value); } }
    public string ReportLayout { get => reportLayout; set => Set(ref reportLayout, value); }
    public int ReportDays { get => reportDays; set => Set(ref reportDays, value); }
    /// <summary>
    /// On a layout change, the shown key resets to 5 for the numeric pad or to the layout's first
    /// home key.
    /// </summary>
    public string ExplorerLayout { get => explorerLayout; set { if (value is not null && ExplorerLayouts.Contains(value) && Set(ref explorerLayout, value)) { explorerBaseKey = value == "NUMPAD" ? "5" : KeyboardCatalog.HomeKeys(value)[0]; NotifyExplorer(); } } }
    public bool ExplorerShift { get => explorerShift; set { if (Set(ref explorerShift, value)) NotifyExplorer(); } }
    public bool ExplorerNumpad => ExplorerLayout == "NUMPAD";
    /// <summary>
    /// With Shift, it looks for a guide on the same base key that has a ShiftHand, then falls back
    /// to the unshifted guide; it returns null when the key has no guide.
    /// </summary>
    public KeyGuidance? ExplorerHint
    {
        get
        {
            var guides = ExplorerNumpad ? KeyGuidanceCatalog.NumericPad : KeyGuidanceCatalog.ForLayout(ExplorerLayout);
            return ExplorerShift ? guides.Values.FirstOrDefault(x => x.BaseKey == explorerBaseKey && x.ShiftHand is not null) ?? guides.GetValueOrDefault(explorerBaseKey) : guides.GetValueOrDefault(explorerBaseKey);
        }
    }
    /// <summary>
    /// The key is used as given; ExplorerHint returns null when no guide matches it.
    /// </summary>
    public void SelectExplorerKey(string key) { explorerBaseKey = key; NotifyExplorer(); }
    /// <summary>
    /// A target key that is not on the chosen layout is replaced by the layout's first home key.
    /// The field is set directly, so no second refresh runs.
    /// </summary>
    private void RefreshLearning()
    {
        if (!KeyChoices.Contains(targetKey)) targetKey = KeyboardCatalog.HomeKeys(ChosenLayout)[0];
        var layoutLessons = curriculum.ForLayout(ChosenLayout);
        var passed = Data?.Summary.CompletedLessonIds.ToHashSet() ?? [];
        Reviews.Clear();
        // Review suggestions come only from this layout's keyboard sessions, for the selected
        // level.
        foreach (var item in TrainingLevels.Review(layoutLessons, Data?.Sessions.Where(
            x => x.Layout == ChosenLayout && x.InputKind == "keyboard").ToArray() ?? [],
            SelectedTrainingLevel, completed: passed))
            Reviews.Add(new(new(item.Lesson, "Review"), item.Reason));
        LevelCards.Clear();
        // One card per level with progress over this layout's lessons at that difficulty.
        foreach (var tier in TrainingLevels.All)
            LevelCards.Add(new(tier, TrainingLevels.Progress(
                layoutLessons.Where(x => x.Difficulty == tier.Number), passed)));
        Notify(nameof(IsScenarioStudio)); Notify(nameof(ScenarioTopic)); Notify(nameof(LessonFilter)); Notify(nameof(IsKeyLab)); Notify(nameof(KeyChoices)); Notify(nameof(TargetKey)); Notify(nameof(KeyLabToggleLabel)); Notify(nameof(SkipLevelLabel)); Notify(nameof(SelectedTrainingTitle)); Notify(nameof(SelectedTrainingDescription)); Notify(nameof(TrainingUnits)); Notify(nameof(SelectedUnit)); Notify(nameof(LessonKind)); Notify(nameof(LessonSearch)); Notify(nameof(ClassicToggleLabel)); Notify(nameof(CoreCompletedLabel)); Notify(nameof(CoreCompleted)); Notify(nameof(CurriculumProgress));
        RefreshLessons();
    }
    /// <summary>
    /// Builds the lesson source from the active mode, applies unit, kind, completion and search
    /// filters, then shows one page.
    /// </summary>
    private void RefreshLessons()
    {
        var passed = Data?.Summary.CompletedLessonIds.ToHashSet() ?? [];
        IEnumerable<Lesson> source = scenarioStudio
            ? ScenarioPractice.ForTopic(ScenarioTopic.Id)
            : keyLab ? KeyPractice.ForKey(ChosenLayout, TargetKey)
                : classicLessons ? curriculum.Classic
                    : curriculum.ForLayout(ChosenLayout).Where(x => x.Difficulty == SelectedTrainingLevel);
        // The unit filter is ignored for classic lessons. The search looks through title, focus,
        // keys and id together, and an empty search matches every lesson.
        filteredLessons = source.Where(x =>
            (classicLessons || SelectedUnit == 0 || x.Unit == SelectedUnit) &&
            (LessonKind == "Every type" || x.Kind == LessonKind) &&
            (LessonFilter == "All exercises" || (LessonFilter == "Completed" ? passed.Contains(x.Id) : !passed.Contains(x.Id))) &&
            (x.Title + " " + x.Focus + " " + x.Keys + " " + x.Id)
            .Contains(LessonSearch, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Keeps the page within range after filtering: 30 lessons allow page indexes 0 to (29 /
        // 24) = 1, and 0 lessons force index 0.
        lessonPage = Math.Clamp(lessonPage, 0, Math.Max(0, (filteredLessons.Length - 1) / 24));
        Lessons.Clear();
        // Completed lessons are labelled as such; the others show their unit and kind.
        foreach (var lesson in filteredLessons.Skip(lessonPage * 24).Take(24))
            Lessons.Add(new(lesson, passed.Contains(lesson.Id) ? "Completed" : $"Unit {lesson.Unit:00} · {lesson.Kind}"));
        Notify(nameof(HasNoLessons));
        Notify(nameof(LessonPageLabel)); Notify(nameof(CanPreviousLessons)); Notify(nameof(CanNextLessons));
    }
    private void NotifyExplorer() { foreach (var name in new[] { nameof(ExplorerNumpad), nameof(ExplorerHint) }) Notify(name); }
    private void NotifyPages() { foreach (var name in new[] { nameof(IsLicense), nameof(IsOverview), nameof(IsLearning), nameof(IsStudio), nameof(IsPractice), nameof(IsProgress), nameof(IsAwards), nameof(IsTechnique), nameof(IsSettings) }) Notify(name); }
    private void NotifyPracticeSettings()
    {
        Notify(nameof(PracticeSettingsChanged));
        Notify(nameof(PracticeSettingsNote));
        Notify(nameof(ActiveLayoutSummary));
    }
    /// <summary>
    /// Reads the run's score once per update so NetWpm, GrossWpm and Accuracy all come from the
    /// same snapshot.
    /// </summary>
    private void UpdatePractice()
    {
        NotifyPracticeSettings();
        score = Run?.Score ?? new(0, 0, 100, 0, 0, 0, 0, 0);
        foreach (var name in new[] { nameof(PracticeTitle), nameof(CanNextExercise), nameof(PracticeCoaching), nameof(PracticeTargets), nameof(Expected), nameof(Typed), nameof(NetWpm), nameof(GrossWpm), nameof(Accuracy), nameof(ErrorCount), nameof(TimeLabel), nameof(PositionLabel), nameof(Hint), nameof(GuideKey), nameof(HintTitle), nameof(HintInstruction), nameof(HintMovement), nameof(CanFinish), nameof(ResultVisible), nameof(PracticeLayout), nameof(PracticeNumpad), nameof(IsOrbit), nameof(IsRace), nameof(OrbitLabel), nameof(SatelliteAngle), nameof(RacePercent), nameof(GhostPercent) }) Notify(name);
    }

    /// <summary>
    /// Loads the overview and one 20-item history page with the same filter, so both describe the
    /// same sessions.
    /// </summary>
    public async Task RefreshReport()
    {
        if (Data is null) return;
        var filter = new HistoryFilter(ReportDays, "keyboard", ReportLayout);
        Report = await store.Overview(LocalLearningStore.Owner, profileId: Data.Profile.Id, filter: filter);
        var page = await store.History(LocalLearningStore.Owner, profileId: Data.Profile.Id, filter: filter, page: reportPage, pageSize: 20);
        HistoryTotal = page.Total;
        History.Clear();
        foreach (var session in page.Items) History.Add(session);
        DifficultKeys.Clear();
        // Keeps up to 12 keys with at least three attempts, in the order the report lists them.
        foreach (var analysis in Report.Keys.Where(x => x.Attempts >= 3).Take(12)) DifficultKeys.Add(analysis);
        foreach (var name in new[] { nameof(Report), nameof(HistoryLabel), nameof(CanNext), nameof(CanPrevious) }) Notify(name);
    }

    /// <summary>
    /// Validates the trimmed name, then edits a JSON round-trip copy, so Data.Profile stays
    /// unchanged until the store accepts the update and Reload replaces it.
    /// </summary>
    private async Task SaveProfile()
    {
        if (string.IsNullOrWhiteSpace(ProfileName) || ProfileName.Trim().Length > 60)
        {
            PreferencesError = "Enter a display name of up to 60 characters.";
            return;
        }
        PreferencesError = "";
        var profile = System.Text.Json.JsonSerializer.Deserialize<LearnerProfile>(
            System.Text.Json.JsonSerializer.Serialize(Data!.Profile))!;
        profile.Name = ProfileName.Trim();
        profile.DailyGoalMinutes = DailyGoal;
        profile.Layout = ChosenLayout;
        profile.Theme = ChosenTheme;
        await store.SaveProfile(LocalLearningStore.Owner, profile); await Reload(); Status = "Your preferences are saved on this device.";
    }

    /// <summary>
    /// Refused while a result is waiting or six profiles exist. The current run is checkpointed and
    /// dropped, and the new profile becomes active.
    /// </summary>
    private async Task AddProfile()
    {
        if (pending is not null) { Status = "Save the waiting result before creating another profile."; return; }
        if (string.IsNullOrWhiteSpace(NewProfileName) || NewProfileName.Trim().Length > 60)
        { ProfileFormError = "Enter a name for the new learner (up to 60 characters)."; return; }
        if (Data!.Profiles.Count >= 6) { ProfileFormError = "This device already has six local profiles."; return; }
        await Checkpoint();
        var profile = await store.SaveProfile(LocalLearningStore.Owner, new()
        { Name = NewProfileName.Trim(), Layout = NewProfileLayout, Theme = ChosenTheme, DailyGoalMinutes = NewProfileGoal });
        await store.SetActive(profile.Id); Run = null; IsCreatingProfile = false; ProfileFormError = "";
        await Reload(); Status = $"{profile.Name}'s profile is ready. Their practice history starts separately.";
    }

    private async Task Export()
    {
        // The dialog offers JSON files only and suggests a default file name.
        var dialog = new SaveFileDialog
        {
            Title = "Export local ZALVINIA progress",
            Filter = "JSON progress (*.json)|*.json",
            FileName = "zalvinia-desktop-progress.json"
        };
        // If the dialog is cancelled, nothing is exported and the status stays as it was.
        if (dialog.ShowDialog() != true) return;
        // The store builds the JSON text first, and the chosen file is then overwritten with it.
        await File.WriteAllTextAsync(dialog.FileName, await store.ExportJson());
        Status = "Your local profiles and saved results were exported. Unfinished draft text is excluded.";
    }
}
