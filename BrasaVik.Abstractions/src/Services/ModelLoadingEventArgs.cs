namespace BrasaVik.Abstractions.Services;

/// <summary>
/// Event args for when a model begins loading.
/// </summary>
public class ModelLoadingEventArgs : EventArgs
{
    /// <summary>
    /// Gets the model being loaded.
    /// </summary>
    public ManagedModelKind Model { get; init; }

    /// <summary>
    /// Gets the display name of the model being loaded.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;
}
