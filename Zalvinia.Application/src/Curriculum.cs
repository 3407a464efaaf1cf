/*
 * Serves typing-practice text from a lesson catalog read once from an embedded JSON resource and
 * joined with generated exercises. The catalog, an id index and per-layout lists are built lazily
 * on first use and shared by every instance. Passage picks one text per mode: a lesson by id,
 * custom text as given, generated key drills, or otherwise a seeded draw from the layout's lessons
 * at a mode-chosen difficulty. PracticePassage fixes one seed, then appends passages with later
 * seeds until a minimum length is met.
 */
using System.Text.Json;
using Zalvinia.Domain;
namespace Zalvinia.Application;
public sealed class Curriculum
{
  public const string Version = "2.1";
  public IReadOnlyList<Lesson> Lessons => Catalog.Value;
  public IReadOnlyList<Lesson> Classic => Lessons.Where(x => x.Difficulty == 0).ToArray().AsReadOnly();
  /// <summary>
  /// Layout names are matched case-sensitively against the three keys built in Layouts, so any
  /// other name, including a lowercase one, throws.
  /// </summary>
  public IReadOnlyList<Lesson> ForLayout(string layout) => Layouts.Value.TryGetValue(layout, out var lessons) ? lessons : throw new ArgumentException("Choose QWERTY, AZERTY or DVORAK.", nameof(layout));
  /// <summary>
  /// Searches the catalog index first, then the two generated practice sources. A null id returns
  /// null.
  /// </summary>
  public Lesson Find(string id) => id is null ? null : Index.Value.GetValueOrDefault(id) ?? KeyPractice.Find(id) ?? ScenarioPractice.Find(id);
  public string PracticePassage(string mode, string lessonId = null, string custom = null, string keys = null, int difficulty = 4, string layout = "QWERTY", int minimumCharacters = 0, int? seed = null)
  {
    // The daily seed counts whole UTC days from a fixed date, so calls on the same day draw the
    // same passages.
    var start = seed ?? (mode == "daily" ? (int)(DateTime.UtcNow.Date - new DateTime(2026, 1, 1)).TotalDays : Random.Shared.Next());
    var text = new System.Text.StringBuilder(Passage(mode, lessonId, custom, keys, difficulty, layout, start));
    var target = Math.Clamp(minimumCharacters, 0, 10000);
    // Lesson mode is never extended. Each extra passage uses start plus its count (start 40 gives
    // seeds 41, 42, …) until the text reaches the target, which is clamped to 0–10000.
    for (var extra = 1; mode != "lesson" && text.Length < target; extra++)
    {
      // Uses the raw difficulty rather than Passage's clamped value, so any value of 8 or more
      // separates passages with a blank line.
      text.Append(mode is "professional" or "paragraphs" || difficulty >= 8 ? "\n\n" : " ");
      text.Append(Passage(mode, lessonId, custom, keys, difficulty, layout, start + extra));
    }
    return text.ToString();
  }
  public string Passage(string mode, string lessonId = null, string custom = null, string keys = null, int difficulty = 4, string layout = "QWERTY", int? seed = null)
  {
    difficulty = Math.Clamp(difficulty, 1, 12);
    var available = ForLayout(layout);
    // A null or unknown lesson id falls back to the layout's first lesson.
    if (mode == "lesson") return (Find(lessonId) ?? available[0]).Text;
    // Custom text ignores the seed and is trimmed and Unicode-normalized. Blank input yields a
    // fixed prompt.
    if (mode == "custom") return string.IsNullOrWhiteSpace(custom) ? "Your ideas deserve room to grow. Paste your own text in the practice settings to begin." : custom.Trim().Normalize();
    var value = seed ?? (mode == "daily" ? (int)(DateTime.UtcNow.Date - new DateTime(2026, 1, 1)).TotalDays : Random.Shared.Next());
    if (mode is "weak" or "finger") return ExerciseCatalog.KeyDrill(string.IsNullOrWhiteSpace(keys) ? string.Concat(KeyboardCatalog.HomeKeys(layout)) : keys, 9 + difficulty % 16, new ExerciseCatalog.Sequence($"{mode}:{value}:{layout}:{keys}"), Math.Min(3, difficulty));
    // Maps each mode to a lesson difficulty. Unlisted modes such as free, test or daily use the
    // clamped difficulty itself. For example, symbols at difficulty 5 reads level 6, and
    // paragraphs at 11 reads level 12.
    var level = mode switch { "symbols" => difficulty < 7 ? 6 : 7, "numpad" => 6, "professional" => 8, "words" or "speed" or "game" or "race" => 4, "sentences" or "correction" => 5, "paragraphs" => difficulty >= 11 ? 12 : 11, _ => difficulty };
    var pool = available.Where(x => x.Difficulty == level);
    if (mode == "numpad") pool = pool.Where(x => x.Unit <= 3);
    if (mode is "words" or "speed" or "game" or "race") pool = pool.Where(x => x.Unit <= Math.Clamp(difficulty, 1, 10));
    var passagePool = pool.ToArray();
    // Casting to uint keeps negative seeds valid. For example, -1 becomes 4294967295, which picks
    // index 5 from 10 passages.
    return passagePool[(int)((uint)value % (uint)passagePool.Length)].Text;
  }
  private static readonly Lazy<IReadOnlyList<Lesson>> Catalog = new(() =>
  {
    using var stream = typeof(Curriculum).Assembly.GetManifestResourceStream("Zalvinia.Application.Content.curriculum.json")!;
    // Web defaults match camel-case property names case-insensitively. Only the JSON lessons are
    // sorted by Order, and generated exercises follow after them.
    return JsonSerializer.Deserialize<List<Lesson>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.OrderBy(x => x.Order)
      .Concat(ExerciseCatalog.Create())
      .ToArray().AsReadOnly();
  });
  /// <summary>
  /// ToDictionary throws on first access if two lessons share an Id.
  /// </summary>
  private static readonly Lazy<IReadOnlyDictionary<string, Lesson>> Index = new(() => Catalog.Value.ToDictionary(x => x.Id));
  /// <summary>
  /// Difficulty 0 lessons are excluded from every layout list, so Passage never draws them. Lessons
  /// marked "all" appear under each layout.
  /// </summary>
  private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyList<Lesson>>> Layouts = new(() => new[] { "QWERTY", "AZERTY", "DVORAK" }.ToDictionary(x => x, x => (IReadOnlyList<Lesson>)Catalog.Value.Where(l => l.Difficulty > 0 && (l.Layout == "all" || l.Layout == x)).OrderBy(l => l.Order).ToArray().AsReadOnly()));
  /// <summary>
  /// The first argument of each entry is the mode string that Passage and PracticePassage switch
  /// on.
  /// </summary>
  public static IReadOnlyList<PracticeMode> Modes { get; } =
  [
    new PracticeMode("lesson","Guided lessons","A clear path from the home row to complete confidence.","book","Learn"),
    new PracticeMode("free","Free practice","Settle into your rhythm, without a ticking clock.","keyboard","Essentials"),
    new PracticeMode("test","Typing test","A focused snapshot of your speed and accuracy.","timer","Essentials"),
    new PracticeMode("speed","Speed builder","Build a steady rhythm with familiar words.","bolt","Improve"),
    new PracticeMode("accuracy","Accuracy training","Make every keystroke a little more intentional.","target","Improve"),
    new PracticeMode("weak","Weak-key workout","Give your most challenging keys some extra care.","weak-key","Improve"),
    new PracticeMode("finger","Finger training","Build muscle memory, one finger at a time.","hand","Learn"),
    new PracticeMode("words","Word flow","Find your flow with useful everyday words.","type","Essentials"),
    new PracticeMode("sentences","Sentences","Connect your words with a natural rhythm.","sentence","Essentials"),
    new PracticeMode("paragraphs","Paragraphs","Build stamina with a longer stretch of text.","paragraph","Essentials"),
    new PracticeMode("random","Discover a passage","A fresh combination for a fresh perspective.","shuffle","Essentials"),
    new PracticeMode("custom","Your own text","Turn anything you are learning into typing practice.","edit","Essentials"),
    new PracticeMode("symbols","Numbers & symbols","Get comfortable beyond the alphabet.","hash","Learn"),
    new PracticeMode("numpad","Numeric keypad","Develop confident number entry.","numpad","Learn"),
    new PracticeMode("professional","Work essentials","Practice the language of your working day.","briefcase","Advanced"),
    new PracticeMode("correction","Error correction","Spot a mistake, correct it, and keep moving.","correction","Improve"),
    new PracticeMode("daily","Daily challenge","One small practice. A little more progress.","daily","Challenge"),
    new PracticeMode("adaptive","Made for you","Practice guided by your recent results.","adaptive","Improve"),
    new PracticeMode("game","Word orbit","Keep your satellite moving by typing the words.","planet","Play"),
    new PracticeMode("race","Race your best","A private challenge against your own pace.","flag","Challenge")
  ];
}
