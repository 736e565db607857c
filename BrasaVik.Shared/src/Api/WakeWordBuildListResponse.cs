using System.Text.Json.Serialization;

namespace BrasaVik.Shared.Api;

/// <summary>
/// Response for listing all wake word builds for the current account.
/// </summary>
public sealed record WakeWordBuildListResponse(
    [property: JsonPropertyName("builds")]
    IReadOnlyList<WakeWordBuildResponse> Builds);
