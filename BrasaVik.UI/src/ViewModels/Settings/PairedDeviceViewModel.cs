using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// One row of the paired-device list. The leading type-icon glyph is derived live from
/// <see cref="Platform"/> and exposed via the <see cref="PlatformIcon"/> computed property so
/// the XAML binds through it. <see cref="LastSyncDisplay"/> is similarly computed — or the
/// "Never synced" sentinel before the first successful sync.
/// </summary>
public partial class PairedDeviceViewModel : ObservableObject
{
    [ObservableProperty] private string _deviceName = string.Empty;
    [ObservableProperty] private string _platform = string.Empty;
    [ObservableProperty] private DateTime _pairedAtUtc;
    [ObservableProperty] private DateTime? _lastSyncAtUtc;

    public string PlatformIcon
    {
        get
        {
            // The platform is matched case-insensitively, so "iOS" and "ios" pick the same glyph.
            return Platform.ToLowerInvariant() switch
            {
                "ios" => "\uF179",
                "android" => "\uE859",
                // Everything else gets the desktop glyph.
                _ => "\uF108",
            };
        }
    }

    /// <summary>
    /// The time is shown in local time with the short general format. A null value means no sync
    /// has happened yet.
    /// </summary>
    public string LastSyncDisplay =>
        LastSyncAtUtc.HasValue ? $"Last sync: {LastSyncAtUtc.Value.ToLocalTime():g}" : "Never synced";

    /// <summary>Device identity; never shown to the operator.</summary>
    public string DeviceId { get; init; } = string.Empty;
}
