using System.Text.Json.Serialization;

namespace BrasaVik.Shared.Api;

/// <summary>
/// Represents a wake word build job with its current status.
/// </summary>
/// <param name="BuildId">Unique identifier for this build job.</param>
/// <param name="Status">Job status: pending, processing, completed, or failed.</param>
/// <param name="CustomName">User-provided name for the wake word.</param>
/// <param name="DownloadUrl">Direct download URL (only present when status is completed).</param>
/// <param name="FileSizeBytes">Size of the generated model file in bytes (only present when status is completed).</param>
/// <param name="ErrorMessage">Human-readable error message (only present when status is failed).</param>
/// <param name="Phonemes">IPA representation of the recognized pronunciation from the wake word audio classifier.</param>
/// <param name="CreatedAt">Timestamp when the build job was created (ISO 8601 UTC).</param>
/// <param name="CompletedAt">Timestamp when the build job finished (ISO 8601 UTC). Null if not completed or failed.</param>
public sealed record WakeWordBuildResponse(
    [property: JsonPropertyName("buildId")]
    string BuildId,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("customName")]
    string CustomName,
    [property: JsonPropertyName("downloadUrl")]
    string? DownloadUrl,
    [property: JsonPropertyName("fileSizeBytes")]
    long? FileSizeBytes,
    [property: JsonPropertyName("errorMessage")]
    string? ErrorMessage,
    [property: JsonPropertyName("phonemes")]
    string? Phonemes,
    [property: JsonPropertyName("createdAt")]
    DateTime CreatedAt,
    [property: JsonPropertyName("completedAt")]
    DateTime? CompletedAt);
