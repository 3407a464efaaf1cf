/*
 * Generates 240 optional key-lab drills for each typable key of a layout, building them on first
 * request and caching them by layout and key. Keys lists the typable keys and validates the
 * layout, ForKey checks the key and fills the cache, and Find parses a lesson id back into layout,
 * key and number before looking it up through ForKey. Create draws each passage from an
 * ExerciseCatalog.Sequence made from the lesson id and retries until the text is new for that key.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Zalvinia.Domain;

namespace Zalvinia.Application;

public static class KeyPractice
{
    public const int ExercisesPerKey = 240;
    private static readonly ConcurrentDictionary<string, IReadOnlyList<Lesson>> Cache = new(StringComparer.Ordinal);

    /// <summary>Every single-character key label on the layout's rows, except the backspace glyph, which deletes rather than types.</summary>
    public static IReadOnlyList<string> Keys(string layout)
    {
        if (layout is not ("QWERTY" or "AZERTY" or "DVORAK")) throw new ArgumentException("Choose a supported keyboard layout.");
        return KeyboardCatalog.Rows(layout).SelectMany(row => row.Split('|')).Where(key => key.Length == 1 && key != "⌫").Distinct().ToArray();
    }

    public static IReadOnlyList<Lesson> ForKey(string layout, string key)
    {
        if (!Keys(layout).Contains(key, StringComparer.Ordinal)) throw new ArgumentException("Choose a physical base key from this layout.");
        // Under concurrent first requests GetOrAdd may run Create more than once, but only one
        // list is kept.
        return Cache.GetOrAdd(layout + ":" + key, _ => Create(layout, key));
    }

    /// <summary>Resolves an existing key-lab lesson by its id, or null when the id does not match one.</summary>
    internal static Lesson? Find(string id)
    {
        var parts = id.Split('-');
        // A valid id has four dash-separated parts: "key", the layout, the key's UTF-16 code in
        // hex (at most FFFF), and a number from 1 to 240.
        if (parts.Length != 4 || parts[0] != "key" || !int.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var scalar) || scalar is < 0 or > 0xFFFF || !int.TryParse(parts[3], out var number) || number is < 1 or > ExercisesPerKey) return null;
        var layout = parts[1].ToUpperInvariant();
        var key = ((char)scalar).ToString();
        if (layout is not ("QWERTY" or "AZERTY" or "DVORAK") || !Keys(layout).Contains(key, StringComparer.Ordinal)) return null;
        var lesson = ForKey(layout, key)[number - 1];
        // This rejects non-canonical ids: "key-qwerty-61-1" reaches the same lesson, whose id is
        // "key-qwerty-0061-001", so it returns null.
        return lesson.Id == id ? lesson : null;
    }

    private static IReadOnlyList<Lesson> Create(string layout, string key)
    {
        var result = new List<Lesson>();
        HashSet<string> seen = new(StringComparer.Ordinal);
        var layoutRows = KeyboardCatalog.Rows(layout);
        // Level 0 uses the characters of up to ten home-row labels after the first; later levels
        // use every single-character key below row 0.
        var homeSupport = string.Concat(layoutRows[2].Split('|').Skip(1).Take(10));
        var pool = layoutRows
            .Skip(1)
            .SelectMany(row => row.Split('|'))
            .Where(k => k.Length == 1)
            .ToArray();
        for (var i = 1; i <= ExercisesPerKey; i++)
        {
            // For example, i 1–80 is level 0, 81–160 level 1 and 161–240 level 2; phrase counts
            // blocks of 24, so i 25 is phrase 2.
            var level = (i - 1) / 80;
            var phrase = (i - 1) / 24 + 1;
            var id = $"key-{layout.ToLowerInvariant()}-{(int)key[0]:x4}-{i:000}";
            var rng = new ExerciseCatalog.Sequence(id);
            var symbols = level == 0 ? homeSupport.Select(c => c.ToString()).Distinct(StringComparer.Ordinal).ToArray() : pool;
            string text;
            var attempts = 0;
            do
            {
                var words = new List<string>();
                // A passage has 20, 30 or 40 words by level, and the level 0 and 1 patterns rotate
                // with i mod 3.
                for (var j = 0; j < 20 + level * 10; j++)
                {
                    var other = rng.Pick(symbols);
                    var another = rng.Pick(symbols);
                    words.Add(level switch
                    {
                        0 => (i % 3) switch { 0 => key + other + key, 1 => other + key, _ => key + key + other },
                        1 => (i % 3) switch { 0 => key + other + another + key, 1 => other + key + another + key, _ => key + another + key + other },
                        _ => string.Concat(Enumerable.Range(0, 6 + rng.Next(4)).Select(j => j % 2 == 0 ? key : rng.Pick(symbols))),
                    });
                }
                text = string.Join(' ', words);
                // Retries keep advancing the same sequence, and the 51st attempt throws before
                // being checked.
                if (++attempts > 50) throw new InvalidOperationException("Key exercise generation did not produce a distinct passage.");
            } while (!seen.Add(text));
            // For example, drills 24 and 48 are assessments, while 6 and 12 are reviews.
            var category = i % 24 == 0 ? "Assessment" : i % 6 == 0 ? "Review" : level == 0 ? "Technique" : level == 1 ? "Transitions" : "Precision";
            void Add(string unit, string exercise, string keys, string content, int lessonLevel, int order, double target, double wpmTarget, int minutes) => result.Add(new(id, unit, exercise, keys, content, key, lessonLevel, order, target, wpmTarget, minutes, "Key lab", category, phrase, (i - 1) % 24 + 1, layout, "Watch the live finger guide for " + key + ". Return to a comfortable home position between reaches. All 240 drills are optional; move to the next level whenever you are ready.", key));
            // The accuracy target (92/95/98), speed target (12/20/35) and minutes (1/2/3) rise
            // with the level.
            Add("Key mastery lab", $"{key.ToUpperInvariant()} · {(level == 0 ? "Contact and return" : level == 1 ? "Cross-row transitions" : "Precision endurance")} · {i:000}", "Focus on " + key + "; alternate with supporting keys while keeping an even rhythm.", text, level + 1, i, level == 0 ? 92 : level == 1 ? 95 : 98, level == 0 ? 12 : level == 1 ? 20 : 35, level + 1);
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// Ten sets matching the ten 24-drill phrases, with sets 1–3, 4–6 and 7–10 named after the
    /// three stages.
    /// </summary>
    public static IReadOnlyList<TrainingUnit> Units { get; } = Enumerable.Range(1, 10).Select(i => new TrainingUnit(i, $"Drill set {i:00}", i <= 3 ? "Contact and return" : i <= 6 ? "Cross-row transitions" : "Longer precision sequences")).ToArray();
}
