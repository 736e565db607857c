namespace BrasaVik.UI.Services;

/// <summary>
/// Memory and GPU snapshot from the memory/GPU probe, kept separate from
/// CPU model detection.
/// </summary>
public sealed record SystemMemoryInfo(
    long TotalRamMb,
    long AvailableRamMb,
    long GpuTotalMb,
    long GpuFreeMb,
    string GpuName,
    bool IsGpuShared);
