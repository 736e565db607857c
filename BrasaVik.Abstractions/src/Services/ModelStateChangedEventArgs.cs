namespace BrasaVik.Abstractions.Services;

/// <summary>
/// Event args for model state change notifications.
/// </summary>
public class ModelStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the model whose state changed.
    /// </summary>
    public ManagedModelKind Model { get; init; }

    /// <summary>
    /// Gets whether the model is now loaded.
    /// </summary>
    public bool IsLoaded { get; init; }

    /// <summary>
    /// Gets the load duration if the model just finished loading.
    /// </summary>
    public TimeSpan LoadDuration { get; init; }
}

/// <summary>
/// Event args for when a model fails to load.
/// </summary>
public class ModelLoadFailedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the error message.
    /// </summary>
    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>
    /// Gets the model that failed to load.
    /// </summary>
    public ManagedModelKind Model { get; init; }

    /// <summary>
    /// Gets the display name of the model that failed.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether this was likely caused by insufficient memory.
    /// </summary>
    public bool IsMemoryRelated { get; init; }

    /// <summary>
    /// Gets the model size in bytes.
    /// </summary>
    public long ModelSizeBytes { get; init; }
}
