namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Word error rate: word-level edit distance between a reference and a hypothesis,
/// divided by the reference length. The standard accuracy measure for comparing ASR
/// backends on the same audio.
/// </summary>
public static class WordErrorRate
{
    /// <summary>
    /// 0.0 = identical (ignoring case and punctuation), 1.0+ = as bad or worse than
    /// substituting every word. Returns 0.0 when both sides are empty.
    /// </summary>
    public static double Compute(string reference, string hypothesis)
    {
        var refWords = Normalize(reference);
        var hypWords = Normalize(hypothesis);
        // An empty reference with a non-empty hypothesis scores 1.0, since dividing by a zero
        // length is impossible.
        return refWords.Length == 0
            ? (hypWords.Length == 0 ? 0.0 : 1.0)
            : (double)Levenshtein(refWords, hypWords) / refWords.Length;
    }

    // Case- and punctuation-insensitive so "Hello, World!" scores equal to "hello world".
    private static string[] Normalize(string text) =>
        new string(text.ToLowerInvariant().Where(c => !char.IsPunctuation(c)).ToArray())
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Two-row dynamic programme. Example: "a b c" against "a x c" gives distance 1, so WER is 1/3.
    /// </summary>
    private static int Levenshtein(string[] a, string[] b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var substitutionCost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Options are insertion, deletion and substitution, the last free when the words
                // are equal.
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + substitutionCost);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap the last computed row is in previous, not current.
        return previous[b.Length];
    }
}
