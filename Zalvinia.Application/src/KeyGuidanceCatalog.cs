/*
 * Builds finger guidance for each of the three layouts once, when the type is first used. For each
 * layout, Build walks the KeyboardCatalog rows and records every single-character key. It then
 * derives uppercase letters and shifted symbols from their base keys and adds space, newline, tab
 * and Backspace. The numeric pad map copies QWERTY's Backspace entry through Find, which works
 * because Layouts is declared, and so initialized, before NumericPad.
 */
using System.Collections.Frozen;

namespace Zalvinia.Application;

/// <summary>Immutable finger guidance for the keys of each supported layout.</summary>
public static class KeyGuidanceCatalog
{
    private static readonly string[] FingerNames = ["pinky", "ring finger", "middle finger", "index finger", "thumb"];
    /// <summary>
    /// Layout names are matched case-sensitively, so "qwerty" finds no map and ForLayout falls back
    /// to QWERTY.
    /// </summary>
    private static readonly FrozenDictionary<string, FrozenDictionary<string, KeyGuidance>> Layouts = new[] { "QWERTY", "AZERTY", "DVORAK" }.ToFrozenDictionary(layout => layout, Build);

    /// <summary>Guidance for the layout's key rows; unknown layouts fall back to QWERTY.</summary>
    public static IReadOnlyDictionary<string, KeyGuidance> ForLayout(string layout) => Layouts.TryGetValue(layout, out var map) ? map : Layouts["QWERTY"];

    /// <summary>Dedicated numpad reaches; Backspace uses the main-board guidance.</summary>
    public static IReadOnlyDictionary<string, KeyGuidance> NumericPad { get; } = BuildNumericPad();

    /// <summary>
    /// With numericPad set, layout is ignored; a character with no entry yields null rather than
    /// throwing.
    /// </summary>
    public static KeyGuidance? Find(string character, string layout, bool numericPad = false) => (numericPad ? NumericPad : ForLayout(layout)).GetValueOrDefault(character);

    private static FrozenDictionary<string, KeyGuidance> Build(string layout)
    {
        var map = new Dictionary<string, KeyGuidance>(StringComparer.Ordinal);
        var rows = KeyboardCatalog.Rows(layout).Select(x => x.Split('|')).ToArray();
        static string Opposite(string hand) => hand == "Left" ? "Right" : "Left";
        // Finds the base key's first row and column in the split rows, or -1 if it is absent. It
        // picks a reach message by row and overrides it for Backspace, Enter, Tab and sideways
        // home-row reaches. It then appends the anchor key to return to.
        KeyGuidance Use(string character, string baseKey, string? shiftHand)
        {
            var p = KeyboardCatalog.Position(baseKey, layout);
            var (row, column) = (-1, -1);
            for (var i = 0; i < rows.Length; i++) { var j = Array.IndexOf(rows[i], baseKey); if (j >= 0) { (row, column) = (i, j); break; } }
            // Maps the key's finger to its home-row index: a left-hand finger f lands on f+1
            // (capped at 4), a right-hand finger f on 10-f (with f capped at 3), so right index
            // (3) lands on 7 and right pinky (0) on 10.
            var mirrored = p.Hand == "Left" ? Math.Min(p.Finger + 1, 4) : 10 - Math.Min(p.Finger, 3);
            var anchorArea = p.Hand is "Left" or "Right";
            // If the hand is neither Left nor Right, or the home row is too short for the mirrored
            // index, there is no anchor and the message ends with a bare period.
            var anchor = anchorArea && mirrored < rows[2].Length ? rows[2][mirrored] : null;
            var home = row switch { 0 => "Reach up to the number row", 1 => "Reach up to the top row", 3 => "Reach down to the bottom row", _ => "Keep a light touch on the home row" };
            var also = home;
            if (character == "Backspace") also = "Reach up and right to Backspace";
            else if (baseKey == "Enter") also = "Reach right to Enter";
            else if (baseKey == "Tab") also = "Reach left to Tab";
            else if (row == 2 && column != mirrored) also = column < mirrored ? "Reach left along the home row" : "Reach right along the home row";
            else if (row == 2) also = "This finger is already on its home key";
            return new(
                character,
                baseKey is "⌫" ? "Backspace" : baseKey is "Enter" ? "\n" : baseKey is "Tab" ? "\t" : baseKey,
                p.Hand,
                p.Finger,
                FingerNames[p.Finger],
                anchor,
                also + (anchor is null ? "." : ", then return to " + anchor.ToUpperInvariant() + "."),
                shiftHand);
        }

        // A label repeated in the rows overwrites its earlier entry; multi-character labels such
        // as Enter get explicit entries below.
        foreach (var key in rows.SelectMany(x => x).Where(x => x.Length == 1)) map[key] = Use(key, key, null);
        // The keys are copied first because the loop adds entries. Only a–z get an uppercase form,
        // with Shift on the opposite hand, and an uppercase already present is kept.
        foreach (var key in map.Keys.ToArray())
        {
            if (key[0] >= 'a' && key[0] <= 'z')
            {
                var upper = key.ToUpperInvariant();
                if (upper != key && !map.ContainsKey(upper)) map[upper] = Use(upper, key, Opposite(KeyboardCatalog.Position(key, layout).Hand));
            }
        }
        // Each pair maps a typed symbol to its base key, and on AZERTY this covers the digits.
        // Pairs whose base key is absent from the map are skipped, and matches replace existing
        // entries.
        var symbols = layout == "AZERTY"
            ? new Dictionary<string, string> { ["1"] = "&", ["2"] = "é", ["3"] = "\"", ["4"] = "'", ["5"] = "(", ["6"] = "-", ["7"] = "è", ["8"] = "_", ["9"] = "ç", ["0"] = "à", ["."] = ";", ["/"] = ":", ["?"] = ",", ["%"] = "ù", ["+"] = "=", ["°"] = ")" }
            : new Dictionary<string, string> { ["!"] = "1", ["@"] = "2", ["#"] = "3", ["$"] = "4", ["%"] = "5", ["^"] = "6", ["&"] = "7", ["*"] = "8", ["("] = "9", [")"] = "0", ["_"] = "-", ["+"] = "=", ["{"] = "[", ["}"] = "]", [":"] = ";", ["\""] = "'", ["<"] = ",", [">"] = ".", ["?"] = "/", ["~"] = "`", ["|"] = "\\" };
        foreach (var pair in symbols.Where(pair => map.ContainsKey(pair.Value))) map[pair.Key] = Use(pair.Key, pair.Value, Opposite(KeyboardCatalog.Position(pair.Value, layout).Hand));
        if (layout == "AZERTY") map.Remove("^");
        // Space has no row position, so its entry is written directly with thumb index 4.
        map[" "] = new(" ", " ", "Both", 4, "thumb", null, "Press the space bar with the thumb that feels comfortable.", null);
        map["\n"] = Use("\n", "Enter", null);
        map["\t"] = Use("\t", "Tab", null);
        map["Backspace"] = Use("Backspace", "⌫", null);
        return map.ToFrozenDictionary(StringComparer.Ordinal);
    }

    private static FrozenDictionary<string, KeyGuidance> BuildNumericPad()
    {
        var map = new Dictionary<string, KeyGuidance>();
        const string chars = "0123456789.+-*/\n";
        foreach (var character in chars)
        {
            var column = character switch { '7' or '4' or '1' => 3, '8' or '5' or '2' or '/' => 2, '9' or '6' or '3' or '*' or '.' => 1, '0' => 4, _ => 0 };
            var anchor = column switch { 3 => "4", 2 => "5", 1 => "6", 4 => "0", _ => "Enter" };
            map[character.ToString()] = new(character.ToString(), character.ToString(), "Right", column, FingerNames[column], anchor, "Use the numeric keypad. Return to " + anchor + " after the keystroke.", null);
        }
        map[" "] = new(" ", " ", "Both", 4, "thumb", null, "Use either thumb on the space bar between number groups.", null);
        // The null-forgiving operator relies on Build always adding Backspace to the QWERTY map.
        map["Backspace"] = Find("Backspace", "QWERTY")!;
        return map.ToFrozenDictionary(StringComparer.Ordinal);
    }
}
