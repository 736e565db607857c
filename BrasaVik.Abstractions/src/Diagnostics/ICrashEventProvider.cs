namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// Recent crash reports of this app from the OS's own crash log, newest first.
/// </summary>
public interface ICrashEventProvider
{
    IReadOnlyList<CrashEventInfo> GetRecentCrashes(int maxEvents, TimeSpan window);
}
