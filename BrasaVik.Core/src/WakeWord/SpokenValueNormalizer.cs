namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Turns spoken values for parameterised commands into text values: number words become digits
/// ("twenty five" → "25", "three point five" → "3.5") and "percent" becomes "%".
/// </summary>
public static class SpokenValueNormalizer
{
    private static readonly Dictionary<string, int> Units = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
        ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12,
        ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17,
        ["eighteen"] = 18, ["nineteen"] = 19,
    };

    private static readonly Dictionary<string, int> Tens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };

    private static readonly Dictionary<string, int> Scales = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hundred"] = 100, ["thousand"] = 1000,
    };

    /// <summary>Words the recogniser grammar needs so spoken values can be heard.</summary>
    public static IEnumerable<string> GetConversionWords() =>
        Units.Keys.Concat(Tens.Keys).Concat(Scales.Keys).Append("point").Append("percent");

    /// <summary>
    /// Words are split on spaces and rejoined with single spaces. Words that are not numbers pass
    /// through unchanged.
    /// </summary>
    public static string Normalize(string spoken)
    {
        var output = new List<string>();
        var words = spoken.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length;)
        {
            if (!TryReadNumber(words, ref i, out var number))
            {
                // "percent" joins the previous output only when that output parses as a number:
                // "fifty percent" → "50%", but "the percent" stays two words.
                if (words[i].Equals("percent", StringComparison.OrdinalIgnoreCase) && output.Count > 0
                    && double.TryParse(output[^1], System.Globalization.CultureInfo.InvariantCulture, out _))
                    output[^1] += "%";
                else output.Add(words[i]);
                i++;
                continue;
            }
            // "point" followed by digit words gives a decimal fraction.
            if (i + 1 < words.Length && words[i].Equals("point", StringComparison.OrdinalIgnoreCase)
                && Units.TryGetValue(words[i + 1], out var first) && first < 10)
            {
                var fraction = "";
                for (i++; i < words.Length && Units.TryGetValue(words[i], out var d) && d < 10; i++) fraction += d;
                output.Add($"{number}.{fraction}");
            }
            else output.Add(number.ToString());
        }
        return string.Join(' ', output);
    }

    /// <summary>
    /// Units and tens add up. "hundred" multiplies the running group, and "thousand" moves it into
    /// the total. For example, "two thousand three hundred and five" → 2000 + 300 + 5 = 2305.
    /// Returns false, with i unchanged, when the first word starts no number.
    /// </summary>
    private static bool TryReadNumber(string[] words, ref int i, out long number)
    {
        number = 0;
        long current = 0;
        var start = i;
        for (; i < words.Length; i++)
        {
            var w = words[i];
            // A digit token counts only as the first word and ends the number at once. "25
            // thousand" gives "25" followed by the word "thousand".
            if (long.TryParse(w, out var digits) && i == start) { current = digits; i++; break; }
            if (Units.TryGetValue(w, out var u)) current += u;
            else if (Tens.TryGetValue(w, out var t)) current += t;
            else if (Scales.TryGetValue(w, out var s) && i > start)
            {
                if (s == 100) current *= 100;
                else { number += current * s; current = 0; }
            }
            else if (w.Equals("and", StringComparison.OrdinalIgnoreCase) && i > start && i + 1 < words.Length
                     && (Units.ContainsKey(words[i + 1]) || Tens.ContainsKey(words[i + 1]))) continue;
            else break;
        }
        number += current;
        return i > start;
    }
}
