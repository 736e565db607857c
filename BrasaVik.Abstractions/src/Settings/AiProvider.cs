namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// A configured API endpoint (cloud or local).
/// </summary>
public class AiProvider
{
    /// <summary>Unique identifier for this provider.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Provider display name (e.g., "OpenRouter", "OpenAI", "Ollama").</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>API base URL (e.g., "https://openrouter.ai/api/v1", "http://localhost:11434/v1").</summary>
    public string ApiBaseUrl { get; set; } = string.Empty;

    /// <summary>Request timeout in seconds. Local providers may need longer timeouts.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Temperature for model requests (0.0–1.0). Null = use global default.</summary>
    public double? Temperature { get; set; }

    /// <summary>When this provider was added (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>When this provider was last updated (UTC).</summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>True if this is the built-in BrasaVik Platform provider.</summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>BrasaVik Platform user ID. Only set for built-in provider.</summary>
    public string? PlatformUserId { get; set; }

    /// <summary>
    /// JSON object holding provider-specific auth fields.
    /// </summary>
    public string Extras { get; set; } = "{}";
}
