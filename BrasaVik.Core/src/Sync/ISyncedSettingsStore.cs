using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Sync;

/// <summary>Loads and saves the synced settings; raises ExternalChangeApplied when the platform applies a remote snapshot.</summary>
public interface ISyncedSettingsStore
{
    /// <summary>
    /// Raised only for remote snapshots, so that listeners can re-apply the live settings.
    /// </summary>
    event EventHandler? ExternalChangeApplied;
    Task<SyncedSettingsData> LoadAsync(CancellationToken ct = default);
    /// <summary>As LoadAsync, but null when there is no file yet instead of the empty defaults, so the sync service never mistakes a missing store for "empty" and overwrites the platform snapshot.</summary>
    Task<SyncedSettingsData?> TryLoadForSyncAsync(CancellationToken ct = default);
    /// <summary>
    /// Local save; a successful save is what drives the local change signal.
    /// </summary>
    Task SaveAsync(SyncedSettingsData data, CancellationToken ct = default);

    /// <summary>
    /// Applies a remote snapshot received over the real-time channel: maps + validates it, persists
    /// it, and raises <see cref="ExternalChangeApplied"/> so live settings re-apply. Returns false
    /// (and changes nothing) if the payload fails validation. Does NOT enqueue a local change publish.
    /// </summary>
    Task<bool> TryApplyRemoteAsync(SyncedSettingsData remote, CancellationToken ct = default);
}
