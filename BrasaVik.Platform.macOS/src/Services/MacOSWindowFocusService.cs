/*
 * Remembers the frontmost application's focused window and later brings that same window back to
 * the front. CaptureCurrentWindow gets the frontmost PID from NSWorkspace, asks the accessibility
 * API for that app's focused window, and stores the element, its title and the PID in fields.
 * RestoreCapturedWindow uses up those fields: it clears them before acting, raises the window,
 * activates the owning app, then compares focused-window titles to confirm the result, retrying
 * once. The service owns the stored element; a new capture releases the old one and a restore
 * releases it on every path.
 */
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Captures and restores the AX window element for the frontmost application on macOS.
/// Uses AXFocusedWindow captured at recording START, then restored at paste time via
/// AXRaise followed by reactivating the owning application.
///
/// Diagnostic logging at LogInformation level for capture, per-step results, and
/// final restore result so production logs are always visible.
/// </summary>
public class MacOSWindowFocusService : IWindowFocusService
{
    /// <summary>
    /// Each CFString name is created once, on first use, and kept for the life of the process, so
    /// the AX calls below can reuse it.
    /// </summary>
    private static readonly Lazy<nint> FocusedWindowAttr = new(() => HIServices.CreateCFString("AXFocusedWindow"));
    private static readonly Lazy<nint> TitleAttr = new(() => HIServices.CreateCFString("AXTitle"));
    private static readonly Lazy<nint> RaiseAction = new(() => HIServices.CreateCFString("AXRaise"));

    // NSApplicationActivationOptions.NSApplicationActivateIgnoringOtherApps (1 << 1)
    private const nint NSApplicationActivateIgnoringOtherApps = 2;

    private readonly ILogger<MacOSWindowFocusService> _logger;
    /// <summary>
    /// Retained reference from an AX Copy call, so this service must CFRelease it; zero means
    /// nothing is captured.
    /// </summary>
    private nint _capturedWindowElement;
    private string? _capturedWindowTitle;
    /// <summary>
    /// Zero means no capture; ActivateAppByPid and GetCurrentFocusedWindowTitle do nothing for PIDs
    /// of zero or less.
    /// </summary>
    private int _capturedAppPid;

    public MacOSWindowFocusService(ILogger<MacOSWindowFocusService> logger) => _logger = logger;

    public void CaptureCurrentWindow()
    {
        // Drops any earlier capture first, so if this capture fails a later restore finds nothing
        // rather than an old window.
        ReleaseCapturedWindow();
        try
        {
            if (!HIServices.AXIsProcessTrusted())
            {
                _logger.LogDebug("Accessibility not trusted — cannot capture window element");
                return;
            }

            var appPid = GetFrontmostAppPid();
            // GetFrontmostAppPid returns 0 when there is no frontmost application.
            if (appPid <= 0)
            {
                _logger.LogDebug("No frontmost app PID — cannot capture window");
                return;
            }

            var appElement = HIServices.AXUIElementCreateApplication(appPid);
            if (appElement == nint.Zero)
            {
                _logger.LogDebug("AXUIElementCreateApplication returned null for PID {Pid}", appPid);
                return;
            }

            try
            {
                // The window element comes back retained; on success it is kept rather than
                // released, and only the app element is released in the finally below.
                var error = HIServices.AXUIElementCopyAttributeValue(appElement, FocusedWindowAttr.Value, out var windowElement);
                if (error != 0 || windowElement == nint.Zero)
                {
                    _logger.LogDebug("AXFocusedWindow not available for PID {Pid} (AXError={Error})", appPid, error);
                    return;
                }

                // Ownership moves to the field here; ReleaseCapturedWindow or
                // RestoreCapturedWindow later releases it.
                _capturedWindowElement = windowElement;
                _capturedAppPid = appPid;
                // The title is used only for logging and for checking the restore; it may be null.
                _capturedWindowTitle = GetWindowTitle(windowElement);
                _logger.LogInformation("WindowFocus CAPTURE: PID={Pid}, Window=\"{Title}\", Element=0x{Element:X}",
                    appPid, _capturedWindowTitle ?? "(null)", windowElement.ToInt64());
            }
            finally
            {
                HIServices.CFRelease(appElement);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to capture current window element");
        }
    }

    public void RestoreCapturedWindow()
    {
        var windowElement = _capturedWindowElement;
        if (windowElement == nint.Zero)
        {
            _logger.LogWarning("WindowFocus RESTORE: no captured window element — skipping");
            return;
        }

        // Fields are cleared before any work, so one capture serves one restore; a second restore
        // without a new capture logs and skips. From here the local variable owns the reference
        // that the finally releases.
        _capturedWindowElement = nint.Zero;
        var capturedTitle = _capturedWindowTitle;
        var capturedPid = _capturedAppPid;
        _capturedWindowTitle = null;
        _capturedAppPid = 0;

        try
        {
            // ---- DIAGNOSTIC: compare current focused window vs captured ----
            var currentTitle = GetCurrentFocusedWindowTitle(capturedPid);
            // Ordinal comparison in which two nulls are equal, so windows without titles always
            // count as matching, both here and in the checks after raising.
            var isMismatch = !string.Equals(capturedTitle, currentTitle, StringComparison.Ordinal);
            _logger.LogInformation(
                "WindowFocus RESTORE: CapturedWindow=\"{CapturedTitle}\" | CurrentFocused=\"{CurrentTitle}\" | Mismatch={Mismatch} | PID={Pid} | Element=0x{Element:X}",
                capturedTitle ?? "(null)", currentTitle ?? "(null)", isMismatch, capturedPid, windowElement.ToInt64());

            // A nonzero AXError ends the restore early; the finally still releases the element.
            var raiseResult = HIServices.AXUIElementPerformAction(windowElement, RaiseAction.Value);
            if (raiseResult != 0)
            {
                _logger.LogWarning("WindowFocus RAISE FAILED: AXError={Error} for \"{Title}\" — window may have been closed",
                    raiseResult, capturedTitle ?? "(null)");
                return;
            }

            // AXRaise alone doesn't guarantee the correct window gets focus,
            // so the owning application is activated as well.
            ActivateAppByPid(capturedPid);
            // Short pause so the activation takes effect before the focused window is read again;
            // the retry waits 80 ms.
            Thread.Sleep(50);

            var resultTitle = GetCurrentFocusedWindowTitle(capturedPid);
            if (string.Equals(capturedTitle, resultTitle, StringComparison.Ordinal))
            {
                _logger.LogInformation("WindowFocus RAISE+REACTIVATE OK: \"{Title}\" confirmed (wasMismatch={Mismatch})",
                    capturedTitle ?? "(null)", isMismatch);
            }
            else
            {
                _logger.LogWarning("WindowFocus RAISE+REACTIVATE: still wrong — \"{Target}\" expected, got \"{Current}\". Retrying...",
                    capturedTitle ?? "(null)", resultTitle ?? "(null)");
                // A single retry whose raise result is ignored; its outcome is only logged.
                HIServices.AXUIElementPerformAction(windowElement, RaiseAction.Value);
                ActivateAppByPid(capturedPid);
                Thread.Sleep(80);
                var retryTitle = GetCurrentFocusedWindowTitle(capturedPid);
                var retryMatch = string.Equals(capturedTitle, retryTitle, StringComparison.Ordinal);
                _logger.LogInformation("WindowFocus RETRY: \"{Target}\" {Result} (current=\"{Current}\")",
                    capturedTitle ?? "(null)", retryMatch ? "confirmed" : "STILL WRONG", retryTitle ?? "(null)");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WindowFocus RESTORE failed for \"{Title}\"", capturedTitle ?? "(null)");
        }
        finally
        {
            // Releases the reference taken over from CaptureCurrentWindow on every path, including
            // early returns and exceptions.
            HIServices.CFRelease(windowElement);
        }
    }

    // ---- AX helpers ----

    private static string? GetWindowTitle(nint windowElement)
    {
        if (windowElement == nint.Zero) return null;
        // The title is copied, converted to a managed string, and then released.
        var error = HIServices.AXUIElementCopyAttributeValue(windowElement, TitleAttr.Value, out var titleRef);
        if (error != 0 || titleRef == nint.Zero) return null;
        try { return HIServices.CFStringToString(titleRef); }
        finally { HIServices.CFRelease(titleRef); }
    }

    /// <summary>
    /// Builds its own app and window references and releases both; returns null for a PID of zero
    /// or less, or on any AX failure.
    /// </summary>
    private static string? GetCurrentFocusedWindowTitle(int pid)
    {
        if (pid <= 0) return null;
        var appElement = HIServices.AXUIElementCreateApplication(pid);
        if (appElement == nint.Zero) return null;
        try
        {
            var err = HIServices.AXUIElementCopyAttributeValue(appElement, FocusedWindowAttr.Value, out var windowElement);
            if (err != 0 || windowElement == nint.Zero) return null;
            try { return GetWindowTitle(windowElement); }
            finally { HIServices.CFRelease(windowElement); }
        }
        finally { HIServices.CFRelease(appElement); }
    }

    /// <summary>
    /// Clears the field before releasing, so a later call cannot release the same element twice.
    /// </summary>
    private void ReleaseCapturedWindow()
    {
        var wasElement = _capturedWindowElement;
        _capturedWindowElement = nint.Zero;
        if (wasElement != nint.Zero) HIServices.CFRelease(wasElement);
    }

    // ---- Reactivation: use NSRunningApplication.activateWithOptions ----
    // ActivateAppByPid calls NSRunningApplication.activateWithOptions with
    // NSApplicationActivateIgnoringOtherApps for the captured application.

    private void ActivateAppByPid(int pid)
    {
        if (pid <= 0) return;
        try
        {
            var nsRunningAppClass = HIServices.objc_getClass("NSRunningApplication");
            var selRunningAppWithPid = HIServices.sel_registerName("runningApplicationWithProcessIdentifier:");
            // A nil result means no running application has this PID, and activation is skipped.
            var nsRunningApp = HIServices.objc_msgSend_int(nsRunningAppClass, selRunningAppWithPid, pid);
            if (nsRunningApp == nint.Zero) return;
            var selActivate = HIServices.sel_registerName("activateWithOptions:");
            // Passes the flag value 2 declared above to activateWithOptions:.
            HIServices.objc_msgSend_void_nint(nsRunningApp, selActivate, NSApplicationActivateIgnoringOtherApps);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "ActivateAppByPid failed for PID {Pid}", pid); }
    }

    /// <summary>
    /// Chains sharedWorkspace, frontmostApplication and processIdentifier through objc_msgSend,
    /// then narrows the pointer-sized result to int; returns 0 when there is no frontmost
    /// application.
    /// </summary>
    private static int GetFrontmostAppPid()
    {
        var nsWorkspaceClass = HIServices.objc_getClass("NSWorkspace");
        var selSharedWorkspace = HIServices.sel_registerName("sharedWorkspace");
        var selFrontmostApp = HIServices.sel_registerName("frontmostApplication");
        var selProcessIdentifier = HIServices.sel_registerName("processIdentifier");
        var workspace = HIServices.objc_msgSend(nsWorkspaceClass, selSharedWorkspace);
        var frontApp = HIServices.objc_msgSend(workspace, selFrontmostApp);
        if (frontApp == nint.Zero) return 0;
        return (int)HIServices.objc_msgSend(frontApp, selProcessIdentifier).ToInt64();
    }
}
