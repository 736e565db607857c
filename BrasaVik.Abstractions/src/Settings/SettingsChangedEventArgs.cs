/*
 * Carries the saved settings with a flags-style ChangeKind; HasChanges is true when the queried
 * kind shares any bit with it.
 */
namespace BrasaVik.Abstractions.Settings;

public class SettingsChangedEventArgs : EventArgs
{
    public required AppSettings Settings { get; init; }
    public SettingsChangeKind ChangeKind { get; init; } = SettingsChangeKind.All;
    public string SavedBy { get; init; } = "System";

    public bool HasChanges(SettingsChangeKind kind) =>
        (ChangeKind & kind) != 0;
}
