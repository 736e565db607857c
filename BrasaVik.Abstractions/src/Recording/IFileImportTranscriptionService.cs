using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// 本機單一入口:import file → 背景轉譯 → 落 history。
/// 取代 desktop FileTranscriptionService 與原 orchestrator
/// ImportRecordingFileAsync 的合併實作 (兩者共存時重複 import
/// 已有紀錄 + 兩條背景任務跑同一檔案)。
/// </summary>
public interface IFileImportTranscriptionService
{
    /// <summary>
    /// File extensions ImportAsync accepts.
    /// </summary>
    IReadOnlyList<string> SupportedExtensions { get; }
    /// <summary>
    /// True while an import transcription is running in the background.
    /// </summary>
    bool IsTranscribing { get; }

    /// <summary>
    /// 匯入音檔並啟動轉譯。回傳 recording id (立即可用)。
    /// </summary>
    Task<Guid> ImportAsync(
        string filePath,
        FileImportOptions options,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
