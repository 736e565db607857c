namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// When a local (on-device) model is unloaded from memory between uses.
/// </summary>
public enum ModelMemoryStrategy
{
    /// <summary>Keep the model loaded for the lifetime of the app (fastest repeat dictations, highest steady memory use).</summary>
    AlwaysKeepLoaded,

    /// <summary>Unload the model after a period with no dictation (balances speed and memory).</summary>
    AutoUnload,

    /// <summary>Unload the model as soon as each dictation finishes (lowest steady memory use, pays a load cost every dictation).</summary>
    UnloadImmediately
}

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
