namespace BrasaVik.Abstractions.Audio;

public interface IVadModelManager
{
    /// <summary>
    /// Same shape as IDeepFilterModelManager, but with no path accessor.
    /// </summary>
    long ModelSizeBytes { get; }
    bool IsModelDownloaded();
    Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default);
}
