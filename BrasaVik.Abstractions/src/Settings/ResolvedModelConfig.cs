namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Flattened configuration combining a model, its provider, and API key.
/// Used when making actual API requests.
/// </summary>
public record ResolvedModelConfig(
    Guid ProviderId,
    string ProviderName,
    string ApiBaseUrl,
    string ApiKey,
    int TimeoutSeconds,
    Guid ModelId,
    string ModelApiId,
    ModelCapability Capabilities,
    double? Temperature = null,
    bool IsBuiltIn = false,
    string? UpstreamProvider = null,
    string? DisplayName = null,
    int? MaxAudioSeconds = null,
    int? MaxContextTokens = null);
