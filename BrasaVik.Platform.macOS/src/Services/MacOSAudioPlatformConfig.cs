using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS-specific audio configuration. CoreML is preferred over CPU
/// for the Whisper runtime.
/// </summary>
public class MacOSAudioPlatformConfig : IAudioPlatformConfig
{
    public int VadFrameSize => 512;
    public bool VadLstmResetEnabled => true;
    /// <summary>
    /// Listed in preference order, with CoreML ahead of Cpu.
    /// </summary>
    public string[] WhisperRuntimeOrder => ["CoreML", "Cpu"];
}
