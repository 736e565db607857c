namespace BrasaVik.Abstractions.Transcription;

/// <summary>
/// Options for file transcription (long-form transcription of audio files).
/// </summary>
/// <param name="Language">Target language code (e.g., "en", "de") or "auto" for auto-detection.</param>
/// <param name="OutputDirectory">
/// Directory for the .txt output file. Defaults to "Transcribed" subfolder in the source file's directory.
/// </param>
/// <param name="SaveToFile">Whether to save the transcription result to a text file.</param>
/// <param name="TimestampSegments">
/// When true, appends [HH:MM:SS] timestamps to each 30-second segment in output.
/// Default is false for standard continuous prose output.
/// </param>
public record FileTranscriptionOptions(
    string Language = "auto",
    string? OutputDirectory = null,
    bool SaveToFile = false,
    bool TimestampSegments = false)
{
    /// <summary>
    /// Deprecated. The long-form engine builds the prompt from the vocabulary pipeline;
    /// this setting is ignored.
    /// </summary>
    [Obsolete("Ignored: long-form engine builds the prompt from the vocabulary pipeline.")]
    public string? Prompt { get; init; }
}
