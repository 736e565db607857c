using System.ComponentModel.DataAnnotations;

namespace BrasaVik.Shared.Api;

/// <summary>
/// Carries one model id per kind, so switching either model means sending both; the record does not
/// check that the ids exist or are of the matching type.
/// </summary>
public sealed record SetActiveModelsRequest(
    string SpeechRecognitionModelId,
    string TextProcessingModelId);

/// <summary>Represents a model as it exists on the local device.</summary>
public sealed record LocalModelInfo(
    string Id,
    string DisplayName,
    string Type,
    string FileSize,
    string RamRequired,
    string DownloadUrl,
    string Checksum,
    bool IsDownloaded,
    DateTime? DownloadedAt,
    List<string> Platforms,
    Dictionary<string, string> Accelerators);

/// <summary>
/// Response describing a requested model that is no longer available,
/// together with the model that replaces it.
/// </summary>
public sealed record ModelRetiredResponse(
    string Error,
    string Message,
    string ReplacementModelId,
    string ReplacementDisplayName);

// ---------------- auth ----------------

public sealed record LoginRequest(
    string Email,
    string Password,
    string? DeviceId = null,
    string? DeviceApiKey = null);

/// <summary>
/// The refresh token is the only field sent to renew access.
/// </summary>
public sealed record RefreshTokenRequest(string RefreshToken);

/// <summary>
/// ExpiresAt is a raw long with no unit in its name, so callers must agree on its epoch and unit.
/// </summary>
public sealed record AuthTokenResponse(
    string AccessToken,
    string RefreshToken,
    long ExpiresAt);
