namespace BrasaVik.Abstractions.Recording;

/// <summary>Per-call options for a file import.</summary>
public sealed record FileImportOptions(
    string Language = "auto",
    Guid? WorkspaceId = null,
    bool DiarizationEnabled = true,
    Guid? OverrideModelId = null,
    int? SpeakerCount = null,
    bool UseCloudDiarization = false);
