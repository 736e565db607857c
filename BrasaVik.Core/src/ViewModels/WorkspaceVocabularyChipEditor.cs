using System.Collections.ObjectModel;
using BrasaVik.Core.Asr;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// Chip-style editor model for the workspace Transcription tab's custom-vocabulary cluster.
/// Owns the user-visible, ordered set of vocabulary terms as individual bindable
/// <see cref="VocabularyChipViewModel"/>s AND produces the comma-joined string the
/// settings model consumes.
/// <para>
/// The string stays the single source of truth for the saved setting; chips are a projection:
/// after every chip mutation the host reads <see cref="ToText"/> and writes it back to its
/// <c>CustomVocabulary</c> setting. <see cref="SyncFromText"/> rebuilds the chips from a string
/// that did not come from this editor.
/// </para>
/// View-model layer only. Threading: UI thread only.
/// </summary>
public sealed class WorkspaceVocabularyChipEditor
{
    /// <summary>Split characters accepted by the field: comma, semicolon, newline.</summary>
    private static readonly char[] Delimiters = ['\r', '\n', ',', ';'];

    /// <summary>Terms in saved-string order. Mutations should go through the editor's own methods
    /// (Add/Remove/ReplaceAll/AddAll/SyncFromText) so the host's <see cref="ToText"/> read-back stays
    /// in step with the saved setting.</summary>
    public ObservableCollection<VocabularyChipViewModel> Chips { get; } = [];

    /// <summary>True when at least one chip's term is over-long — the host drives the
    /// cluster's ⚠ value-error icon + message from this.</summary>
    public bool HasOverLongTerms => Chips.Any(chip => chip.IsTooLong);

    /// <summary>Ordered terms that are over-long — the exact names repeated
    /// in the cluster's ⚠ message, so it never just says "a term is too long".</summary>
    public IReadOnlyList<string> OverLongTerms =>
        Chips.Where(chip => chip.IsTooLong).Select(chip => chip.Text).ToList();

    /// <summary>
    /// Parses a raw string into its term list:
    /// split on comma/semicolon/newline, trim, drop empties — NO case-folding, so a hand-typed
    /// string like <c>Foo,foo</c> still round-trips as two distinct chips.
    /// </summary>
    public static IReadOnlyList<string> ParseTerms(string? text)
    {
        // A null or blank input yields an empty list, so SyncFromText then clears every chip.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // TrimEntries and RemoveEmptyEntries already drop blank pieces; for example, "a, ;b\r\n"
        // gives "a" and "b".
        return text.Split(Delimiters, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .ToList();
    }

    /// <summary>
    /// Rebuilds <see cref="Chips"/> from a raw string — the comma-joined text shape — preserving
    /// order and duplicates exactly.
    /// </summary>
    public void SyncFromText(string? text)
    {
        // The rebuild does no dedupe and no length filtering, so over-long terms from outside text
        // appear as error chips instead of being dropped.
        Chips.Clear();
        foreach (var term in ParseTerms(text))
        {
            Chips.Add(new VocabularyChipViewModel(term));
        }
    }

    /// <summary>
    /// Adds every comma/semicolon/newline-separated term in <paramref name="input"/>
    /// that isn't already present — compared ORDINAL case-insensitively, so <c>Foo</c> and
    /// <c>foo</c> are treated as the SAME term and not double-added here. Returns
    /// whether anything was actually added.
    /// </summary>
    public bool Add(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var added = false;
        // Contains also checks chips added earlier in this loop, so "Foo, foo" typed at once adds
        // only "Foo".
        foreach (var term in ParseTerms(input))
        {
            // Add applies no length split; an over-long typed term still becomes a chip, flagged
            // through IsTooLong.
            if (!Contains(term))
            {
                Chips.Add(new VocabularyChipViewModel(term));
                added = true;
            }
        }

        return added;
    }

    /// <summary>
    /// Removes the single chip matching <paramref name="term"/>, ordinal-ignore-case. Returns
    /// whether such a chip existed and was removed.
    /// </summary>
    public bool Remove(string term)
    {
        // Only the first case-insensitive match is removed; duplicates that SyncFromText kept stay
        // behind.
        var existing = Chips.FirstOrDefault(
            chip => string.Equals(chip.Text, term, StringComparison.OrdinalIgnoreCase));
        return existing is not null && Chips.Remove(existing);
    }

    /// <summary>
    /// Replaces the ENTIRE chip set with the acceptable <paramref name="terms"/> in order — the
    /// "Clear all" / "Reset to default" host command target. Returns the subset that was
    /// skipped for being over-long, in input order.
    /// </summary>
    public IReadOnlyList<string> ReplaceAll(IEnumerable<string> terms)
    {
        // Validation runs before the clear, so the over-long list comes from the input alone; the
        // chip set is cleared even when every term is refused.
        var (acceptable, overLong) = VocabularyTermValidation.Split(terms);
        // Acceptable terms are not deduplicated here, so repeated inputs become repeated chips.
        Chips.Clear();
        foreach (var term in acceptable)
        {
            Chips.Add(new VocabularyChipViewModel(term));
        }

        return overLong;
    }

    /// <summary>
    /// Appends every term in <paramref name="terms"/> that isn't already present, ordinal-ignore-case —
    /// the "Add default terms" host command target. Does not touch existing chips' order. Returns
    /// the subset that was skipped for being over-long, in input order.
    /// </summary>
    public IReadOnlyList<string> AddAll(IEnumerable<string> terms)
    {
        var (acceptable, overLong) = VocabularyTermValidation.Split(terms);
        foreach (var term in acceptable)
        {
            if (!Contains(term))
            {
                Chips.Add(new VocabularyChipViewModel(term));
            }
        }

        return overLong;
    }

    /// <summary>
    /// The comma-joined, in-chip-order text the rest of the pipeline consumes. Joins with
    /// <c>", "</c> so a chip-generated value reads naturally; <see cref="ParseTerms"/> splits on any of
    /// comma/semicolon/newline and trims per term, so this joiner choice is purely cosmetic.
    /// </summary>
    public string ToText()
    {
        // An empty chip set joins to an empty string, which ParseTerms maps back to no chips, so
        // the round trip holds.
        return string.Join(", ", Chips.Select(chip => chip.Text));
    }

    /// <summary>True iff some existing chip matches <paramref name="term"/>, ordinal-ignore-case.</summary>
    private bool Contains(string term)
    {
        return Chips.Any(chip => string.Equals(chip.Text, term, StringComparison.OrdinalIgnoreCase));
    }
}
