namespace BrasaVik.Core.Audio;

/// <summary>
/// Shared configuration constants for whisper mode and normal mode.
/// </summary>
public static class WhisperModeConfiguration
{
    /// <summary>
    /// Normal mode VAD threshold: stricter filtering to reject background noise.
    /// </summary>
    public const float NormalVadThreshold = 0.45f;

    /// <summary>
    /// Whisper mode VAD threshold: lower threshold captures quiet/broken speech.
    /// </summary>
    public const float WhisperVadThreshold = 0.3f;

    /// <summary>
    /// Whisper mode audio gain applied before VAD.
    /// Amplifies whispered/quiet speech to clear VAD threshold.
    /// </summary>
    public const float WhisperAudioGain = 3.0f;

    /// <summary>
    /// Normal mode beam search size.
    /// </summary>
    public const int NormalBeamSize = 1;

    /// <summary>
    /// Whisper mode beam search size: higher for better transcription of quiet speech.
    /// </summary>
    public const int WhisperBeamSize = 5;
}
