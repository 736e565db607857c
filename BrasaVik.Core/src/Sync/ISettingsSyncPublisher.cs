using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Sync;

/// <summary>
/// Pushes a settings snapshot to the platform. One implementation against the real HTTP endpoint;
/// tests use a fake to drive <c>SettingsSyncService</c> without network.
/// </summary>
public interface ISettingsSyncPublisher
{
    /// <summary>
    /// Sends the whole snapshot to the platform; called with the latest settings when a change is
    /// published.
    /// </summary>
    Task PublishAsync(SyncedSettingsData snapshot, CancellationToken ct = default);
}
