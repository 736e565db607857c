namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Storage locations and history retention settings.
/// </summary>
public class StorageSettings
{
    /// <summary>
    /// Base storage path where all application data lives.
    /// </summary>
    public string BasePath { get; set; } = null!;

    /// <summary>Where recordings (audio + saved transcripts) are stored.</summary>
    public string RecordingsPath { get; set; } = null!;

    /// <summary>Where on-device model files are stored.</summary>
    public string ModelsPath { get; set; } = null!;

    /// <summary>
    /// How long to keep the dictation history on disk.
    /// </summary>
    public HistoryRetention HistoryRetention { get; set; }
}

/// <summary>
/// Recording behavior — what gets saved, for how long, and speaker identification.
/// </summary>
public class RecordingSettings
{
    /// <summary>
    /// Whether the raw audio is kept along with the recorded transcript.
    /// </summary>
    public bool KeepAudio { get; set; } = true;

    /// <summary>
    /// How long to keep saved transcripts and their associated audio.
    /// </summary>
    public HistoryRetention RecordingRetention { get; set; }

    /// <summary>
    /// Whether to run speaker diarization on a completed transcription.
    /// </summary>
    public bool DiarizationEnabled { get; set; } = true;
}
