using System.Diagnostics;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IAppManagementService"/>. An app is named by its executable
/// ("notepad" or "notepad.exe"), the identifier <see cref="GetFocusedAppIdentifier"/> returns; opening
/// also accepts a path, URI or App Paths name through the shell.
/// </summary>
public class WindowsAppManagementService : IAppManagementService
{
    private const int SW_MINIMIZE = 6, SW_RESTORE = 9;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);

    private readonly ILogger<WindowsAppManagementService> _logger;

    public WindowsAppManagementService(ILogger<WindowsAppManagementService> logger)
    {
        _logger = logger;
    }

    public Task OpenAsync(string appIdentifier)
    {
        _logger.LogInformation("Opening app: {App}", appIdentifier);
        Process.Start(new ProcessStartInfo(appIdentifier) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    public Task CloseAsync(string appIdentifier) => ForEachWindow(appIdentifier, p => p.CloseMainWindow());

    public Task ForceCloseAsync(string appIdentifier) => ForEachWindow(appIdentifier, p => p.Kill(), windowsOnly: false);

    public Task BringToFrontAsync(string appIdentifier) => ForEachWindow(appIdentifier, p =>
    {
        if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, SW_RESTORE);
        SetForegroundWindow(p.MainWindowHandle);
    }, firstOnly: true);

    public Task SendToBackAsync(string appIdentifier) => ForEachWindow(appIdentifier, p =>
        SetWindowPos(p.MainWindowHandle, 1 /* HWND_BOTTOM */, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE));

    public Task HideAsync(string appIdentifier) => ForEachWindow(appIdentifier, p => ShowWindow(p.MainWindowHandle, SW_MINIMIZE));

    public string GetFocusedAppIdentifier()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            return "";
        }
    }

    private Task ForEachWindow(string appIdentifier, Action<Process> action, bool windowsOnly = true, bool firstOnly = false)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appIdentifier));
        var handled = 0;
        foreach (var process in processes)
        {
            using (process)
            {
                if ((windowsOnly && process.MainWindowHandle == 0) || (firstOnly && handled > 0)) continue;
                try { action(process); handled++; }
                catch (Exception ex) { _logger.LogWarning(ex, "App action failed for {App} (pid {Pid})", appIdentifier, process.Id); }
            }
        }
        if (handled == 0) _logger.LogInformation("No window of {App} to act on", appIdentifier);
        return Task.CompletedTask;
    }
}
