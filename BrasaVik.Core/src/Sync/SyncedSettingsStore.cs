using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Storage;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Sync;

/// <summary>
/// Owns the shared synced-settings file. Reads always hit the disk; writes run under a single
/// lock and commit through a write-to-temp + rename so a crash mid-save can't truncate the file.
/// Every save re-stamps <see cref="SyncedSettingsData.UpdatedAtUtc"/> and, when a
/// <see cref="ISettingsSyncPublisher"/> is wired, hands the committed copy over for cloud sync.
/// </summary>
public sealed class SyncedSettingsStore : ISyncedSettingsStore
{
    private readonly string _filePath;
    private readonly ILogger<SyncedSettingsStore> _logger;
    private readonly ISettingsSyncPublisher? _publisher;
    /// <summary>
    /// Guards every read and write of the file, including the compare-and-write in
    /// TryApplyRemoteAsync, so a save cannot slip between that read and write.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    // Serializes the publish enqueue itself. Taking the write lock around it instead would make
    // every save wait for that call. This gate only orders the hand-off.
    private readonly SemaphoreSlim _publishGate = new(1, 1);
    // Monotonic stamp of each committed save. Two saves can commit on either side of _lock and hand
    // their snapshots to the publisher out of order. Only the most recent committed version is ever
    // offered to the publisher; an older enqueue waiting on _publishGate when a newer one has been
    // handled just drops.
    private long _saveSequence;
    private long _publishedSequence;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Raised when a verified remote copy has just overwritten the local file — see
    /// <see cref="TryApplyRemoteAsync"/>.
    /// </summary>
    public event EventHandler? ExternalChangeApplied;

    public SyncedSettingsStore(ILogger<SyncedSettingsStore> logger, ISettingsSyncPublisher? publisher = null)
        : this(BuildDefaultPath(), logger, publisher)
    {
    }

    internal SyncedSettingsStore(string filePath, ILogger<SyncedSettingsStore> logger, ISettingsSyncPublisher? publisher = null)
    {
        _filePath = filePath;
        _logger = logger;
        _publisher = publisher;
        // Creates the settings directory up front so the first temp-file write never fails on a
        // missing folder. The null-forgiving operator assumes the path has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public async Task<SyncedSettingsData> LoadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only a missing file falls back to defaults. A corrupt file throws from ReadAsync
            // instead.
            return await ReadAsync(ct).ConfigureAwait(false) ?? new SyncedSettingsData();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The file exactly as it sits on disk, or null when there isn't one — never the empty
    /// default <see cref="LoadAsync"/> falls back to. Cloud sync reconciling from such a fallback
    /// could overwrite a genuinely newer remote copy with empty values.
    /// </summary>
    public async Task<SyncedSettingsData?> TryLoadForSyncAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ReadAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<SyncedSettingsData?> ReadAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
            // A JSON "null" document deserializes to null and becomes default settings, which then
            // receive the legacy stamp below.
            var settings = JsonSerializer.Deserialize<SyncedSettingsData>(json, JsonOptions) ?? new();
            // A file without an update stamp gets one from the file's own timestamp.
            if (settings.UpdatedAtUtc == default)
            {
                settings.UpdatedAtUtc = LegacyStamp();
            }
            return settings;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to load synced settings from {Path}", _filePath);
            // The error is logged and rethrown, so callers see the failure and do not get an empty
            // fallback. Cancellation passes through without being logged.
            throw;
        }
    }

    /// <summary>
    /// Timestamp for a file written before it carried one — its last-write time when that's
    /// readable and later than the epoch, otherwise the epoch so peers can still supersede it.
    /// </summary>
    private DateTime LegacyStamp()
    {
        try
        {
            var stamp = File.GetLastWriteTimeUtc(_filePath);
            // A file stamped at or before the epoch is pinned to the epoch, so UpdatedAtUtc never
            // goes below it.
            return stamp > DateTime.UnixEpoch ? stamp : DateTime.UnixEpoch;
        }
        catch (Exception ex)
        {
            // Best effort: an epoch stamp just lets peers supersede this file.
            _logger.LogDebug(ex, "Cannot read last-write time of {Path} — using the epoch", _filePath);
            return DateTime.UnixEpoch;
        }
    }

    public async Task SaveAsync(SyncedSettingsData data, CancellationToken ct = default)
    {
        // Stamped before the lock is taken, so two concurrent saves can commit in the opposite
        // order to their stamps. Publishing follows commit order through the sequence, not the
        // stamp.
        data.UpdatedAtUtc = DateTime.UtcNow;
        var (sequence, snapshot) = await WriteAsync(data, ct).ConfigureAwait(false);

        // Outside the write lock: a publish that has to wait on the enqueue gate must not hold up
        // the next save's disk write. The whole publish step is serialized by _publishGate and
        // drops a snapshot another commit overtook — see that gate's comment above.
        await PublishAsync(snapshot, sequence).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists a settings copy retrieved from a cloud peer, but only when that copy is at least as
    /// new as what the store already holds — either may have been saved while the pull was in
    /// flight, and overwriting the newer local value silently reverts whichever settings changed
    /// during the sync. Comparison and write share one lock; the change event fires after it goes
    /// away, so the host's settings rebind never nests inside this store's lock.
    /// </summary>
    public async Task<bool> TryApplyRemoteAsync(SyncedSettingsData remote, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var local = await ReadAsync(ct).ConfigureAwait(false);
            // Equal stamps still apply, so a tie goes to the remote copy. A missing local file
            // always accepts the remote copy.
            if (local is not null && local.UpdatedAtUtc > remote.UpdatedAtUtc)
            {
                return false;
            }
            // Written without publishing — a re-save would only spawn a redundant cloud upload.
            await WriteLockedAsync(remote, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        // Raised after _lock is released, and only when the remote copy was written. The early
        // return above skips it.
        ExternalChangeApplied?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private async Task<(long Sequence, SyncedSettingsData Snapshot)> WriteAsync(SyncedSettingsData data, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await WriteLockedAsync(data, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<(long Sequence, SyncedSettingsData Snapshot)> WriteLockedAsync(SyncedSettingsData data, CancellationToken ct)
    {
        // There is one fixed temp name per store. This is safe only because every caller holds
        // _lock.
        var tempPath = _filePath + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(data, JsonOptions);
            var bytes = Encoding.UTF8.GetBytes(json);
            var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                // Forces the bytes to disk before the rename, so a crash right after the rename
                // cannot leave the file pointing at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            await RenameIntoPlaceAsync(tempPath, ct).ConfigureAwait(false);
            // The exact serialization just persisted — deserialized rather than serializing |data| a
            // second time. A live reference would let the publisher see later mutations, which never
            // happened on disk.
            var snapshot = JsonSerializer.Deserialize<SyncedSettingsData>(json, JsonOptions);
            // The sequence is taken inside _lock, so its order matches the order in which saves
            // reached the disk. PublishAsync relies on that order to drop a snapshot a later
            // commit has already overtaken.
            return (++_saveSequence, snapshot!);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save synced settings to {Path}", _filePath);
            // Removes a partial temp file so the next save starts from FileMode.Create on a clean
            // slate. Cleanup failure is only logged, and the original exception is rethrown.
            TryDeleteTempFile(tempPath);
            throw;
        }
    }

    private Task RenameIntoPlaceAsync(string tempPath, CancellationToken ct) =>
        AtomicRename.ReplaceAsync(tempPath, _filePath,
            (ex, attempt, max) => _logger.LogWarning(ex,
                "Another process is holding {Path}; retrying the settings save's final rename (attempt {Attempt} of {Max})",
                _filePath, attempt, max),
            ct);

    private async Task PublishAsync(SyncedSettingsData snapshot, long sequence)
    {
        if (_publisher is null)
        {
            return;
        }
        // Without a cancellation token, so a cancelled save that has already committed still
        // offers its snapshot to the publisher.
        await _publishGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An older commit that reaches the gate after a newer one was published is dropped
            // here. For example, if sequence 4 has been published, a waiting sequence 3 returns
            // without publishing.
            if (sequence <= _publishedSequence)
            {
                return;
            }
            await _publisher.PublishAsync(snapshot).ConfigureAwait(false);
            // Advanced only after a successful enqueue, so a failed publish leaves the mark where
            // it was and an older snapshot can still go out.
            _publishedSequence = sequence;
        }
        catch (Exception ex)
        {
            // The file already has the value; the next sync cycle reconciles it from the file's own
            // timestamp. No retry queue.
            _logger.LogWarning(ex, "Failed to enqueue the settings change for cloud sync — the next sync cycle reconciles it from the file's own timestamp");
        }
        finally
        {
            _publishGate.Release();
        }
    }

    private void TryDeleteTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to clean up temp settings file {Path}", tempPath);
        }
    }

    private static string BuildDefaultPath()
    {
        return Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik"),
            "synced-settings.json");
    }
}
