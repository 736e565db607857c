using System.Diagnostics;
using BrasaVik.Abstractions.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="ICrashEventProvider"/>: this app's "Application Error" (1000)
/// and "Application Hang" (1002) entries from the Application event log.
/// </summary>
public sealed class WindowsCrashEventProvider : ICrashEventProvider
{
    private const string AppToken = "brasavik";
    private readonly ILogger<WindowsCrashEventProvider> _logger;

    public WindowsCrashEventProvider(ILogger<WindowsCrashEventProvider> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<CrashEventInfo> GetRecentCrashes(int maxEvents, TimeSpan window)
    {
        var results = new List<CrashEventInfo>();
        if (maxEvents <= 0) return results;
        try
        {
            using var log = new EventLog("Application");
            var cutoff = DateTime.Now - window;
            // Entries are oldest first; walk back from the newest.
            for (var i = log.Entries.Count - 1; i >= 0 && results.Count < maxEvents; i--)
            {
                var entry = log.Entries[i];
                if (entry.TimeGenerated < cutoff) break;
                if (ToCrash(entry) is { } crash) results.Add(crash);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Crash events: reading the Application log failed");
        }
        return results;
    }

    /// <summary>Insertion strings: app, app version, app time, module, module version, module time, code, offset.</summary>
    private static CrashEventInfo? ToCrash(EventLogEntry entry)
    {
        var id = (int)(entry.InstanceId & 0xFFFF);
        var s = entry.ReplacementStrings ?? [];
        if (s.Length == 0 || !s[0].Contains(AppToken, StringComparison.OrdinalIgnoreCase)) return null;
        string? At(int i) => i < s.Length ? s[i] : null;
        return (entry.Source, id) switch
        {
            ("Application Error", 1000) => new CrashEventInfo
            {
                TimeUtc = entry.TimeGenerated.ToUniversalTime().ToString("O"), Source = entry.Source, EventId = id,
                FaultingModule = At(3), FaultingModuleVersion = At(4), ExceptionCode = At(6), FaultOffset = At(7),
            },
            ("Application Hang", 1002) => new CrashEventInfo
            {
                TimeUtc = entry.TimeGenerated.ToUniversalTime().ToString("O"), Source = entry.Source, EventId = id,
                TerminationReason = "Not Responding",
            },
            _ => null,
        };
    }
}
