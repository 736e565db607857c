namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// A single key chord — modifiers plus a key name the app recognizes — parsed from spoken text, optionally repeated. Produced
/// by <see cref="TryParse"/> or <see cref="TryParseSequence"/> (key words that are typed one by one rather than as one chord).
/// </summary>
public sealed class VoiceKeyCombination
{
    /// <summary>The modifiers held while the key is pressed (combine with <c>|</c>).</summary>
    public VoiceModifiers Modifiers { get; init; }

    /// <summary>The key name, lowercase (a letter a–z, a digit 0–9, or a named key such as <c>enter</c>, <c>pageup</c>, <c>f5</c>).</summary>
    public string Key { get; init; } = "";

    /// <summary>How many times to press the key; 1 is a single press. Capped at 10 by the parser.</summary>
    public int RepeatCount { get; init; } = 1;

    /// <summary>Milliseconds between repeats; 300 by default, 100 for the "double"/"triple" forms.</summary>
    public int RepeatDelayMs { get; init; } = 300;

    /// <summary>Whether any modifier is held.</summary>
    public bool HasModifiers => Modifiers != VoiceModifiers.None;

    /// <summary>The combination as Ctrl/Shift/Alt/Cmd-joined text and optional xN repeat count for typed previews and logs.</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(VoiceModifiers.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(VoiceModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(VoiceModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(VoiceModifiers.Command)) parts.Add("Cmd");
        parts.Add(Key);

        var combo = string.Join("+", parts);
        return RepeatCount > 1 ? $"{combo} x{RepeatCount}" : combo;
    }

    /// <summary>
    /// Parses spoken key-command text into a combination: an optional repeat phrase ("double"/"triple" first, or a count
    /// followed by "times" last), any number of modifiers, then a key name. Returns null when the text is not a valid key command.
    /// </summary>
    public static VoiceKeyCombination? TryParse(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0) return null;
        var repeatCount = 1;
        var repeatDelayMs = 300;
        // The pattern binds as (Count >= 2 && words[0] is "double") or words[0] is "triple", so
        // "triple" alone passes; it is removed, and the empty remainder then returns null.
        if (words.Count >= 2 && words[0] is "double" or "triple")
        {
            repeatCount = words[0] == "double" ? 2 : 3;
            repeatDelayMs = 100;
            words.RemoveAt(0);
        }
        else if (words.Count >= 3 && words[^1] == "times")
        {
            // Count words must be lowercase in the text itself only for "times"; ParseCount
            // lowercases its own word. A count it does not know leaves the words in place, so "a
            // foo times" fails as a key name.
            var count = ParseCount(words[^2]);
            if (count > 0)
            {
                repeatCount = count;
                words.RemoveRange(words.Count - 2, 2);
            }
        }
        var mods = VoiceModifiers.None;
        var i = 0;
        // Modifiers must come before the key. The loop stops at the first word that is not a
        // modifier, and everything after it must form one key name.
        for (; i < words.Count; i++)
        {
            var m = ParseModifier(words[i]);
            if (m == VoiceModifiers.None) break;
            mods |= m;
        }
        // Text made only of modifiers, such as "control shift", names no key and is rejected.
        if (i >= words.Count) return null;
        // The remaining words are joined back with spaces, so multi-word keys like "page up",
        // "back space" and "f five" can match.
        var key = NormalizeKeyName(string.Join(' ', words.Skip(i)));
        if (key is null) return null;
        return new VoiceKeyCombination
        {
            Modifiers = mods,
            Key = key,
            RepeatCount = Math.Clamp(repeatCount, 1, 10),
            RepeatDelayMs = repeatDelayMs,
        };
    }

    /// <summary>
    /// Parses a multi-word spoken command where each word names a separate key to type in order — "enter tab five" becomes
    /// enter, tab, 5. Null when the text has fewer than two words or any word is not a key name.
    /// </summary>
    public static IReadOnlyList<VoiceKeyCombination>? TryParseSequence(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word is left to TryParse, so sequences need at least two key words.
        if (words.Length < 2) return null;
        var combos = new List<VoiceKeyCombination>(words.Length);
        foreach (var word in words)
        {
            var key = NormalizeKeyName(word);
            // Words are normalized one at a time, so "page up" here is two words and fails, since
            // "page" alone is not a key.
            if (key is null) return null;
            combos.Add(new VoiceKeyCombination { Key = key });
        }
        return combos;
    }

    /// <summary>Spoken repeat counts from two to ten ("two" or "2"), or zero when the text is neither.</summary>
    private static int ParseCount(string word) => word.ToLowerInvariant() switch
    {
        "two" or "2" => 2,
        "three" or "3" => 3,
        "four" or "4" => 4,
        "five" or "5" => 5,
        "six" or "6" => 6,
        "seven" or "7" => 7,
        "eight" or "8" => 8,
        "nine" or "9" => 9,
        "ten" or "10" => 10,
        _ => 0
    };

    /// <summary>A spoken modifier word, or <see cref="VoiceModifiers.None"/> when the word is not one.</summary>
    private static VoiceModifiers ParseModifier(string word) => word.ToLowerInvariant() switch
    {
        "control" or "ctrl" => VoiceModifiers.Control,
        "shift" => VoiceModifiers.Shift,
        "alt" or "option" => VoiceModifiers.Alt,
        "command" or "meta" or "super" or "cmd" => VoiceModifiers.Command,
        _ => VoiceModifiers.None
    };

    /// <summary>
    /// The canonical spoken modifier words.
    /// </summary>
    public static IReadOnlyList<string> ModifierWords { get; } = ["control", "shift", "alt", "option", "command"];

    /// <summary>
    /// Spoken words used in key commands — letters, number words, named keys, repeat words and a few symbol words — for a
    /// grammar feed or preview; not every form <see cref="NormalizeKeyName"/> understands.
    /// </summary>
    public static IReadOnlyList<string> KeyWords { get; } =
    [
        "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve",
        "enter", "tab", "escape", "space", "back", "delete", "up", "down", "left", "right", "home", "end", "page",
        "key", "double", "triple", "times",
        "plus", "minus", "equals",
    ];

    /// <summary>The canonical key name for a spoken letter, digit, number word, named key, function key (F1 through F12) or symbol word; null when the text names none.</summary>
    private static string? NormalizeKeyName(string text)
    {
        var lower = text.ToLowerInvariant().Trim();
        // A single ASCII letter or digit is its own key name; other characters fall through to the
        // table.
        if (lower.Length == 1 && char.IsAsciiLetter(lower[0])) return lower;
        if (lower.Length == 1 && char.IsAsciiDigit(lower[0])) return lower;
        return lower switch
        {
            "zero" => "0",
            "one" => "1",
            "two" => "2",
            "three" => "3",
            "four" => "4",
            "five" => "5",
            "six" => "6",
            "seven" => "7",
            "eight" => "8",
            "nine" => "9",
            "enter" or "return" => "enter",
            "tab" => "tab",
            "esc" or "escape" => "escape",
            "space" => "space",
            "backspace" or "back space" => "backspace",
            "delete" => "delete",
            "up" => "up",
            "down" => "down",
            "left" => "left",
            "right" => "right",
            "home" or "home key" => "home",
            "end key" => "end",
            "end" => "end",
            "page up" => "pageup",
            "page down" => "pagedown",
            "f one" or "f1" => "f1",
            "f two" or "f2" => "f2",
            "f3" or "f three" => "f3",
            "f four" or "f4" => "f4",
            "f five" or "f5" => "f5",
            "f six" or "f6" => "f6",
            "f7" or "f seven" => "f7",
            "f8" or "f eight" => "f8",
            "f nine" or "f9" => "f9",
            "f10" or "f ten" => "f10",
            "f11" or "f eleven" => "f11",
            "f12" or "f twelve" => "f12",
            "plus" => "+",
            "minus" => "-",
            "equals" => "=",
            _ => null
        };
    }
}
