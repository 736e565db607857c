using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Mirrors the server's per-term 50 char limit (VocabularyLimits.MaxTermLength).
/// Used ONLY to split known-invalid terms out of a merge/sync push so one bad
/// term (e.g. a pathological 3500-char entry) can't 400 the whole push and
/// freeze sync. These helpers let PullAndMergeAsync push only the valid subset
/// and surface the rest read-only.
/// </summary>
public static class VocabularyTermValidation
{
    public const int MaxTermChars = 50;

    /// <summary>
    /// Length is measured after trimming, and null counts as zero, so a null or blank term passes.
    /// </summary>
    public static bool IsValidLength(string? term) =>
        (term?.Trim().Length ?? 0) <= MaxTermChars;

    /// <summary>
    /// A null entry counts as valid here, though Split drops nulls before calling this.
    /// </summary>
    public static bool IsValid(VocabEntry? entry) =>
        entry is null || (IsValidLength(entry.Term) && IsValidLength(entry.Replacement));

    public static (IReadOnlyList<VocabEntry> Valid, IReadOnlyList<VocabEntry> Invalid) Split(
        IEnumerable<VocabEntry> entries)
    {
        var valid = new List<VocabEntry>();
        var invalid = new List<VocabEntry>();
        // A null sequence yields two empty lists rather than throwing.
        foreach (var entry in entries ?? Array.Empty<VocabEntry>())
        {
            if (entry is null)
            {
                continue;
            }

            (IsValid(entry) ? valid : invalid).Add(entry);
        }

        return (valid, invalid);
    }

    /// <summary>
    /// Split raw hotword terms (the POST path takes plain terms, not entries).
    /// Trims; drops empties; partitions on the same length rule.
    /// </summary>
    public static (IReadOnlyList<string> Valid, IReadOnlyList<string> Invalid) Split(
        IEnumerable<string>? terms)
    {
        var valid = new List<string>();
        var invalid = new List<string>();
        foreach (var raw in terms ?? Array.Empty<string>())
        {
            var trimmed = raw?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            (IsValidLength(trimmed) ? valid : invalid).Add(trimmed);
        }

        return (valid, invalid);
    }
}
