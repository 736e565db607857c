using System.Buffers;
using System.Text;

namespace BrasaVik.Core.Workspaces;

internal static class WorkspaceOutputFormatter
{
    /// <summary>
    /// Applies transparent capitalization correction: decomposes text using enumerated Runes
    /// to locate the first alphabetic character, and lowercases it unless it is a standalone first-person pronoun 'I'.
    /// </summary>
    public static string LowercaseInitialAlphabeticCharacter(string text)
    {
        // i tracks the UTF-16 offset of the current rune, since surrogate pairs take two chars and
        // the offset is used for Substring.
        int i = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (!Rune.IsLetter(rune))
            {
                i += rune.Utf16SequenceLength;
                continue;
            }

            // Index just past the first letter, used both to test what follows an initial 'I' and
            // to splice in the rest of the text.
            var alphabeticIndex = i + rune.Utf16SequenceLength;

            if (rune.Value == 'I' && IsStandaloneInitialPronoun(text, alphabeticIndex))
            {
                return text;
            }

            // Lowercase using the invariant culture casing rules
            var lowercased = rune.ToString().ToLowerInvariant();
            // Only the first letter changes; any leading punctuation or whitespace before it is
            // kept as-is.
            return text.Substring(0, i) + lowercased + text.Substring(alphabeticIndex);
        }

        // Text with no letters, including an empty string, is returned unchanged.
        return text;
    }

    /// <summary>
    /// Checks whether an initial 'I' stands alone, such as the pronoun 'I'
    /// or the start of a contraction like "I'm", but not "Identity".
    /// </summary>
    private static bool IsStandaloneInitialPronoun(string text, int nextIndex)
    {
        // An 'I' at the very end of the text counts as standalone.
        if (nextIndex >= text.Length) return true;

        if (Rune.DecodeFromUtf16(text.AsSpan(nextIndex), out var nextRune, out _) == OperationStatus.Done)
        {
            return !Rune.IsLetter(nextRune);
        }

        // An undecodable next sequence is treated as a non-letter, keeping the 'I' capitalized.
        return true;
    }
}
