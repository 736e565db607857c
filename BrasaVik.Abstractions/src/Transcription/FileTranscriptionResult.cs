namespace BrasaVik.Abstractions.Transcription;

/// <summary>
/// Result of a file transcription operation.
/// </summary>
/// <param name="SourceFile">The original audio file path that was transcribed.</param>
/// <param name="TranscribedText">The transcribed text.</param>
/// <param name="DetectedLanguage">The detected language.</param>
/// <param name="Duration">Total duration of the audio file.</param>
/// <param name="ProcessingTime">Time taken to transcribe the file.</param>
/// <param name="WordCount">Number of words in the transcription.</param>
public record FileTranscriptionResult(
    string SourceFile,
    string TranscribedText,
    string DetectedLanguage,
    TimeSpan Duration,
    TimeSpan ProcessingTime,
    int WordCount);
