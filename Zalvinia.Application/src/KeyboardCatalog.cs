/*
 * Maps a key to a hand and finger from its column in pipe-separated rows for AZERTY, DVORAK or
 * default QWERTY; FingerKeys reuses that mapping, and KeyGuidance phrases such a result as an
 * instruction.
 */
namespace Zalvinia.Application;

public static class KeyboardCatalog
{
    public static (string Hand, int Finger) Position(string key, string layout)
    {
        if (key == " ") return ("Both", 4);
        // Control characters are renamed to row labels, so "\n" matches QWERTY Enter at column 12,
        // giving Right, finger 0.
        key = key switch { "\n" => "Enter", "\t" => "Tab", "Backspace" => "⌫", _ => key };
        foreach (var row in Rows(layout))
        {
            var keys = row.Split('|');
            // Matching ignores case and the first match wins, so both Shift keys resolve to column
            // 0, Left.
            var index = Array.FindIndex(keys, value => value.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                var hand = index <= 5 ? "Left" : "Right";
                // Columns 0 to 5 are Left; the finger number rises from 0 at both edges to 3 for
                // columns 4 to 7, so QWERTY f at column 4 gives Left 3 and k at column 8 gives
                // Right 2.
                return (hand, index switch { 2 or 9 => 1, 3 or 8 => 2, >= 4 and <= 7 => 3, _ => 0 });
            }
        }
        return ("Other", 4);
    }

    public static string[] HomeKeys(string layout) => layout == "DVORAK" ? ["u", "h"] : ["f", "j"];
    /// <summary>
    /// Skips the top row and keeps only single letters, so AZERTY ù counts but punctuation does
    /// not.
    /// </summary>
    public static string FingerKeys(string layout, int finger) => string.Concat(Rows(layout).Skip(1).SelectMany(x => x.Split('|')).Where(key => key.Length == 1 && char.IsLetter(key[0]) && Position(key, layout).Finger == finger));
    public static string[] Rows(string layout) => layout switch
    {
        "AZERTY" => [
            "²|&|é|\"|'|(|-|è|_|ç|à|)|=|⌫",
            "Tab|a|z|e|r|t|y|u|i|o|p|^|$",
            "Caps|q|s|d|f|g|h|j|k|l|m|ù|Enter",
            "Shift|w|x|c|v|b|n|,|;|:|!|Shift"
        ],
        "DVORAK" => [
            "`|1|2|3|4|5|6|7|8|9|0|[|]|⌫",
            "Tab|'|,|.|p|y|f|g|c|r|l|/|=|\\",
            "Caps|a|o|e|u|i|d|h|t|n|s|-|Enter",
            "Shift|;|q|j|k|x|b|m|w|v|z|Shift"
        ],
        _ => [
            "`|1|2|3|4|5|6|7|8|9|0|-|=|⌫",
            "Tab|q|w|e|r|t|y|u|i|o|p|[|]|\\",
            "Caps|a|s|d|f|g|h|j|k|l|;|'|Enter",
            "Shift|z|x|c|v|b|n|m|,|.|/|Shift"
        ]
    };
}

public sealed record KeyGuidance(string Character, string BaseKey, string Hand, int Finger, string FingerName, string HomeKey, string Movement, string? ShiftHand = null)
{
    public string KeyLabel => Character switch { " " => "Space", "\n" => "Enter", "\t" => "Tab", "Backspace" => "Backspace", var value => value };
    public string Instruction => Hand == "Both"
        ? "Use either thumb to press Space. Keep your fingers near the home row."
        : $"Use your {Hand.ToLowerInvariant()} {FingerName} to press {KeyLabel}."
          + (ShiftHand is null ? "" : $" Hold {ShiftHand.ToLowerInvariant()} Shift with your {ShiftHand.ToLowerInvariant()} pinky.");
}
