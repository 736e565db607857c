namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// The Whisper ggml models the app can download; the name is also the model id.
/// </summary>
public enum WhisperModelSize
{
    Tiny,
    Base,
    Small,
    Medium,
    LargeV3,
    LargeV3Turbo,
    LargeV3TurboQ5,
    LargeV3TurboQ8
}
