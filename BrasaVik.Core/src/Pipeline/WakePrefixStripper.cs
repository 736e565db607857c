namespace BrasaVik.Core.Pipeline;

/// <summary>
/// Strips the wake keyword from the leading word(s) of a transcript while preserving the
/// command that follows. Pure / stateless, so it is unit-testable without the audio pipeline.
/// </summary>
/// <remarks>
/// Each leading word is matched against the corresponding wake token either exactly or
/// fuzzily (Levenshtein distance of at most 2), so ASR re-renders of the wake word are
/// also stripped.
/// </remarks>
internal static class WakePrefixStripper
{
    /// <summary>Result of a wake-prefix strip attempt.</summary>
    /// <param name="Text">Transcript with the wake prefix removed (or the original text when nothing matched).</param>
    /// <param name="Stripped">True when a leading wake prefix was found and removed.</param>
    /// <param name="RemovedPrefix">The removed prefix text for logging, or null.</param>
    public readonly record struct StripResult(string Text, bool Stripped, string? RemovedPrefix);

    /// <summary>
    /// Strips the leading words of the transcript when they match the wake keyword's tokens.
    /// Words are runs of letters; anything between them is skipped. When fewer words than
    /// wake tokens exist, or any word fails to match, the text rides through unchanged.
    /// </summary>
    /// <param name="text">Raw transcript.</param>
    /// <param name="wakeKeyword">Configured wake keyword, whitespace-separated. May be multi-word.</param>
    public static StripResult Strip(string text, string wakeKeyword)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(wakeKeyword))
        {
            return new StripResult(text, false, null);
        }

        // Only spaces separate wake tokens; tabs inside the keyword stay part of a token.
        var wakeTokens = wakeKeyword.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (wakeTokens.Length == 0)
        {
            return new StripResult(text, false, null);
        }

        // Collect as many leading words as there are wake tokens.
        var leadingWords = new List<(string Word, int Start, int End)>(wakeTokens.Length);
        int position = 0;
        while (position < text.Length && leadingWords.Count < wakeTokens.Length)
        {
            // Only letters count as word characters, so "wake-up" is two words and digits are
            // skipped.
            while (position < text.Length && !char.IsLetter(text[position]))
            {
                position++;
            }
            if (position >= text.Length) break;

            int wordStart = position;
            while (position < text.Length && char.IsLetter(text[position]))
            {
                position++;
            }
            leadingWords.Add((text[wordStart..position].ToLowerInvariant(), wordStart, position));
        }

        // A transcript shorter than the keyword is never stripped, even when it fuzzily matches.
        if (leadingWords.Count < wakeTokens.Length)
        {
            return new StripResult(text, false, null);
        }

        for (int i = 0; i < wakeTokens.Length; i++)
        {
            var word = leadingWords[i].Word;
            var token = wakeTokens[i];
            // A distance of up to 2 matches at any length, so short tokens accept almost any word
            // of similar length.
            if (word != token && LevenshteinDistance(word, token) > 2)
            {
                return new StripResult(text, false, null);
            }
        }

        int endOfKeyword = leadingWords[wakeTokens.Length - 1].End;
        var removedPrefix = text[..endOfKeyword].Trim();
        // The returned text starts after the last matched letter, with leading punctuation and
        // whitespace trimmed; '\r' is not in the trim list.
        var strippedText = text[endOfKeyword..].TrimStart(new char[] { ' ', ',', '.', '!', '?', ';', ':', '\t', '\n' });

        if (strippedText.Length == 0)
        {
            // A transcript made only of the wake word still counts as stripped, with empty text.
            return new StripResult(string.Empty, true, removedPrefix);
        }

        // Capitalize the first letter of the stripped command
        if (char.IsLower(strippedText[0]))
        {
            // The upper-casing uses the current culture, unlike the invariant lower-casing above.
            var c = char.ToUpper(strippedText[0]);
            strippedText = c + strippedText[1..];
        }

        return new StripResult(strippedText, true, removedPrefix);
    }

    /// <summary>Standard dynamic-programming Levenshtein distance. O(n*m) time, O(m) space.</summary>
    private static int LevenshteinDistance(string source, string target)
    {
        if (string.IsNullOrEmpty(source)) return target?.Length ?? 0;
        if (string.IsNullOrEmpty(target)) return source.Length;

        var prev = new int[target.Length + 1];
        var curr = new int[target.Length + 1];

        for (int j = 0; j <= target.Length; j++) prev[j] = j;

        for (int i = 1; i <= source.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= target.Length; j++)
            {
                int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }

        return prev[target.Length];
    }
}
