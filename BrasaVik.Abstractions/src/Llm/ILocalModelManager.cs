namespace BrasaVik.Abstractions.Llm;

/// <summary>
/// Catalog, download and removal of the local GGUF refinement models.
/// </summary>
public interface ILocalModelManager
{
    Task<IReadOnlyList<LlmModelInfo>> GetRecommendedModelsAsync();
    /// <summary>Path of the first downloaded recommended model, or null when none is on disk.</summary>
    Task<string?> GetDefaultModelPathAsync();
    Task DownloadModelAsync(string modelId, IProgress<float>? progress = null, CancellationToken cancellationToken = default);
    Task DeleteModelAsync(string localPath);
}
