using BrasaVik.Shared.Api;

namespace BrasaVik.Core.Services;

/// <summary>
/// Abstraction over platform model catalog for testability.
/// </summary>
public interface IPlatformModelCatalog
{
    /// <summary>
    /// Fetches catalog models, optionally filtered by type; forceRefresh skips the cache.
    /// </summary>
    Task<List<PlatformModel>> FetchModelsAsync(
        string? type = null, bool forceRefresh = false, CancellationToken ct = default);
    /// <summary>
    /// Returns the cached models without making a network call.
    /// </summary>
    IReadOnlyList<PlatformModel> GetCachedModels();
    /// <summary>
    /// Platform default model id for audio (ASR) models, or null if uncached.
    /// </summary>
    string? DefaultAudioModelId { get; }
    /// <summary>
    /// Platform default model id for text (LLM) models, or null if uncached.
    /// </summary>
    string? DefaultTextModelId { get; }
}
