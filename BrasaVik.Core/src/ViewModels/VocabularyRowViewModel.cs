using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Core.Asr;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// One row of the dedicated vocabulary editor: a <see cref="VocabEntry"/> with an editable term and
/// replacement. <see cref="ToEntry"/> is the row's current value to persist. The
/// <c>changed</c> callback runs on every draft edit so the window can act on intentional edits.
/// The row also carries display state (position, effectiveness, move availability) set
/// by the window.
/// </summary>
public sealed partial class VocabularyRowViewModel : ObservableObject
{
    private readonly Action _changed;
    private VocabEntry _committed;

    private int _position;
    private bool _isEffective;
    private bool _isFirstIneffective;
    private bool _canMoveUp;
    private bool _canMoveDown;

    public int Position => _position;

    public bool IsEffective => _isEffective;

    public bool IsFirstIneffective => _isFirstIneffective;

    public bool CanMoveUp => _canMoveUp;

    public bool CanMoveDown => _canMoveDown;

    [ObservableProperty]
    private string _term;

    [ObservableProperty]
    private string _replacement;

    /// <summary>
    /// True when this row's <b>current draft</b> (trimmed term+replacement, matching the save
    /// path) fails <see cref="VocabularyTermValidation.IsValid"/> — such a row cannot be
    /// committed.
    /// Recomputed on every draft edit (term OR replacement).
    /// </summary>
    public bool IsTooLong => !VocabularyTermValidation.IsValid(DraftEntry());

    public VocabularyRowViewModel(VocabEntry entry, Action changed)
    {
        // Term and replacement are trimmed on load, so the committed value matches what DraftEntry
        // would produce from the same input.
        _term = entry.Term?.Trim() ?? string.Empty;
        _replacement = entry.Replacement?.Trim() ?? string.Empty;
        // A separate copy, so later edits to the draft fields never change the restore target.
        _committed = new VocabEntry { Term = _term, Replacement = _replacement };
        _changed = changed;
    }

    /// <summary>
    /// The last value that satisfied the save cap — the restore target for a refused draft.
    /// A defensive copy.
    /// </summary>
    public VocabEntry CommittedEntry => new() { Term = _committed.Term, Replacement = _committed.Replacement };

    /// <summary>
    /// The entry to persist: the live draft normally, but the last committed value while
    /// the draft is over-long, so a persisted entry never carries a value the cap refused.
    /// </summary>
    public VocabEntry ToEntry() => IsTooLong ? CommittedEntry : DraftEntry();

    /// <summary>
    /// These setters raise change notifications only for values that actually differ, and they
    /// never call the changed callback, because layout updates are not edits.
    /// </summary>
    internal void SetDisplayState(
        int position,
        bool isEffective,
        bool isFirstIneffective,
        bool canMoveUp,
        bool canMoveDown)
    {
        SetProperty(ref _position, position, nameof(Position));
        SetProperty(ref _isEffective, isEffective, nameof(IsEffective));
        SetProperty(ref _isFirstIneffective, isFirstIneffective, nameof(IsFirstIneffective));
        SetProperty(ref _canMoveUp, canMoveUp, nameof(CanMoveUp));
        SetProperty(ref _canMoveDown, canMoveDown, nameof(CanMoveDown));
    }

    /// <summary>
    /// Trimming here makes the length check and the persisted value ignore surrounding whitespace;
    /// for example, "  foo " counts as three characters.
    /// </summary>
    private VocabEntry DraftEntry() => new() { Term = Term.Trim(), Replacement = Replacement.Trim() };

    /// <summary>
    /// The snapshot-commit boundary: stores the live draft as the committed
    /// snapshot, to be called only after a save actually succeeded.
    /// </summary>
    /// <returns>False — and nothing is committed — when the draft exceeds the sync cap.</returns>
    public bool CommitDraft()
    {
        // An over-long draft leaves the previous committed value in place, and ToEntry keeps
        // returning it.
        if (IsTooLong)
        {
            return false;
        }

        _committed = DraftEntry();
        return true;
    }

    /// <summary>
    /// IsTooLong is a computed property, so it has to be announced by hand on every edit before the
    /// owner is told.
    /// </summary>
    private void OnDraftEdited()
    {
        OnPropertyChanged(nameof(IsTooLong));
        _changed();
    }

    partial void OnTermChanged(string value) => OnDraftEdited();

    partial void OnReplacementChanged(string value) => OnDraftEdited();
}
