using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>Windows audio constants: GPU Whisper runtimes first, then the CPU builds.</summary>
public class WindowsAudioPlatformConfig : IAudioPlatformConfig
{
    public int VadFrameSize => 512;
    public bool VadLstmResetEnabled => true;
    public string[] WhisperRuntimeOrder => ["Cuda", "Vulkan", "Cpu", "CpuNoAvx"];
}
