namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Settings for local model memory management.
/// </summary>
public class ModelMemorySettings
{
    /// <summary>The unload policy for on-device models.</summary>
    public ModelMemoryStrategy Strategy { get; set; } = ModelMemoryStrategy.AutoUnload;

    /// <summary>How long an on-device model may sit idle before it's unloaded, in minutes.</summary>
    public int IdleTimeoutMinutes { get; set; } = 10;
}
