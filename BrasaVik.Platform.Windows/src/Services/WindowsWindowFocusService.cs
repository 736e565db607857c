/*
 * Remembers which window was in the foreground and later gives focus back to it, so text can be
 * delivered to that window after transcription. CaptureCurrentWindow must run first, and
 * RestoreCapturedWindow consumes the stored handle, so a second restore without a new capture does
 * nothing. To restore, it temporarily joins this thread's input state with the threads of the
 * target window and the current foreground window so SetForegroundWindow can switch windows, then
 * detaches them and waits briefly.
 */
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IWindowFocusService"/>.
///
/// Uses <c>SetForegroundWindow</c> with temporary thread-input attachment to bring the
/// captured window back to the foreground after transcription.
/// </summary>
public class WindowsWindowFocusService : IWindowFocusService
{
    private readonly ILogger<WindowsWindowFocusService> _logger;
    /// <summary>
    /// Zero means nothing is pending; capture sets this field and every restore clears it at its
    /// start.
    /// </summary>
    private nint _capturedHwnd;

    public WindowsWindowFocusService(ILogger<WindowsWindowFocusService> logger)
    {
        _logger = logger;
    }

    public void CaptureCurrentWindow()
    {
        // This may be zero when no window is in the foreground, and the later restore then returns
        // at once.
        _capturedHwnd = GetForegroundWindow();
        _logger.LogDebug("WindowFocus CAPTURE: HWND=0x{Hwnd:X}", _capturedHwnd.ToInt64());
    }

    public void RestoreCapturedWindow()
    {
        var hwnd = _capturedHwnd;
        // The field is cleared before any check so each capture is restored at most once, even if
        // the restore below fails.
        _capturedHwnd = nint.Zero;

        if (hwnd == nint.Zero)
            return;

        // The window may have been closed since capture, which leaves a stale handle.
        if (!IsWindow(hwnd))
        {
            _logger.LogDebug("WindowFocus RESTORE: captured window no longer valid — skipping");
            return;
        }

        try
        {
            var currentFg = GetForegroundWindow();
            if (currentFg == hwnd)
                return; // already there

            var myThread = GetCurrentThreadId();
            var targetThread = GetWindowThreadProcessId(hwnd, out _);
            var currentThread = currentFg != nint.Zero
                ? GetWindowThreadProcessId(currentFg, out _)
                : 0;

            // Our own thread is skipped, and short-circuiting means AttachThreadInput runs only
            // when it is needed; the flag records whether a detach is due. For example, if
            // targetThread equals myThread, attachedTarget is false and nothing is detached later.
            var attachedTarget = targetThread != 0 && targetThread != myThread && AttachThreadInput(myThread, targetThread, true);
            // The foreground thread is skipped when it is ours or already attached as the target,
            // which avoids attaching the same thread twice.
            var attachedCurrent = currentThread != 0 && currentThread != myThread && currentThread != targetThread && AttachThreadInput(myThread, currentThread, true);

            try
            {
                if (IsIconic(hwnd))
                    ShowWindow(hwnd, SW_RESTORE);

                SetForegroundWindow(hwnd);
                BringWindowToTop(hwnd);
            }
            finally
            {
                // Detaching in finally keeps the input states from staying joined if a call above
                // throws.
                if (attachedTarget)
                    AttachThreadInput(myThread, targetThread, false);
                if (attachedCurrent)
                    AttachThreadInput(myThread, currentThread, false);
            }

            // Give the focus change a short, bounded moment to settle before
            // text injection. WinForms/WPF and hosted editors can reject or
            // delay synthetic input if it arrives during the foreground switch.
            Thread.Sleep(FocusSettleMs);

            _logger.LogDebug("WindowFocus RESTORE: set foreground to HWND=0x{Hwnd:X}", hwnd.ToInt64());
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so the caller can still go on with text delivery.
            _logger.LogWarning(ex, "WindowFocus RESTORE failed for HWND=0x{Hwnd:X}", hwnd.ToInt64());
        }
    }

    // P/Invokes

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private const int SW_RESTORE = 9;
    /// <summary>
    /// This adds 40 ms to every restore that actually switches windows.
    /// </summary>
    private const int FocusSettleMs = 40;
}
