using System.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Suspend/resume and lock/unlock from systemd-logind's D-Bus signals (PrepareForSleep, Session.Lock/Unlock), read from
/// <c>gdbus monitor</c> on the system bus. Without a system bus (a container) the events never fire.
/// </summary>
public sealed class LogindSleepWakeNotifier : ISleepWakeNotifier, IDisposable
{
    private readonly ILogger<LogindSleepWakeNotifier> _logger;
    private Process? _monitor;

    public event EventHandler? SystemWoke;
    public event EventHandler? SystemWillSleep;
    public event EventHandler? ScreenLocked;
    public event EventHandler? ScreenUnlocked;

    public LogindSleepWakeNotifier(ILogger<LogindSleepWakeNotifier> logger)
    {
        _logger = logger;
        try
        {
            _monitor = Process.Start(new ProcessStartInfo("gdbus", "monitor --system --dest org.freedesktop.login1")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            if (_monitor is null) return;
            _monitor.OutputDataReceived += (_, e) => OnLine(e.Data);
            _monitor.ErrorDataReceived += (_, e) => { if (e.Data is not null) _logger.LogDebug("gdbus: {Line}", e.Data); };
            _monitor.BeginOutputReadLine();
            _monitor.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "No logind monitor; sleep/wake events are off");
        }
    }

    internal void OnLine(string? line)
    {
        if (line is null) return;
        var handler = line switch
        {
            _ when line.Contains(".PrepareForSleep (true") => SystemWillSleep,
            _ when line.Contains(".PrepareForSleep (false") => SystemWoke,
            _ when line.Contains("login1.Session.Lock ") => ScreenLocked,
            _ when line.Contains("login1.Session.Unlock ") => ScreenUnlocked,
            _ => null,
        };
        handler?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        try { _monitor?.Kill(); } catch (InvalidOperationException) { }
        _monitor?.Dispose();
    }
}
