/*
 * Persistence contract for recording sessions together with their transcript segments and
 * speakers. Writes cover saving, updating, relabeling and deleting; reads cover paged lists,
 * per-session detail and the total count. The parameterless RecordingsChanged event tells
 * listeners that something changed, but not what.
 */
namespace BrasaVik.Abstractions.Recording;

public interface IRecordingHistoryService
{
    event Action? RecordingsChanged;

    Task SaveSessionAsync(
        RecordingSession session,
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<Speaker> speakers,
        CancellationToken cancellationToken = default);

    Task UpdateSessionAsync(
        RecordingSession session,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an optional error message with the new status, so a failure can be recorded without a
    /// full session update.
    /// </summary>
    Task UpdateStatusAsync(
        Guid sessionId,
        RecordingStatus status,
        string? error,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paging defaults to the first 50 sessions. The offset skips that many before count are taken,
    /// so offset 50 returns the second page.
    /// </summary>
    Task<IReadOnlyList<RecordingSession>> GetRecentAsync(
        int count = 50,
        int offset = 0,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RecordingSession>> GetByTypeAsync(
        RecordingType type,
        int count = 50,
        int offset = 0,
        CancellationToken cancellationToken = default);

    Task<RecordingSessionDetail> GetDetailAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task UpdateSpeakerLabelAsync(
        Guid sessionId,
        int speakerId,
        string newLabel,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task<int> GetTotalCountAsync(CancellationToken cancellationToken = default);

    int? RetentionDays { get; set; }
}
