using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Context;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;
using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Harvests context information from the frontmost macOS application
/// using Objective-C runtime and Accessibility API.
/// </summary>
public class MacOSContextHarvester : IContextHarvester
{
    private readonly ILogger<MacOSContextHarvester> _logger;

    // Lazy-resolved CFString constants for AX attributes
    private static readonly Lazy<nint> FocusedElementAttr = new(() => HIServices.CreateCFString("AXFocusedUIElement"));
    /// <summary>
    /// Each CFString is created on first use and kept for the process lifetime. None is ever
    /// released, so passing .Value into AX calls never hands over ownership.
    /// </summary>
    private static readonly Lazy<nint> FocusedWindowAttr = new(() => HIServices.CreateCFString("AXFocusedWindow"));
    private static readonly Lazy<nint> MainWindowAttr = new(() => HIServices.CreateCFString("AXMainWindow"));
    private static readonly Lazy<nint> SelectedTextAttr = new(() => HIServices.CreateCFString("AXSelectedText"));
    private static readonly Lazy<nint> ValueAttr = new(() => HIServices.CreateCFString("AXValue"));
    private static readonly Lazy<nint> SelectedTextRangeAttr = new(() => HIServices.CreateCFString("AXSelectedTextRange"));
    private static readonly Lazy<nint> RoleAttr = new(() => HIServices.CreateCFString("AXRole"));
    private static readonly Lazy<nint> TitleAttr = new(() => HIServices.CreateCFString("AXTitle"));
    private static readonly Lazy<nint> WindowAttr = new(() => HIServices.CreateCFString("AXWindow"));

    public MacOSContextHarvester(ILogger<MacOSContextHarvester> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// This never throws. It returns null only when an exception escapes the body. Without
    /// accessibility permission it still returns a context, with app name and bundle but null AX
    /// fields.
    /// </summary>
    public Task<AppContext?> GetCurrentContextAsync()
    {
        try
        {
            // pid is 0 when there is no frontmost app or the lookup failed, and every app-element
            // path below is skipped for pid <= 0.
            var (appName, bundleId, pid) = GetFrontmostApp();

            // Window title and focused element (requires accessibility permission)
            string? windowTitle = null;
            string? selectedText = null;
            string? focusedRole = null;
            char? charBeforeCursor = null;

            // Capture AX trust status once per harvest.
            // When not trusted the AX IPC calls still return structurally-valid
            // AXErrorSuccess responses but with null contents.
            // Guard each AX call with this check so we emit an honest diagnostic
            // rather than a misleading apiSignal from null-passthroughs.
            bool axTrusted = HIServices.AXIsProcessTrusted();

            if (axTrusted)
            {
                // Try AXFocusedWindow → AXTitle via app element (more reliable than system-wide query)
                if (pid > 0)
                {
                    // The app-element title takes priority; the focused element's window title
                    // fills in only when this is null or empty.
                    windowTitle = GetWindowTitleViaAppElement(pid);
                }

                // Also grab focused element info in one call
                var focusedInfo = GetFocusedElementInfo(pid);
                
                // Fallback: if app-element path returned null, use the focused-element window title
                if (string.IsNullOrEmpty(windowTitle) && !string.IsNullOrEmpty(focusedInfo.WindowTitle))
                {
                    windowTitle = focusedInfo.WindowTitle;
                    _logger.LogDebug("Used focused-element fallback for window title: '{Title}'", windowTitle);
                }
                
                selectedText = focusedInfo.SelectedText;
                focusedRole = focusedInfo.Role;
                charBeforeCursor = focusedInfo.CharBeforeCursor;
            }
            else
            {
                _logger.LogWarning("Accessibility permission not granted — window title will be null. Grant access in System Settings > Privacy & Security > Accessibility");
            }

            var context = new AppContext(
                ActiveAppName: appName,
                WindowTitle: windowTitle,
                SelectedText: selectedText,
                BundleIdOrProcessName: bundleId,
                FocusedElementRole: focusedRole,
                CharBeforeCursor: charBeforeCursor);

            // Only the presence of selected text is logged, never its content.
            _logger.LogInformation(
                "macOS context harvested: App={App}, Bundle={Bundle}, Window={Window}, HasSelectedText={HasText}, Role={Role}, CharBefore={CharBefore}",
                appName, bundleId, windowTitle, selectedText != null, focusedRole,
                charBeforeCursor.HasValue ? $"'{charBeforeCursor.Value}'" : "(null)");

            return Task.FromResult<AppContext?>(context);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to harvest macOS context");
            return Task.FromResult<AppContext?>(null); // Expected fallback for context harvesting - not all apps provide context
        }
    }

    #region Frontmost App via NSWorkspace

    /// <summary>
    /// Returns (null, null, 0) when there is no frontmost app or any call throws.
    /// </summary>
    private (string? AppName, string? BundleId, int Pid) GetFrontmostApp()
    {
        try
        {
            // NSWorkspace.shared.frontmostApplication
            var nsWorkspaceClass = HIServices.objc_getClass("NSWorkspace");
            var sharedWorkspaceSel = HIServices.sel_registerName("sharedWorkspace");
            // These accessors do not start with alloc, new or copy, so the returned objects are
            // not owned and are not released here.
            var workspace = HIServices.objc_msgSend(nsWorkspaceClass, sharedWorkspaceSel);

            var frontmostAppSel = HIServices.sel_registerName("frontmostApplication");
            var app = HIServices.objc_msgSend(workspace, frontmostAppSel);

            if (app == nint.Zero)
                return (null, null, 0);

            // localizedName
            var localizedNameSel = HIServices.sel_registerName("localizedName");
            var namePtr = HIServices.objc_msgSend(app, localizedNameSel);
            // NSString is toll-free bridged to CFString, so the NSString pointer is read directly
            // as a CFString.
            var appName = HIServices.CFStringToString(namePtr);

            // bundleIdentifier
            var bundleIdSel = HIServices.sel_registerName("bundleIdentifier");
            var bundlePtr = HIServices.objc_msgSend(app, bundleIdSel);
            var bundleId = HIServices.CFStringToString(bundlePtr);

            // processIdentifier
            var pidSel = HIServices.sel_registerName("processIdentifier");
            var pidPtr = HIServices.objc_msgSend(app, pidSel);
            // processIdentifier returns a 32-bit pid_t in the return register; it is read through
            // the nint-returning objc_msgSend and narrowed to int.
            var pid = (int)pidPtr.ToInt64();

            return (appName, bundleId, pid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get frontmost application info");
            return (null, null, 0);
        }
    }

    #endregion

    #region Window Title via App Element

    /// <summary>
    /// Gets window title by creating an AXUIElement for the app and querying AXFocusedWindow → AXTitle.
    /// More reliable than system-wide focused element query for window titles.
    /// </summary>
    private string? GetWindowTitleViaAppElement(int pid)
    {
        var appElement = nint.Zero;
        try
        {
            // The element comes from a Create call, so it is owned here and released in finally.
            appElement = HIServices.AXUIElementCreateApplication(pid);
            if (appElement == nint.Zero)
            {
                _logger.LogDebug("AXUIElementCreateApplication returned null for PID {Pid}", pid);
                return null;
            }

            // Try AXFocusedWindow first (the window the user is actually interacting with)
            var windowTitle = GetWindowTitleFromAttribute(appElement, FocusedWindowAttr.Value, "AXFocusedWindow");
            // An empty title counts as missing, so AXMainWindow still gets a try.
            if (!string.IsNullOrEmpty(windowTitle)) return windowTitle;

            // Fallback: AXMainWindow
            windowTitle = GetWindowTitleFromAttribute(appElement, MainWindowAttr.Value, "AXMainWindow");
            if (!string.IsNullOrEmpty(windowTitle)) return windowTitle;

            _logger.LogDebug("No window title from app element for PID {Pid}", pid);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get window title via app element for PID {Pid}", pid);
            return null;
        }
        finally
        {
            if (appElement != nint.Zero) HIServices.CFRelease(appElement);
        }
    }

    /// <summary>
    /// Returns null on an AX error, when there is no window, or when the window has no title. The
    /// copied window is owned and released after its title is read.
    /// </summary>
    private string? GetWindowTitleFromAttribute(nint appElement, nint windowAttribute, string attrName)
    {
        var axError = HIServices.AXUIElementCopyAttributeValue(appElement, windowAttribute, out var window);
        if (axError != HIServices.kAXErrorSuccess || window == nint.Zero) return null;

        try
        {
            var title = GetStringAttribute(window, TitleAttr.Value);
            if (!string.IsNullOrEmpty(title))
            {
                _logger.LogDebug("Window title from {Attr}: '{Title}'", attrName, title);
            }
            return title;
        }
        finally
        {
            HIServices.CFRelease(window);
        }
    }

    #endregion

    #region Focused Element (System-Wide + Fallback)

    /// <summary>
    /// The four fields are null independently. All four are null when no focused element is found.
    /// The system-wide query runs first, and the app element is tried only for pid &gt; 0.
    /// </summary>
    private (string? WindowTitle, string? SelectedText, string? Role, char? CharBeforeCursor) GetFocusedElementInfo(int pid)
    {
        var systemWide = nint.Zero;
        var appElement = nint.Zero;
        try
        {
            systemWide = HIServices.AXUIElementCreateSystemWide();
            if (systemWide == nint.Zero) return (null, null, null, null);

            int axError = HIServices.AXUIElementCopyAttributeValue(
                systemWide, FocusedElementAttr.Value, out nint focusedElement);

            if (axError != HIServices.kAXErrorSuccess || focusedElement == nint.Zero)
            {
                // System-wide query failed — try app-element path
                if (pid > 0)
                {
                    _logger.LogDebug("System-wide focused element failed (AXError={Error}), trying app element for PID {Pid}", axError, pid);
                    // This is kept in the outer variable so the outer finally releases it on every
                    // exit.
                    appElement = HIServices.AXUIElementCreateApplication(pid);
                    if (appElement != nint.Zero)
                    {
                        axError = HIServices.AXUIElementCopyAttributeValue(
                            appElement, FocusedElementAttr.Value, out focusedElement);
                    }
                }
            }

            // This is checked again because both paths can fail. When pid <= 0, the system-wide
            // error is the one that stands.
            if (axError != HIServices.kAXErrorSuccess || focusedElement == nint.Zero)
            {
                _logger.LogDebug("No focused element found from system-wide or app element (AXError={Error})", axError);
                return (null, null, null, null);
            }

            try
            {
                var selectedText = GetStringAttribute(focusedElement, SelectedTextAttr.Value);
                var role = GetStringAttribute(focusedElement, RoleAttr.Value);

                // Try to get window title from the focused element
                string? windowTitle = null;
                // The focused element's own AXWindow can differ from the app's AXFocusedWindow;
                // its title is used only as a fallback by the caller.
                var windowErr = HIServices.AXUIElementCopyAttributeValue(
                    focusedElement, WindowAttr.Value, out var windowElement);
                if (windowErr == HIServices.kAXErrorSuccess && windowElement != nint.Zero)
                {
                    try { windowTitle = GetStringAttribute(windowElement, TitleAttr.Value); }
                    finally { HIServices.CFRelease(windowElement); }
                }

                // Get character before cursor for UIA-like precise insertion decisions
                var charBeforeCursor = GetCharBeforeCursor(focusedElement);

                return (windowTitle, selectedText, role, charBeforeCursor);
            }
            finally
            {
                // focusedElement came from a Copy call on either path, so it is owned here.
                HIServices.CFRelease(focusedElement);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Focused element query failed");
            return (null, null, null, null);
        }
        finally
        {
            if (systemWide != nint.Zero) HIServices.CFRelease(systemWide);
            if (appElement != nint.Zero) HIServices.CFRelease(appElement);
        }
    }

    /// <summary>
    /// Gets the character immediately before the cursor position in the focused text field.
    /// Uses AXSelectedTextRange to find the cursor position and AXValue to read the text.
    /// </summary>
    private char? GetCharBeforeCursor(nint focusedElement)
    {
        var rangeRef = nint.Zero;
        var valueRef = nint.Zero;
        try
        {
            // Get AXSelectedTextRange (returns an AXValueRef wrapping a CFRange)
            int axError = HIServices.AXUIElementCopyAttributeValue(
                focusedElement, SelectedTextRangeAttr.Value, out rangeRef);
            if (axError != HIServices.kAXErrorSuccess || rangeRef == nint.Zero)
                return null;

            // Extract CFRange from AXValueRef
            if (!HIServices.AXValueGetValue(rangeRef, 4 /* kAXValueTypeCFRange */, out var cfRange))
                return null;

            // Get the full value text to find char at cursor-1
            axError = HIServices.AXUIElementCopyAttributeValue(
                focusedElement, ValueAttr.Value, out valueRef);
            // length is in UTF-16 units and is 0 when AXValue is missing. valueRef is released in
            // finally on every return below.
            int length = axError == HIServices.kAXErrorSuccess && valueRef != nint.Zero
                ? HIServices.CFStringGetLength(valueRef)
                : 0;

            // If cursor is at position 0 (beginning of text), no char before
            if (cfRange.Location <= 0) return null;

            // Only do this for reasonably sized fields (avoid huge documents)
            if (length <= 0 || length > 100_000) return null;

            // This is reached only for values of 1 to 100,000 UTF-16 units, so large documents are
            // never copied into a managed string.
            var text = HIServices.CFStringToString(valueRef);
            if (string.IsNullOrEmpty(text)) return null;

            // Location is the selection start in UTF-16 units, the same indexing as a C# string. A
            // caret at 5 gives index 4. With a selection, this is the character before the
            // selection start.
            int charIndex = (int)cfRange.Location - 1;
            // This bounds check covers a range location beyond the value text's length.
            if (charIndex >= 0 && charIndex < text.Length)
                return text[charIndex];

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get char before cursor");
            return null;
        }
        finally
        {
            if (rangeRef != nint.Zero) HIServices.CFRelease(rangeRef);
            if (valueRef != nint.Zero) HIServices.CFRelease(valueRef);
        }
    }

    /// <summary>
    /// Checks whether the currently focused UI element is likely to accept text injection.
    /// Uses AXRole: text inputs (AXTextField, AXTextArea, AXComboBox, AXSearchField, AXWebArea,
    /// AXCell, AXStaticText) accept injection; buttons, images and other roles do not.
    /// Returns true (assume injectable) when accessibility permission is unavailable.
    /// </summary>
    public Task<bool> CanFocusedElementReceiveTextAsync()
    {
        // Every failure path answers true, except when no focused element is found and the bundle
        // id is also missing.
        try
        {
            if (!HIServices.AXIsProcessTrusted())
            {
                // Without Accessibility permission we cannot query the element —
                // assume it's injectable and let the paste attempt decide.
                return Task.FromResult(true);
            }

            // systemWide is released in the inner finally.
            var systemWide = HIServices.AXUIElementCreateSystemWide();
            if (systemWide == nint.Zero)
                return Task.FromResult(true); // Can't query — assume injectable

            try
            {
                // Get frontmost app for potential fallback
                var (_, bundleId, pid) = GetFrontmostApp();

                int axError = HIServices.AXUIElementCopyAttributeValue(
                    systemWide, FocusedElementAttr.Value, out var focused);

                nint appElement = nint.Zero;
                if (axError != HIServices.kAXErrorSuccess || focused == nint.Zero)
                {
                    // System-wide failed — try app element
                    if (pid > 0)
                    {
                        appElement = HIServices.AXUIElementCreateApplication(pid);
                        if (appElement != nint.Zero)
                        {
                            axError = HIServices.AXUIElementCopyAttributeValue(
                                appElement, FocusedElementAttr.Value, out focused);
                        }
                    }
                }

                // If both paths failed, decide by whether the frontmost app is known — many apps
                // (e.g. Electron) don't expose AXFocusedUIElement through the old AX API
                if (axError != HIServices.kAXErrorSuccess || focused == nint.Zero)
                {
                    // This early return bypasses the finally below, so the app element is released
                    // here.
                    if (appElement != nint.Zero) HIServices.CFRelease(appElement);
                    // If we know the frontmost app (bundle identity), it's likely injectable
                    // — hotkey-triggered, suggest path, or clipboard injection would work.
                    // If no bundle at all, truly unknown — assume not injectable.
                    bool result = !string.IsNullOrEmpty(bundleId);
                    _logger.LogDebug("CanFocusedElementReceiveText: no focused element (AXError={Error}, bundle={Bundle}) — {Decision}",
                        axError, bundleId ?? "(null)", result ? "injectable (known app)" : "not injectable (no bundle)");
                    return Task.FromResult(result);
                }

                try
                {
                    var role = GetStringAttribute(focused, RoleAttr.Value);
                    _logger.LogDebug("CanFocusedElementReceiveText: AXRole={Role}, bundle={Bundle}", role ?? "(null)", bundleId ?? "(null)");

                    // No role available (e.g. Electron apps) — assume injectable if the app is known
                    if (string.IsNullOrEmpty(role))
                        return Task.FromResult(!string.IsNullOrEmpty(bundleId));

                    // Matches are exact and case-sensitive. Any unlisted role, such as AXButton or
                    // AXImage, answers false.
                    bool injectable = role switch
                    {
                        "AXTextField" => true,
                        "AXTextArea" => true,
                        "AXComboBox" => true,
                        "AXSearchField" => true,
                        "AXWebArea" => true,
                        "AXCell" => true,         // Some text fields in Electron apps use AXCell
                        "AXStaticText" => true,   // Some Electron apps report input fields as AXStaticText
                        _ => false
                    };

                    return Task.FromResult(injectable);
                }
                finally
                {
                    // focused came from a Copy call on either path, so it is owned and released
                    // here.
                    HIServices.CFRelease(focused);
                    if (appElement != nint.Zero) HIServices.CFRelease(appElement);
                }
            }
            finally
            {
                HIServices.CFRelease(systemWide);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "CanFocusedElementReceiveText failed — assuming true");
            return Task.FromResult(true);
        }
    }

    #endregion

    #region CoreFoundation String Helpers

    /// <summary>
    /// Returns null on an AX error or a missing value. The copied value is owned and released after
    /// conversion.
    /// </summary>
    private static string? GetStringAttribute(nint element, nint attribute)
    {
        int axError = HIServices.AXUIElementCopyAttributeValue(element, attribute, out var valueRef);
        if (axError != HIServices.kAXErrorSuccess || valueRef == nint.Zero)
            return null;

        try
        {
            return HIServices.CFStringToString(valueRef);
        }
        finally
        {
            HIServices.CFRelease(valueRef);
        }
    }

    #endregion
}
