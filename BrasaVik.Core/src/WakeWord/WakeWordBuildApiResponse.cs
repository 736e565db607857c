/*
 * Deserialization shape of the wake word build service's JSON response, mapping camelCase field
 * names onto record properties. BuildId, Status and CreatedAt are non-nullable; the other fields
 * are nullable.
 */
using System.Text.Json.Serialization;

namespace BrasaVik.Core.WakeWord;

internal sealed record WakeWordBuildApiResponse(
    [property: JsonPropertyName("buildId")]
    string BuildId,

    [property: JsonPropertyName("status")]
    string Status,

    [property: JsonPropertyName("customName")]
    string? CustomName,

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
