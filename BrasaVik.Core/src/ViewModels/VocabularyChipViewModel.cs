using BrasaVik.Core.Asr;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// One vocabulary chip: an immutable, bindable term string for the workspace chip editor
/// (<see cref="WorkspaceVocabularyChipEditor"/>). Not an <see cref="CommunityToolkit.Mvvm.ComponentModel.ObservableObject"/> —
/// a chip's text never changes in place; editing is remove-and-re-add, which keeps the
/// editor's "the view-model's <c>CustomVocabulary</c> text is the single source of truth"
/// invariant trivially true at the chip level.
/// </summary>
public sealed class VocabularyChipViewModel
{
    /// <param name="text">The term itself; <c>null</c> becomes an empty string.</param>
    public VocabularyChipViewModel(string text)
    {
        // A null term becomes an empty chip, which is then length-checked like any other text.
        Text = text ?? string.Empty;
        IsTooLong = !VocabularyTermValidation.IsValidLength(Text);
    }

    /// <summary>The term text this chip displays and that joins into <c>CustomVocabulary</c>.</summary>
    public string Text { get; }

    /// <summary>
    /// True when this term fails the <see cref="VocabularyTermValidation"/> length check
    /// — the view paints such a chip with the error brush.
    /// Computed eagerly at construction; a chip's text is immutable, so this never goes
    /// stale.
    /// </summary>
    public bool IsTooLong { get; }
}
