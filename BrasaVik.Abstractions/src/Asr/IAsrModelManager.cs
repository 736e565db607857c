namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// All local ASR models (Whisper, Parakeet, Qwen3-ASR) by model id.
/// </summary>
public interface IAsrModelManager
{
    Task<IReadOnlyList<AsrModelInfo>> GetAllModelsAsync();
    Task<AsrModelInfo?> GetModelAsync(string modelId);
    Task<string> DownloadModelAsync(string modelId, IProgress<float>? progress = null, CancellationToken ct = default);
    Task DeleteModelAsync(string modelId);
}
