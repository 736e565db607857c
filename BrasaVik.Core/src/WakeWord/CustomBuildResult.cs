namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Result of building a custom wake word model.
/// </summary>
/// <param name="Success">Whether the build was successful.</param>
/// <param name="BuildId">The ID of the build job.</param>
/// <param name="Status">The status of the build job.</param>
/// <param name="DownloadUrl">The URL to download the built model.</param>
/// <param name="Phonemes">The IPA phoneme representation of the wake word.</param>
/// <param name="ErrorMessage">Error message if the build failed.</param>
public sealed record CustomBuildResult(
    bool Success,
    string? BuildId,
    string? Status,
    string? DownloadUrl,
    string? Phonemes,
    string? ErrorMessage);
