namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Which direction a pending device-link conversion goes.
/// </summary>
public enum SyncConversionDirection
{
    /// <summary>Joining an existing cloud account.</summary>
    Join,

    /// <summary>Splitting this device's data into a new cloud account.</summary>
    Split,
}

/// <summary>
/// Intent record persisted locally when the user requests a device-link conversion, then cleared once
/// the conversion is complete.
/// </summary>
public class PendingSyncConversionSettings
{
    /// <summary>
    /// Empty for a Split, otherwise the UserId of the cloud account the device is joining.
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>Whether this is a Join or Split.</summary>
    public SyncConversionDirection Direction { get; set; }

    /// <summary>
    /// When the conversion started (UTC).
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
}
