using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>Whisper.net's Linux runtimes: the AVX CPU build first, then the build without AVX.</summary>
public class LinuxAudioPlatformConfig : IAudioPlatformConfig
{
    public int VadFrameSize => 512;
    public bool VadLstmResetEnabled => true;
    public string[] WhisperRuntimeOrder => ["Cpu", "CpuNoAvx"];
}
