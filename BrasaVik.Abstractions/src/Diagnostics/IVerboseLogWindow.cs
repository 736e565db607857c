namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// Lowers the log filter while a diagnostic view is open and streams formatted log lines to it;
/// disposing the handle restores the level.
/// </summary>
public interface IVerboseLogWindow
{
    IDisposable Open(Action<string> onLine);
}
