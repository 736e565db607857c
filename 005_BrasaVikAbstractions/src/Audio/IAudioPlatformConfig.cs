namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Per-platform audio settings: the VAD frame size and LSTM reset, and the Whisper runtime order.
/// </summary>
public interface IAudioPlatformConfig
{
    int VadFrameSize { get; }
    bool VadLstmResetEnabled { get; }
    string[] WhisperRuntimeOrder { get; }
}
