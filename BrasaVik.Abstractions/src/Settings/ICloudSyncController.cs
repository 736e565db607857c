namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Cloud sync control; Status holds the latest snapshot, and StatusChanged publishes each new one.
/// </summary>
public interface ICloudSyncController
{
    SyncStatusSnapshot Status { get; }
    event EventHandler<SyncStatusSnapshot>? StatusChanged;

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
    /// <summary>
    /// The reason string labels why the sync was requested.
    /// </summary>
    Task TriggerSyncNowAsync(string reason);

    /// <summary>
    /// Runs a forced full sync cycle. Returns <see cref="ForceSyncOutcome.Ran"/> once that cycle
    /// has completed, <see cref="ForceSyncOutcome.NotRunning"/> if cloud sync isn't active, or
    /// <see cref="ForceSyncOutcome.Failed"/> on infrastructure failure.
    /// </summary>
    Task<ForceSyncOutcome> ForceSyncAllAsync(string reason);
}
