namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Intent record persisted locally when the user requests a device-link conversion, then cleared once
/// the conversion is complete.
/// </summary>
public class PendingSyncConversionSettings
{
    /// <summary>
    /// The UserId of the cloud account the conversion applies to.
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>Whether the conversion goes to private or to standard sync.</summary>
    public SyncConversionDirection Direction { get; set; }

    /// <summary>
    /// When the conversion started (UTC).
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
}
