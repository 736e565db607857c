using System.Collections.Generic;

namespace BrasaVik.Shared.Api;

/// <summary>
/// Represents an AI model available on the platform
/// </summary>
public sealed record PlatformModel(
    string Id,
    string DisplayName,
    string Provider,
    string Creator,
    string Type,
    string Description,
    string Tier,
    bool IsAvailable,
    string? RequiredTier,
    ModelMetadata Metadata
)
{
    public int? PhraseListLimit => Metadata?.PhraseListLimit;
    public int? MaxAudioSeconds => Metadata?.MaxAudioSeconds;
    public int? MaxContextTokens => Metadata?.MaxContextTokens;
}

/// <summary>
/// Source-specific model metadata
/// </summary>
public sealed record ModelMetadata(
    string? ParameterCount,
    int? Languages,
    string? Speed,
    string? Quality,
    int SpeedRating,
    int AccuracyRating,
    string? FileSize,
    string? RamRequired,
    bool LocalOnly,
    List<string>? Platforms,
    Dictionary<string, string>? Accelerators,
    int? MaxAudioSeconds,
    int? MaxContextTokens,
    int? PhraseListLimit = null
);

/// <summary>
/// Shows which models are currently active
/// </summary>
public sealed record ActiveModelsResponse(
    ActiveModelInfo SpeechRecognition,
    ActiveModelInfo TextProcessing
);

/// <summary>
/// Information about a single active model
/// </summary>
public sealed record ActiveModelInfo(
    string Id,
    string DisplayName,
    string Provider,
    string Creator,
    string Source
);
