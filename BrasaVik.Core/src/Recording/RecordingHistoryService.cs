/*
 * Wraps the SQLite repository so that each mutating call first awaits the repository and then
 * raises RecordingsChanged, while the read methods pass straight through without notifying.
 * SaveSessionAsync is the only write that also prunes by age. Both pruning and DeleteAsync send
 * the audio paths the repository returns through TrashAudio, which does nothing unless both the
 * trash service and the path resolver were supplied. Failures in pruning or trashing are logged
 * and swallowed, so listeners are still notified when cleanup fails.
 */
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Recording;

/// <summary>
/// Persists recordings and their timed transcript, and notifies listeners so an open
/// history window stays current (e.g. after a meeting finishes in the background).
/// Writes also apply the retention policy, trashing evicted recordings' audio files.
/// </summary>
public sealed class RecordingHistoryService : IRecordingHistoryService
{
    private readonly SqliteRecordingRepository _repo;
    private readonly ILogger<RecordingHistoryService> _logger;
    /// <summary>
    /// Optional; when this or _paths is null, deleted and pruned rows are still removed but their
    /// audio files stay on disk.
    /// </summary>
    private readonly IFileTrashService? _trash;
    private readonly IStoragePathResolver? _paths;

    public RecordingHistoryService(
        SqliteRecordingRepository repo,
        ILogger<RecordingHistoryService> logger,
        IFileTrashService? trash = null,
        IStoragePathResolver? paths = null,
        int? retentionDays = null)
    {
        _repo = repo;
        _logger = logger;
        _trash = trash;
        _paths = paths;
        // Settable so the window can change after construction; ApplyRetentionAsync reads it fresh
        // on each save.
        RetentionDays = retentionDays;
    }

    /// <summary>
    /// Raised synchronously once the repository call has completed; a handler that throws makes the
    /// write method throw even though the data is already stored.
    /// </summary>
    public event Action? RecordingsChanged;

    public int? RetentionDays { get; set; }

    public async Task SaveSessionAsync(
        RecordingSession session,
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<Speaker> speakers,
        CancellationToken cancellationToken = default)
    {
        await _repo.SaveSessionAsync(session, segments, speakers, cancellationToken).ConfigureAwait(false);
        // Runs only after the save has finished, so a failed prune cannot undo it;
        // ApplyRetentionAsync catches every exception, including cancellation, so the event below
        // is still raised.
        await ApplyRetentionAsync(cancellationToken).ConfigureAwait(false);
        RecordingsChanged?.Invoke();
    }

    public async Task UpdateSessionAsync(RecordingSession session, CancellationToken cancellationToken = default)
    {
        await _repo.UpdateSessionAsync(session, cancellationToken).ConfigureAwait(false);
        RecordingsChanged?.Invoke();
    }

    public async Task UpdateStatusAsync(Guid sessionId, RecordingStatus status, string? error, CancellationToken cancellationToken = default)
    {
        await _repo.UpdateStatusAsync(sessionId, status, error, cancellationToken).ConfigureAwait(false);
        RecordingsChanged?.Invoke();
    }

    public Task<IReadOnlyList<RecordingSession>> GetRecentAsync(int count = 50, int offset = 0, CancellationToken cancellationToken = default) =>
        _repo.GetRecentAsync(count, offset, cancellationToken);

    public Task<IReadOnlyList<RecordingSession>> GetByTypeAsync(RecordingType type, int count = 50, int offset = 0, CancellationToken cancellationToken = default) =>
        _repo.GetByTypeAsync(type, count, offset, cancellationToken);

    public Task<RecordingSessionDetail?> GetDetailAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        _repo.GetDetailAsync(sessionId, cancellationToken);

    public Task<int> GetTotalCountAsync(CancellationToken cancellationToken = default) =>
        _repo.GetTotalCountAsync(cancellationToken);

    public async Task UpdateSpeakerLabelAsync(Guid sessionId, int speakerId, string newLabel, CancellationToken cancellationToken = default)
    {
        await _repo.UpdateSpeakerLabelAsync(sessionId, speakerId, newLabel, cancellationToken).ConfigureAwait(false);
        RecordingsChanged?.Invoke();
    }

    public async Task DeleteAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Drop the row first; the repository hands back the audio path it pointed at,
        // which is then moved to the trash.
        var audioPath = await _repo.DeleteAsync(sessionId, cancellationToken).ConfigureAwait(false);
        TrashAudio(audioPath);
        RecordingsChanged?.Invoke();
    }

    /// <summary>
    /// Removes recordings older than the retention window and moves their audio to the
    /// trash. Runs after every save.
    /// </summary>
    private async Task ApplyRetentionAsync(CancellationToken ct)
    {
        // The pattern is false for null, zero and negative values, so any of them turns retention
        // off: null or 0 returns here, while 30 goes on to prune.
        if (RetentionDays is not > 0)
        {
            return;
        }

        try
        {
            // With RetentionDays = 30 and the current UTC time on day 100, the cutoff is day 70;
            // the repository picks the sessions that fall before it and returns their audio paths.
            var cutoff = DateTime.UtcNow.AddDays(-RetentionDays.Value);
            var audioPaths = await _repo.PruneByAgeAsync(cutoff, ct).ConfigureAwait(false);
            foreach (var path in audioPaths)
            {
                TrashAudio(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recording retention prune failed");
        }
    }

    private void TrashAudio(string? relativePath)
    {
        if (string.IsNullOrEmpty(relativePath) || _trash is null || _paths is null)
        {
            return;
        }

        try
        {
            // The stored path goes through the resolver before it is trashed; an empty result
            // skips the move.
            var absolute = _paths.ResolveRecordingPath(relativePath);
            if (!string.IsNullOrEmpty(absolute))
            {
                // The outcome of the move is ignored; a problem here is logged only when it
                // throws.
                _trash.TryMoveToTrash(absolute);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to trash recording audio {Path}", relativePath);
        }
    }
}
