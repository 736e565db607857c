namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Metadata about settings changes.
/// </summary>
public class SettingsMetadata
{
    /// <summary>Number of times settings have been saved.</summary>
    public int SaveCount { get; set; }

    /// <summary>Last person who saved settings.</summary>
    public string LastSavedBy { get; set; } = "System";

    /// <summary>Last method that saved settings.</summary>
    public string LastSavedCaller { get; set; } = string.Empty;

    /// <summary>When settings were last saved (UTC).</summary>
    public DateTime LastSavedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>When we first initialized settings.</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>App version that last modified settings.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Schema version for future migrations.</summary>
    public int SchemaVersion { get; set; } = 1;
}
