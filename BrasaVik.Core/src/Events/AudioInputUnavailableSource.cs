namespace BrasaVik.Core.Events;

/// <summary>
/// Source that found the audio input unavailable.
/// </summary>
public enum AudioInputUnavailableSource
{
    /// <summary>
    /// The dictation capture path found no input.
    /// </summary>
    Dictation,
    WarmUp,
    WakeWord
}
