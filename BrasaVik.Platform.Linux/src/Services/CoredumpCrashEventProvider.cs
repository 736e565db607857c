using System.Text.Json;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// This app's crashes from systemd-coredump's journal (<c>coredumpctl --json=short list</c>); empty where systemd-coredump
/// is not installed.
/// </summary>
public sealed class CoredumpCrashEventProvider : ICrashEventProvider
{
    private readonly ILogger<CoredumpCrashEventProvider> _logger;

    public CoredumpCrashEventProvider(ILogger<CoredumpCrashEventProvider> logger) => _logger = logger;

    public IReadOnlyList<CrashEventInfo> GetRecentCrashes(int maxEvents, TimeSpan window)
    {
        // Returns no events without running anything when nothing is requested or coredumpctl is
        // absent.
        if (maxEvents <= 0 || !Cli.Exists("coredumpctl")) return [];
        try
        {
            var since = DateTimeOffset.UtcNow - window;
            // The start time is written in UTC with an explicit zone, so it does not depend on the
            // local time zone.
            var r = Cli.Run("coredumpctl", "--json=short", "--no-pager", "--since=" + since.ToString("yyyy-MM-dd HH:mm:ss UTC"), "list");
            // Exit code 1 with no output means there are no matching entries.
            if (r.ExitCode != 0 || r.Output.Length == 0) return [];
            // "time" holds microseconds since the epoch, so dividing by 1000 gives the
            // milliseconds FromUnixTimeMilliseconds expects. Entries are kept only when the
            // executable's file name contains "brasavik", ignoring case.
            return JsonDocument.Parse(r.Output).RootElement.EnumerateArray()
                .Where(e => e.TryGetProperty("exe", out var exe) && Path.GetFileName(exe.GetString() ?? "").Contains("brasavik", StringComparison.OrdinalIgnoreCase))
                .Select(e => (Time: DateTimeOffset.FromUnixTimeMilliseconds(e.GetProperty("time").GetInt64() / 1000), Entry: e))
                .OrderByDescending(c => c.Time)
                .Take(maxEvents)
                .Select(c => new CrashEventInfo
                {
                    TimeUtc = c.Time.UtcDateTime.ToString("O"),
                    Source = "systemd-coredump",
                    ExceptionCode = c.Entry.TryGetProperty("sig", out var sig) ? "signal " + sig.GetRawText() : null,
                    FaultingModule = c.Entry.GetProperty("exe").GetString(),
                })
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A malformed list, a missing "time" or a value of the wrong JSON kind yields no
            // events instead of an exception.
            _logger.LogDebug(ex, "coredumpctl output could not be read");
            return [];
        }
    }
}
