namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// An LLM model entry within a provider.
/// </summary>
public class AiModel
{
    /// <summary>Default per-model context cap for user-authored cloud-provider models.</summary>
    public const int DefaultMaxContextTokens = 50000;

    /// <summary>Default per-model context cap for models on the built-in BrasaVik platform.</summary>
    public const int PlatformMaxContextTokens = 100000;

    /// <summary>Default ceiling for user-added custom-provider models.</summary>
    public const int CustomProviderMaxContextTokens = 1_000_000;

    /// <summary>Unique identifier for this model.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Parent provider ID.</summary>
    public Guid ProviderId { get; set; }

    /// <summary>Model identifier as used by the API (e.g., "gpt-4o-mini", "claude-3-5-sonnet").</summary>
    public string ModelId { get; set; } = string.Empty;

    /// <summary>Display name shown in settings UI.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Capability type.</summary>
    public ModelCapability Capabilities { get; set; }

    /// <summary>Temperature for this model (0.0–1.0). Null = use provider or global default.</summary>
    public double? Temperature { get; set; }

    /// <summary>
    /// When the underlying provider is a multi-provider proxy (OpenRouter, Requesty,
    /// LiteLLM, etc.), stores the upstream provider name (e.g., "openai", "anthropic")
    /// that this model routes to. Null for models that don't go through a proxy.
    /// </summary>
    public string? UpstreamProvider { get; set; }

    /// <summary>
    /// Platform tier this model is available for: "free" or "member". Member includes free (member > free).
    /// Null for non-platform models or catalog models without tier info.
    /// </summary>
    public string? Tier { get; set; }

    /// <summary>
    /// Maximum audio duration in seconds for STT models.
    /// Null means no limit.
    /// </summary>
    public int? MaxAudioSeconds { get; set; }

    /// <summary>
    /// Per-user override of the per-request input token cap, in tokens. Null = use the
    /// default for the model's kind.
    /// </summary>
    public int? MaxContextTokens { get; set; }

    /// <summary>When this model was added (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>When this model was last updated (UTC).</summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
