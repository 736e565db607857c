/*
 * Manages the segmentation and embedding diarization models: presence check, file paths, download
 * with progress, and total size.
 */
namespace BrasaVik.Abstractions.Recording;

public interface IDiarizationModelManager
{
    bool IsModelDownloaded();
    string GetSegmentationModelPath();
    string GetEmbeddingModelPath();
    Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default);
    long ModelSizeBytes { get; }
}
