namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Manages AI providers, their models and API keys, and resolves which model serves each
/// capability.
/// </summary>
public interface IAiProviderService
{
    Task<IReadOnlyList<AiProvider>> GetAllProvidersAsync();
    Task<AiProvider?> GetProviderAsync(Guid id);
    Task CreateProviderAsync(AiProvider provider);
    Task UpdateProviderAsync(AiProvider provider);
    Task DeleteProviderAsync(Guid id);
    Task SaveApiKeyAsync(Guid providerId, string apiKey);
    Task<string?> GetApiKeyAsync(Guid providerId);

    Task<IReadOnlyList<AiModel>> GetModelsAsync(Guid providerId);
    Task<IReadOnlyList<AiModel>> GetAllModelsAsync();
    Task<AiModel?> GetModelAsync(Guid modelId);
    Task CreateModelAsync(AiModel model);
    Task UpdateModelAsync(AiModel model);
    Task DeleteModelAsync(Guid modelId);

    /// <summary>
    /// Returns null when no model is active for the capability.
    /// </summary>
    Task<ResolvedModelConfig?> ResolveActiveModelAsync(ModelCapability capability);
    Task<ResolvedModelConfig?> ResolveModelAsync(Guid modelId);
    Task<AiProvider?> GetBuiltInProviderAsync();
    /// <summary>
    /// Creates the built-in provider with the given key and user if it does not exist yet.
    /// </summary>
    Task EnsureBuiltInProviderAsync(string apiKey, string userId);
    /// <summary>
    /// Updates built-in models from the server catalog tuples, including optional token limits.
    /// </summary>
    Task SyncBuiltInModelsFromCatalogAsync(
        IReadOnlyList<(string ModelId, string DisplayName, string UpstreamProvider, string Tier, string Capability, int? MaxAudioSeconds, int? ContextSize)> catalogModels);

    /// <summary>
    /// Returns the Provider.Name of the first enabled built-in provider that
    /// contains an enabled model with the given modelId.
    /// Returns null if no match is found.
    /// </summary>
    Task<string?> FindEnabledProviderForModelAsync(string modelId, CancellationToken ct = default);

    /// <summary>
    /// Looks up an AiModel row by its public model_id (e.g. "gpt-4o") across all
    /// providers. Returns null if no such row exists.
    /// </summary>
    Task<AiModel?> FindModelByPublicIdAsync(string publicModelId, CancellationToken ct = default);

    /// <summary>
    /// Records the active speech model by database id together with its upstream provider.
    /// </summary>
    Task UpdateActiveAsrModelAsync(Guid modelDbId, string upstreamProvider, CancellationToken ct = default);
}
