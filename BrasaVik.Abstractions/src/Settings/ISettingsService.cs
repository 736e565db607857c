using System.Runtime.CompilerServices;

namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Settings persistence; SettingsChanged fires after a save.
/// </summary>
public interface ISettingsService
{
    Task<AppSettings> LoadAsync();

    /// <summary>
    /// Persists the given snapshot. Returns a <see cref="Task"/> so callers that hold a
    /// settings lock can keep it held across the disk write.
    /// </summary>
    Task SaveAsync(AppSettings settings, string savedBy = "System",
        SettingsChangeKind changeKind = SettingsChangeKind.All,
        [CallerMemberName] string caller = "");

    /// <summary>
    /// Synchronous counterpart of SaveAsync; caller defaults to the calling member's name.
    /// </summary>
    void SaveSync(AppSettings settings, string savedBy = "System",
        SettingsChangeKind changeKind = SettingsChangeKind.All,
        [CallerMemberName] string caller = "");
    AppSettings LoadSync();
    event EventHandler<SettingsChangedEventArgs>? SettingsChanged;
}
