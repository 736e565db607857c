/*
 * Gathers a one-shot snapshot of the host (OS, architecture, RAM, CPU model, logical cores, GPU
 * name and VRAM, app version and runtime identifier) into a SystemDiagnostics record. CollectAsync
 * runs the memory/GPU probe first, builds the record from runtime APIs and build info, then adds
 * the CPU model and GPU fields through record copies. Each platform takes its own path: Windows
 * reads GC memory figures, an environment variable and display-adapter registry keys, while macOS
 * and Linux run sysctl or vm_stat or read /proc files. nvidia-smi is asked for free VRAM on
 * Windows and for all GPU figures on Linux. The probes are best-effort, so a failed or timed-out
 * lookup yields zero, an empty string or null instead of an exception.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Core.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrasaVik.UI.Services;

/// <summary>
/// Keeps no state besides the logger, which only GetCpuModelAsync uses; the memory/GPU probe is
/// public and static, so it can run without an instance.
/// </summary>
public sealed class SystemInfoProvider(ILogger<SystemInfoProvider> logger) : ISystemInfoProvider
{
    // ── Public API ──────────────────────────────────────────────────────

    public async Task<SystemDiagnostics> CollectAsync(CancellationToken ct = default)
    {
        // Its RAM values feed the initializer below, and its GPU values are copied in only after
        // the CPU lookup.
        var mem = await ProbeMemoryGpuAsync(ct).ConfigureAwait(false);

        // Read app version and build hash from BuildInfo.
        var (appVersion, buildHash) = BuildInfo.GetAppVersionAndHash();

        var diag = new SystemDiagnostics
        {
            OsName = GetOsName(),
            OsVersion = RuntimeInformation.OSDescription,
            OsArch = RuntimeInformation.OSArchitecture.ToString(),
            TotalRamMb = mem.TotalRamMb,
            AvailableRamMb = mem.AvailableRamMb,
            AppVersion = appVersion,
            BuildHash = buildHash,
            DistributionChannel = GetDistributionChannel(),
        };

        // CPU model lookup can be slow (sysctl, /proc/cpuinfo)
        diag = diag with { CpuModel = await GetCpuModelAsync(ct).ConfigureAwait(false), LogicalCores = Environment.ProcessorCount };

        // Apply GPU/memory probe results
        diag = diag with { GpuName = string.IsNullOrEmpty(mem.GpuName) ? null : mem.GpuName, GpuTotalMb = mem.GpuTotalMb };

        return diag;
    }

    // ── Collection helpers ──────────────────────────────────────────────

    private static string GetOsName()
    {
        // Map the OS family to a canonical name:
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macOS";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "Linux";
        // Any platform other than these three reports Unknown.
        return "Unknown";
    }

    /// <summary>
    /// Gives strings such as win-x64 or linux-arm64.
    /// </summary>
    private static string GetDistributionChannel()
    {
        // Approximated by the runtime identifier of the binary.
        return RuntimeInformation.RuntimeIdentifier;
    }

    /// <summary>
    /// Returns null when no model string is found or when any step throws, cancellation through ct
    /// included; the exception is logged at debug level and swallowed.
    /// </summary>
    private async Task<string?> GetCpuModelAsync(CancellationToken ct)
    {
        try
        {
            // Windows: use the processor identifier from the environment.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var regLine = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                return string.IsNullOrWhiteSpace(regLine) ? null : regLine.Trim();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Goes through RunCommandAsync, so a missing sysctl, or one that runs past the 800
                // ms limit, yields an empty string and therefore null.
                var line = await RunCommandAsync("sysctl", "-n machdep.cpu.brand_string", ct)
                    .ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (File.Exists("/proc/cpuinfo"))
                {
                    var lines = await File.ReadAllLinesAsync("/proc/cpuinfo", ct)
                        .ConfigureAwait(false);
                    foreach (var l in lines)
                    {
                        if (l.StartsWith("model name", StringComparison.OrdinalIgnoreCase))
                        {
                            var idx = l.IndexOf(':');
                            // Returns at the first model name line, e.g. "model name : X" gives
                            // "X"; a matching line with no colon returns null without scanning
                            // further.
                            return idx >= 0 ? l[(idx + 1)..].Trim() : null;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "CPU model lookup failed (non-critical)");
        }

        return null;
    }

    // ── Platform probes ─────────────────────────────────────────────────

    public static async Task<SystemMemoryInfo> ProbeMemoryGpuAsync(CancellationToken ct = default)
    {
        // Zero and the empty string stand for unknown: values a platform branch cannot fill stay
        // at these defaults, and a throw partway through returns whatever was already set.
        long totalRamMb = 0, availableRamMb = 0;
        long gpuTotalMb = 0, gpuFreeMb = 0;
        string gpuName = "";
        bool isGpuShared = false;

        try
        {
            var proc = System.Diagnostics.Process.GetCurrentProcess();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var memLine = await RunCommandAsync("sysctl", "-n hw.memsize", ct).ConfigureAwait(false);
                if (long.TryParse(memLine.Trim(), out var bytesTotal))
                {
                    // e.g. 17179869184 bytes gives 16384 MB.
                    totalRamMb = bytesTotal / (1024 * 1024);
                }

                // Apple GPU is unified memory — queried as part of system RAM
                var vmStat = await RunCommandAsync("vm_stat", "", ct).ConfigureAwait(false);
                // 16 KiB is used when the vm_stat header gives no page size.
                var pageSize = 16384L;
                long freePages = 0, inactivePages = 0;
                foreach (var line in vmStat.Split('\n'))
                {
                    // e.g. a header containing "page size of 4096 bytes" sets pageSize to 4096.
                    if (line.StartsWith("Mach Virtual Memory Statistics"))
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(line, @"page size of (\d+)");
                        if (m.Success && long.TryParse(m.Groups[1].Value, out var ps))
                            pageSize = ps;
                    }
                    else if (line.Contains("Pages free"))
                    {
                        freePages = ParseVmStatValue(line);
                    }
                    else if (line.Contains("Pages inactive"))
                    {
                        inactivePages = ParseVmStatValue(line);
                    }
                }
                // Free plus inactive pages count as available: 100000 free and 200000 inactive at
                // 16384 bytes make 4,915,200,000 bytes, which integer division turns into 4687 MB.
                availableRamMb = ((freePages + inactivePages) * pageSize) / (1024 * 1024);

                // Apple uses unified memory — no dedicated VRAM
                isGpuShared = true;
                // GpuTotalMb stays 0 here; only the name and the shared flag describe the GPU.
                gpuName = "Apple GPU (shared memory)";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var mem = await File.ReadAllTextAsync("/proc/meminfo", ct).ConfigureAwait(false);
                foreach (var line in mem.Split('\n'))
                {
                    // /proc/meminfo values are in kB, e.g. "MemTotal: 16318460 kB" gives 16318460
                    // / 1024 = 15935 MB; a missing line leaves its figure at 0.
                    if (line.StartsWith("MemTotal:"))
                        totalRamMb = ParseMeminfoKb(line) / 1024;
                    else if (line.StartsWith("MemAvailable:"))
                        availableRamMb = ParseMeminfoKb(line) / 1024;
                }
            }
            else
            {
                // Windows: GC-reported available memory, minus the current
                // process working set for the available figure.
                var gcInfo = GC.GetGCMemoryInfo();
                // This is the memory the GC treats as available, which can be lower than physical
                // RAM when a memory limit applies.
                totalRamMb = gcInfo.TotalAvailableMemoryBytes / (1024 * 1024);
                // e.g. 16384 MB available and a working set of 300 MB give 16084 MB.
                availableRamMb = (gcInfo.TotalAvailableMemoryBytes - proc.WorkingSet64) / (1024 * 1024);
            }

            // GPU detection (platform-specific gathering; macOS is already done)
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                (gpuName, gpuTotalMb) = ReadWindowsGpuFromRegistry();

                // Free VRAM is queried only when the registry found an adapter with memory whose
                // description contains NVIDIA, and only the first output line is parsed.
                if (gpuTotalMb > 0 && gpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                {
                    var nvidiaSmi = await RunCommandAsync("nvidia-smi",
                        "--query-gpu=memory.free --format=csv,noheader,nounits", ct)
                        .ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(nvidiaSmi) &&
                        long.TryParse(nvidiaSmi.Trim().Split('\n')[0].Trim(), out var freeMb))
                        gpuFreeMb = freeMb;
                }
            }
            else if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // One query returns name, total and free MiB for each GPU, e.g. "name, 10240,
                // 9800"; only the first line is parsed, and fewer than three comma fields leave
                // the defaults.
                var nvidiaSmi = await RunCommandAsync("nvidia-smi",
                    "--query-gpu=name,memory.total,memory.free --format=csv,noheader,nounits", ct)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(nvidiaSmi))
                {
                    var parts = nvidiaSmi.Trim().Split('\n')[0].Split(',');
                    if (parts.Length >= 3)
                    {
                        gpuName = parts[0].Trim();
                        if (long.TryParse(parts[1].Trim(), out var total)) gpuTotalMb = total;
                        if (long.TryParse(parts[2].Trim(), out var free)) gpuFreeMb = free;
                    }
                }
            }
        }
        catch
            { /* memory+GPU are best-effort */ }

        return new SystemMemoryInfo(totalRamMb, availableRamMb, gpuTotalMb, gpuFreeMb, gpuName, isGpuShared);
    }

    // 800 ms timeout for external commands (sysctl, vm_stat, nvidia-smi).
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Registry read for Windows GPU enumeration.
    /// Walks the display adapter class keys and picks the adapter with
    /// the largest reported VRAM.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static (string name, long totalMb) ReadWindowsGpuFromRegistry()
    {
        var gpuName = "";
        long gpuTotalMb = 0;
        try
        {
            // GUID_DEVCLASS_DISPLAY: {4d36e968-e325-11ce-bfc1-08002be10318}
            using var classKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // No display class key means no GPU data: an empty name and 0 MB.
            if (classKey == null) return (gpuName, gpuTotalMb);

            // The adapter with the largest VRAM wins; on a tie the earlier key stays, because only
            // a strictly larger value replaces it.
            foreach (var subKeyName in classKey.GetSubKeyNames())
            {
                // Adapter keys are numeric (0000, 0001, ...)
                if (!int.TryParse(subKeyName, out _)) continue;

                using var deviceKey = classKey.OpenSubKey(subKeyName);
                if (deviceKey == null) continue;

                var memSizeObj = deviceKey.GetValue("HardwareInformation.qwMemorySize");
                // Only a QWORD value (boxed as long) counts; other value types and non-positive
                // sizes are skipped. e.g. 8589934592 bytes gives 8192 MB.
                if (memSizeObj is long memBytes && memBytes > 0)
                {
                    var candidateMb = memBytes / (1024 * 1024);
                    if (candidateMb > gpuTotalMb)
                    {
                        gpuTotalMb = candidateMb;
                        // A missing DriverDesc leaves an empty name, which CollectAsync turns into
                        // null.
                        gpuName = deviceKey.GetValue("DriverDesc")?.ToString()
                            ?? "";
                    }
                }
            }
        }
        catch { /* registry access denied — silent degrade */ }
        return (gpuName, gpuTotalMb);
    }

    private static long ParseVmStatValue(string line)
    {
        // Takes the first number after a colon, e.g. "Pages free: 123456." gives 123456; no match
        // or an overflowing value gives 0.
        var match = System.Text.RegularExpressions.Regex.Match(line, @":\s*(\d+)");
        return match.Success && long.TryParse(match.Groups[1].Value, out var val) ? val : 0;
    }

    private static long ParseMeminfoKb(string line)
    {
        // Takes the first run of digits anywhere in the line, which works because the MemTotal and
        // MemAvailable keys contain no digits.
        var match = System.Text.RegularExpressions.Regex.Match(line, @"(\d+)");
        return match.Success && long.TryParse(match.Groups[1].Value, out var val) ? val : 0;
    }

    /// <summary>
    /// Never throws: a failed start, a null process, a timeout, cancellation or any other exception
    /// all return an empty string.
    /// </summary>
    private static async Task<string> RunCommandAsync(string command, string arguments, CancellationToken ct)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(command, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return "";
            // Linked, so either the caller's token or the 800 ms limit cancels both the read and
            // the wait.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(CommandTimeout);

            try
            {
                // The read starts before the exit wait so the output pipe keeps draining; a child
                // that fills the pipe buffer would otherwise block and never exit.
                var readTask = proc.StandardOutput.ReadToEndAsync(timeoutCts.Token);
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
                return await readTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Timeout or caller cancellation — kill and return empty.
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
                // Any partial output from the killed process is discarded.
                return "";
            }
        }
        catch { return ""; }
    }
}
