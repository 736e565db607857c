namespace BrasaVik.Abstractions.Audio;

public interface IDeepFilterModelManager
{
    long ModelSizeBytes { get; }
    bool IsModelDownloaded();
    string? GetModelPath();
    /// <summary>Extracts the bundled model, never downloading; false when none is bundled.</summary>
    bool TryExtractEmbeddedModel(IProgress<float>? progress);
    Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default);
}
