namespace BrasaVik.Abstractions.Audio;

public interface IDeepFilterModelManager
{
    long ModelSizeBytes { get; }
    bool IsModelDownloaded();
    /// <summary>
    /// The return type is nullable, so callers handle a null path.
    /// </summary>
    string? GetModelPath();
    Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default);
}
