namespace BrasaVik.Core.Diagnostics;

public interface IDiagnosticLogReader
{
    /// <summary>
    /// Returns up to maxLines recent log lines, optionally including debug information.
    /// </summary>
    IReadOnlyList<string> ReadRecent(int maxLines, bool includeDebugInfo);
    /// <summary>Recent watchdog/diagnostic events across log files (latest last).</summary>
    IReadOnlyList<string> ReadWatchdogEvents(int max);
}
