using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IElevatedHotkeyWatcher"/>. While an elevated window has
/// focus, UIPI keeps keys from this process's keyboard hook, so the activation hotkeys go dead.
/// This polls the async key state (which UIPI does not hide) for the watched combos and reports a
/// press made while the foreground is elevated.
/// </summary>
public sealed class WindowsElevatedHotkeyWatcher : IElevatedHotkeyWatcher, IDisposable
{
    private const int PollMs = 50;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private readonly IForegroundElevationProbe _probe;
    private readonly ILogger<WindowsElevatedHotkeyWatcher> _logger;
    private readonly Timer _timer;
    private volatile IReadOnlyList<HotkeyCombo> _combos = [];
    private HotkeyCombo? _held;

    public event Action<ForegroundInfo>? ElevatedActivationDetected;

    public WindowsElevatedHotkeyWatcher(IForegroundElevationProbe probe, ILogger<WindowsElevatedHotkeyWatcher> logger)
    {
        _probe = probe;
        _logger = logger;
        _timer = new Timer(_ => Poll());
    }

    public void SyncActivationHotkeys(IReadOnlyList<HotkeyCombo> combos)
    {
        _combos = combos.ToList();
        // No combos, no polling.
        _timer.Change(combos.Count == 0 ? Timeout.Infinite : PollMs, combos.Count == 0 ? Timeout.Infinite : PollMs);
    }

    private void Poll()
    {
        try
        {
            var pressed = _combos.FirstOrDefault(c => IsDown(WindowsVirtualKey(c.KeyCode)) && LiveModifiers() == c.Modifiers);
            var current = pressed == default ? (HotkeyCombo?)null : pressed;
            // One report per press: a held combo does not repeat.
            if (current is null || current == _held) { _held = current; return; }
            _held = current;

            var target = _probe.Classify();
            if (target.Level == ForegroundElevation.Elevated)
                ElevatedActivationDetected?.Invoke(target);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Elevated hotkey watcher poll failed");
        }
    }

    /// <summary>Stored key codes follow libuiohook, which matches Windows virtual keys except Enter and Delete.</summary>
    internal static int WindowsVirtualKey(int keyCode) => keyCode switch { 0x0A => 0x0D, 0x7F => 0x2E, _ => keyCode };

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private static ModifierKeys LiveModifiers() =>
        (IsDown(VK_CONTROL) ? ModifierKeys.Ctrl : 0) | (IsDown(VK_MENU) ? ModifierKeys.Alt : 0)
        | (IsDown(VK_SHIFT) ? ModifierKeys.Shift : 0) | (IsDown(VK_LWIN) || IsDown(VK_RWIN) ? ModifierKeys.Meta : 0);

    public void Dispose() => _timer.Dispose();
}
