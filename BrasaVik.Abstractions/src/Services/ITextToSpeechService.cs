namespace BrasaVik.Abstractions.Services;

/// <summary>
/// Text-to-speech playback that can be stopped.
/// </summary>
public interface ITextToSpeechService
{
    /// <summary>
    /// Speaks the given text with the user's preferred TTS language.
    /// </summary>
    Task SpeakAsync(string text, CancellationToken ct = default);

    /// <summary>
    /// Stops any currently playing speech.
    /// </summary>
    void Stop();
}
