/*
 * Immutable record of a model's metadata: download repo and path, size, whether and where it is
 * stored locally, and integer speed and accuracy values.
 */
namespace BrasaVik.Abstractions.Asr;

public record AsrModelInfo(
    string Id,
    string DisplayName,
    string Engine,
    string FileName,
    long SizeBytes,
    string Description,
    bool IsDownloaded,
    string? LocalPath,
    int Speed,
    int Accuracy,
    string HuggingFaceRepo,
    string HuggingFacePath,
    string LanguageSupport = "99+ languages",
    string? Tier = null);
