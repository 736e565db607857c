namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// 對既有 recording 重新跑 ASR + diarization,覆蓋舊的
/// segments + speakers。
///
/// 獨立介面 (而非繼承 IFileImportTranscriptionService) 是因為 reprocess
/// 不需要 import / queue 那套,也不該佔用 IsTranscribing 狀態。
/// </summary>
public interface IRecordingReprocessor
{
    /// <param name="sessionId">要重新處理的 recording。</param>
    /// <param name="mode">Local / Platform。</param>
    Task ReprocessAsync(
        Guid sessionId,
        TranscriptionMode mode,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
