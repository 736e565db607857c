namespace BrasaVik.Abstractions.Services;

public enum ManagedModelKind
{
    Whisper,
    Llm
}

/// <summary>
/// Loads and unloads the Whisper and LLM models; RecordActivity feeds idle-based unloading.
/// </summary>
public interface IModelLifecycleManager : IDisposable
{
    Task EnsureLoadedAsync(ManagedModelKind model, CancellationToken ct = default);
    void RecordActivity();
    Task UnloadAsync(ManagedModelKind model);
    bool IsLoaded(ManagedModelKind model);
    Task ReloadSettingsAsync(CancellationToken ct = default);
    event EventHandler<ModelLoadingEventArgs>? ModelLoading;
    event EventHandler<ModelStateChangedEventArgs>? ModelStateChanged;

    /// <summary>
    /// Lifecycle's deferred-load path started but the underlying engine load failed.
    /// Surfaced so the UI can inform the user.
    /// </summary>
    event EventHandler<ModelLoadFailedEventArgs>? ModelLoadFailed;
}
