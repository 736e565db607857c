namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// Host OS, hardware, and build identity bundled with the diagnostics
/// payload.
/// Privacy ceiling: OS name + version, CPU model + cores, RAM total +
/// available, GPU vendor + total VRAM. Hostname, username, BIOS
/// serials, IPs, and MAC addresses are NOT captured here.
/// </summary>
public sealed record SystemDiagnostics
{
    /// <summary>
    /// Strings default to empty rather than null, so a field left unset still serializes as a
    /// string.
    /// </summary>
    public string OsName { get; init; } = string.Empty;
    public string OsVersion { get; init; } = string.Empty;
    public string OsArch { get; init; } = string.Empty;
    /// <summary>
    /// Megabytes, so 16 GiB reads as 16384; 0 is the default when unset.
    /// </summary>
    public long TotalRamMb { get; init; }
    public long AvailableRamMb { get; init; }
    public string CpuModel { get; init; } = string.Empty;
    public int LogicalCores { get; init; }
    public string GpuName { get; init; } = string.Empty;
    public long GpuTotalMb { get; init; }
    public bool GpuInferenceActive { get; init; }
    public string AppVersion { get; init; } = string.Empty;
    public string BuildHash { get; init; } = string.Empty;
    /// <summary>
    /// Left null when not set, unlike the other strings, which default to empty.
    /// </summary>
    public string? DistributionChannel { get; init; }
}
