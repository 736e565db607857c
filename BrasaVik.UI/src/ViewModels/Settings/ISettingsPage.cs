namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>A settings page with page-level Save/Cancel, guarded when navigating away with changes.</summary>
public interface ISettingsPage
{
    bool IsDirty { get; }
    void TakeSnapshot();
    void RevertToSnapshot();
    Func<Task>? PersistAsync { get; set; }
    Func<Task<bool>>? ConfirmDiscardAction { get; set; }
}
