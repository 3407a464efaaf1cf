/*
 * Holds the fixed catalogue of twelve typing levels and the rules built on it. It names each
 * level's ten units, counts how many lessons and assessments have been passed, suggests a starting
 * level from recent keyboard practice, and ranks lessons for review. Units and the level lookup
 * both read the same catalogue. Lessons and sessions are classified by exact strings: Kind
 * "Assessment", InputKind "keyboard" and Mode "lesson".
 */
using Zalvinia.Domain;

namespace Zalvinia.Application;

public static class TrainingLevels
{
    public const int ExercisesPerLevel = 240;
    /// <summary>
    /// Positional level records; the two numbers in each are the speed and accuracy targets that
    /// SuggestedLevel compares against. The numbers run from 1 to 12 with no gaps or repeats, which
    /// Get relies on, and the array is wrapped read-only so callers cannot replace entries.
    /// </summary>
    public static IReadOnlyList<TrainingLevel> All { get; } = Array.AsReadOnly(new[]
    {
        new TrainingLevel(1,"First touch","Meet each home-row finger, one controlled movement at a time.","hand",8,90,"Home row and comfortable finger control"),
        new TrainingLevel(2,"Reach and return","Add the upper row while retaining a reliable home position.","keyboard",15,92,"Upper-row reaches and cross-row transitions"),
        new TrainingLevel(3,"The whole alphabet","Connect the lower row and build control over the complete alphabet.","type",20,94,"Lower row, hand alternation and complete-keyboard control"),
        new TrainingLevel(4,"Words into rhythm","Move from short words to uncommon combinations and longer vocabulary.","sentence",30,95,"Word shapes, syllables, difficult letter groups and vocabulary"),
        new TrainingLevel(5,"Express precisely","Coordinate capitals, dialogue, punctuation and sentence boundaries.","paragraph",35,96,"Opposite-hand Shift and written punctuation"),
        new TrainingLevel(6,"Number confidence","Handle dates, decimals, measurements and numeric sequences accurately.","numpad",30,97,"Number row, decimals, times and numerical formatting"),
        new TrainingLevel(7,"Symbol fluency","Build reliable control of paired delimiters and shifted symbol combinations.","hash",30,97,"Operators, brackets, escapes, paths and mixed symbols"),
        new TrainingLevel(8,"Professional flow","Work through original emails, reports, briefs and meeting records.","briefcase",50,97,"Business documents and natural multiline text"),
        new TrainingLevel(9,"Code with precision","Type working-style code in ten syntax and configuration families.","edit",35,98,"Code indentation, identifiers, syntax and exact whitespace"),
        new TrainingLevel(10,"Data specialist","Enter structured records, tables, transactions and mixed identifiers.","grid",45,98,"CSV, fixed-width data, numeric records and checksums"),
        new TrainingLevel(11,"Endurance and control","Sustain accuracy across long, original multi-paragraph assignments.","activity",75,98,"Long-form stamina, technical vocabulary and sustained consistency"),
        new TrainingLevel(12,"Expert command","Combine advanced prose, technical syntax and dense data under demanding targets.","trophy",110,99,"High-precision mixed work and expert assessments")
    });
    /// <summary>
    /// Single throws if no level has the number (for example 0 or 13), so callers must pass a value
    /// from 1 to 12.
    /// </summary>
    public static TrainingLevel Get(int number) => All.Single(x => x.Number == number);

    public static IReadOnlyList<TrainingUnit> Units(int level)
    {
        var names = level switch
        {
            1 => new[] { "Index anchors", "Middle-finger control", "Ring-finger control", "Pinky control", "Inner home reaches", "Left-hand balance", "Right-hand balance", "Hand alternation", "Finger independence", "Home-row assessment" },
            2 => new[] { "First upper reaches", "Upper middle fingers", "Upper ring fingers", "Upper pinky fingers", "Inner upper reaches", "Left-row changes", "Right-row changes", "Across both hands", "Reach consistency", "Upper-row assessment" },
            3 => new[] { "First lower reaches", "Lower middle fingers", "Lower ring fingers", "Lower pinky fingers", "Inner lower reaches", "Left-hand transitions", "Right-hand transitions", "Three-row control", "Rare-key confidence", "Alphabet assessment" },
            4 => new[] { "Everyday short words", "Useful action words", "People and places", "Nature and observation", "Learning vocabulary", "Work vocabulary", "Longer word shapes", "Difficult letter groups", "Rare-letter vocabulary", "Word-flow assessment" },
            5 => new[] { "Sentence starts", "Names and titles", "Commas and pauses", "Questions and emphasis", "Apostrophes and contractions", "Quotation marks", "Colons and semicolons", "Parentheses and asides", "Mixed editorial punctuation", "Expression assessment" },
            6 => new[] { "Number-row anchors", "Alternating digits", "Decimal amounts", "Dates and calendars", "Times and schedules", "Telephone-style groups", "Measurements and ratios", "Negative values and percentages", "Mixed numeric records", "Number assessment" },
            7 => new[] { "Shifted number symbols", "Round and square brackets", "Braces and key-value pairs", "Arithmetic operators", "Comparisons and logic", "Email and URL shapes", "Paths and escapes", "Pattern expressions", "Nested symbol combinations", "Symbol assessment" },
            8 => new[] { "Clear email", "Meeting minutes", "Project briefs", "Customer correspondence", "Research summaries", "Operational handovers", "Procurement records", "Policy writing", "Decision notes", "Professional assessment" },
            9 => new[] { "C# methods", "JavaScript functions", "Python structures", "SQL queries", "JSON documents", "HTML markup", "CSS rules", "Shell commands", "Regular expressions", "TypeScript and Markdown" },
            10 => new[] { "Inventory CSV", "Financial ledger", "Time records", "Shipping manifests", "Fixed-width tables", "Reference identifiers", "Scientific observations", "Formula records", "Nested structured data", "Data-entry assessment" },
            11 => new[] { "Observation essay", "Design review", "Research narrative", "Technical explanation", "Project retrospective", "Operations report", "Public communication", "Analytical argument", "Long-form synthesis", "Endurance assessment" },
            _ => new[] { "Editorial precision", "Technical precision", "Dense data precision", "Nested code precision", "Mixed document control", "Advanced vocabulary", "Formatting discipline", "Sustained mixed work", "Expert rehearsal", "Expert assessment" }
        };
        // Units are numbered from 1. Each description is the unit name, a colon, and the level's
        // Focus text in lower case, so all ten units of a level share the same trailing text.
        return names.Select((name, index) => new TrainingUnit(index + 1, name, $"{name}: {Get(level).Focus.ToLowerInvariant()}")).ToArray();
    }

    public static TrainingProgress Progress(IEnumerable<Lesson> lessons, IReadOnlySet<string> passed)
    {
        // The lessons are materialised once so that the several counts below do not enumerate the
        // source repeatedly. Passed ids that match no lesson are ignored, and an assessment is
        // recognised only by the exact Kind "Assessment".
        var all = lessons.ToArray(); var done = all.Count(x => passed.Contains(x.Id)); var tests = all.Count(x => x.Kind == "Assessment");
        // The percentage is guarded so an empty lesson list reports 0 rather than dividing by
        // zero. For example, 3 passed out of 8 lessons gives 37.5.
        return new(done, all.Length, all.Count(x => x.Kind == "Assessment" && passed.Contains(x.Id)), tests, all.Length == 0 ? 0 : done * 100.0 / all.Length);
    }

    public static int SuggestedLevel(IEnumerable<PracticeSession> sessions)
    {
        // A session counts only if it was typed on a keyboard, lasted at least 30 seconds and
        // reached 90% accuracy; the five most recent of these are used.
        var recent = sessions.Where(x => x.InputKind == "keyboard" && x.Seconds >= 30 && x.Accuracy >= 90).OrderByDescending(x => x.CompletedUtc).Take(5).ToArray();
        if (recent.Length == 0) return 1;
        // The averages are unweighted. Because every counted session is at least 90% accurate,
        // level 1's accuracy bar (89) is always met, and the result falls back to 1 only when
        // speed is below 6.4 WPM (8 × 0.8).
        var speed = recent.Average(x => x.NetWpm); var accuracy = recent.Average(x => x.Accuracy);
        // Picks the highest level whose target is within reach: at least 80% of its speed and no
        // more than one point below its accuracy. For example, an average of 26 WPM at 95% reaches
        // level 4 (30 × 0.8 = 24, 95 − 1 = 94) but not level 5 (35 × 0.8 = 28).
        return All.Where(x => speed >= x.TargetWpm * .8 && accuracy >= x.TargetAccuracy - 1).Select(x => x.Number).DefaultIfEmpty(1).Max();
    }

    /// <summary>
    /// A null completed set behaves like an empty one.
    /// </summary>
    public static IReadOnlyList<ReviewItem> Review(IReadOnlyList<Lesson> lessons, IReadOnlyList<PracticeSession> sessions, int level, int count = 8, IReadOnlySet<string>? completed = null)
    {
        // Only lesson-mode sessions count, and for each lesson only its most recent attempt
        // matters; an earlier failure is forgotten once a later attempt passes.
        var latest = sessions.Where(x => x.Mode == "lesson").GroupBy(x => x.LessonId).ToDictionary(x => x.Key, x => x.OrderByDescending(s => s.CompletedUtc).First());
        // Lessons above the given level are skipped. Priority 0 means the latest attempt failed; 1
        // means it passed more than seven days ago; 2 means the lesson has never been attempted
        // and is not in completed; 3 means a recent pass, or completed with no session, and is
        // dropped. Ties go to the oldest attempt, with unattempted lessons last, then to lesson
        // order. For example, a failure from yesterday ranks ahead of a pass from ten days ago,
        // which ranks ahead of a new lesson.
        return lessons.Where(x => x.Difficulty <= level)
            .Select(x => { latest.TryGetValue(x.Id, out var result); return new { Lesson = x, Result = result, Priority = result is null ? ((completed?.Contains(x.Id) ?? false) ? 3 : 2) : !result.Passed ? 0 : result.CompletedUtc < DateTime.UtcNow.AddDays(-7) ? 1 : 3 }; })
            .Where(x => x.Priority < 3).OrderBy(x => x.Priority).ThenBy(x => x.Result?.CompletedUtc ?? DateTime.MaxValue).ThenBy(x => x.Lesson.Order).Take(count)
            .Select(x => new ReviewItem(x.Lesson, x.Priority == 0 ? "Revisit a previous attempt that did not meet the target." : x.Priority == 1 ? "A spaced revisit: this skill has not been practiced for at least seven days." : "Build the next unpracticed skill.")).ToArray();
    }
}
