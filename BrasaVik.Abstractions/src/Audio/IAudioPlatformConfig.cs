namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Per-platform tuning of voice activity detection and the Whisper runtime order.
/// </summary>
public interface IAudioPlatformConfig
{
    int VadFrameSize { get; }
    bool VadLstmResetEnabled { get; }
    string[] WhisperRuntimeOrder { get; }
}
