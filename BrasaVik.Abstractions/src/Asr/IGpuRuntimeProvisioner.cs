namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// Installs a GPU runtime for Whisper on demand; LibraryPath is where it lives once installed.
/// </summary>
public interface IGpuRuntimeProvisioner
{
    bool IsSupported { get; }
    string LibraryPath { get; }
    bool IsHardwareCapable();
    bool IsInstalled();
    GpuRuntimeDescriptor? GetDownloadDescriptor();
    Task EnsureInstalledAsync(IProgress<GpuRuntimeDownloadProgress>? progress = null, CancellationToken ct = default);
}

public record GpuRuntimeDescriptor(string DisplaySize, string Name, string Source);

public record GpuRuntimeDownloadProgress(double Fraction, string Status);
