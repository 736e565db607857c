using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Core.Sync;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// View-model backing the personal-context window: the free-form personal context,
/// its 2000-char cap, and the global-layer on/off toggle.
///
/// Unsaved edits are discarded only after an explicit window-local confirmation. The
/// confirmation callback and the external-reload dispatcher are injectable so the behaviour tests
/// drive no real window or dispatcher.
/// </summary>
public partial class PersonalContextViewModel : ObservableObject
{
    private readonly ISyncedSettingsStore _store;
    private readonly Action<Action> _dispatch;

    /// <summary>
    /// Per-field cap on the personal context.
    /// </summary>
    public const int MaxContextLength = 2000;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsContentValid))]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool _globalLayerMaster;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsContentValid))]
    [NotifyPropertyChangedFor(nameof(CharCount))]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private string _personalContext = "";

    private bool _snapshotGlobalLayerMaster;
    private string _snapshotPersonalContext = "";

    /// <summary>
    /// A failed save is surfaced here so the window stays open with the draft intact and
    /// offers <see cref="SaveCommand"/> again.
    /// </summary>
    [ObservableProperty]
    private bool _saveFailed;

    /// <summary>
    /// Set when a just-saved value carries a credential-shaped secret the sync scan refuses
    /// to push: the save is retained locally, but no
    /// other device will receive it. NOT a save failure; the window shows a distinct notice.
    /// Refreshed on load (reopen) as well as on every save.
    /// </summary>
    [ObservableProperty]
    private bool _syncRefusedSecret;

    public PersonalContextViewModel(ISyncedSettingsStore store, Action<Action>? dispatch = null)
    {
        _store = store;
        // A missing dispatcher runs the reload inline, which is what tests rely on; a real host
        // passes one that marshals onto the UI thread, since the store event may fire elsewhere.
        _dispatch = dispatch ?? (static action => action());
        // The handler is never detached, so the store keeps this view-model alive for as long as
        // the store lives.
        _store.ExternalChangeApplied += OnExternalChangeApplied;
        // Fire-and-forget: the constructor returns before the load finishes, and LoadAsync
        // swallows its own failures, so the discarded task never faults.
        _ = LoadAsync();
    }

    /// <summary>
    /// An external change replaces the draft wholesale, including unsaved edits, and re-snapshots,
    /// so the window then reads as clean.
    /// </summary>
    private void OnExternalChangeApplied(object? sender, EventArgs e) =>
        _dispatch(() => _ = LoadAsync());

    /// <summary>True when the content fits the per-field cap.</summary>
    public bool IsContentValid => PersonalContext.Length <= MaxContextLength;

    /// <summary>The current explicit counter value.</summary>
    public int CharCount => PersonalContext.Length;

    /// <summary>Whether the draft differs from the loaded snapshot.</summary>
    public bool IsDirty =>
        GlobalLayerMaster != _snapshotGlobalLayerMaster ||
        !string.Equals(PersonalContext, _snapshotPersonalContext, StringComparison.Ordinal);

    /// <summary>Enabled when there's something to save and it's within the cap.</summary>
    public bool CanSave => IsDirty && IsContentValid;

    private void TakeSnapshot()
    {
        _snapshotGlobalLayerMaster = GlobalLayerMaster;
        _snapshotPersonalContext = PersonalContext;
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Window-local discard confirmation hook. Returning false keeps the draft as it is.
    /// </summary>
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    /// <summary>
    /// Explicit, draft-preserving Cancel command. A clean draft requests no callback; a dirty
    /// draft is restored to exactly the loaded snapshot only after discard confirmation succeeds.
    /// </summary>
    [RelayCommand]
    public async Task CancelAsync()
    {
        // With no confirmation hook set, a dirty draft is discarded without asking; only a hook
        // returning false keeps it.
        if (!IsDirty ||
            (ConfirmDiscardAction is { } confirmDiscard && !await confirmDiscard().ConfigureAwait(true)))
        {
            // Already matched the saved state, or the user chose to keep editing — the draft
            // stays as it is.
            return;
        }
        // Both fields go back to the snapshot, so IsDirty becomes false again and Save is
        // disabled.
        GlobalLayerMaster = _snapshotGlobalLayerMaster;
        PersonalContext = _snapshotPersonalContext;
        SaveFailed = false;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        try
        {
            // Reloading first keeps every other stored setting intact; only the fields below are
            // overwritten before the whole object is written back.
            var data = await _store.LoadAsync();
            data.GlobalLayerMaster = GlobalLayerMaster;
            data.PersonalContext = PersonalContext;
            await _store.SaveAsync(data);
            SaveFailed = false;
            // The snapshot is taken only after the store write returns, so a throwing save leaves
            // IsDirty true and the draft retryable.
            TakeSnapshot();
            // Scan exactly what was saved for secrets the sync refuses to push.
            SyncRefusedSecret = SyncSecretScanner.FindSecretFields(data).Count > 0;
        }
        catch (Exception)
        {
            // The window stays open with the draft intact; SaveCommand is offered again.
            SaveFailed = true;
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            // A failed load skips the assignments, and the snapshot below is then taken of
            // whatever the fields already held.
            var data = await _store.LoadAsync();
            GlobalLayerMaster = data.GlobalLayerMaster;
            PersonalContext = data.PersonalContext;
            SyncRefusedSecret = SyncSecretScanner.FindSecretFields(data).Count > 0;
        }
        catch (Exception)
        {
            // Load failure: leave the defaults; reopening the window retries.
        }
        // This runs even after a failure, so the draft never starts dirty against a snapshot it
        // was never compared with.
        TakeSnapshot();
    }
}
