namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// Downloads, finds and deletes Whisper ggml models (and their CoreML encoders on macOS).
/// </summary>
public interface IWhisperModelManager
{
    Task<IReadOnlyList<AsrModelInfo>> GetAvailableModelsAsync();
    Task<string> DownloadModelAsync(WhisperModelSize size, IProgress<float>? progress = null, CancellationToken cancellationToken = default);
    Task<string?> GetLocalModelPathAsync(WhisperModelSize size);
    Task DeleteModelAsync(WhisperModelSize size);
    bool IsCoreMLSupported { get; }
    bool IsCoreMLEncoderAvailable(WhisperModelSize size);
    bool IsCoreMLEncoderDownloaded(WhisperModelSize size);
    long GetCoreMLEncoderSizeBytes(WhisperModelSize size);
    /// <summary>
    /// Unlike the size-based CoreML members, this one is keyed by the path of a ggml .bin file.
    /// </summary>
    Task EnsureCoreMLEncoderAsync(string modelBinPath, IProgress<float>? progress = null, CancellationToken cancellationToken = default);
    Task DownloadCoreMLEncoderAsync(WhisperModelSize size, IProgress<float>? progress = null, CancellationToken cancellationToken = default);
    Task DeleteCoreMLEncoderAsync(WhisperModelSize size);
}
