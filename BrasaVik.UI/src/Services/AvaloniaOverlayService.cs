using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Settings;
using BrasaVik.Core.Audio;
using BrasaVik.UI.Positioning;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.Views;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.Services;

/// <summary>
/// Avalonia-native implementation of IOverlayService.
/// </summary>
public class AvaloniaOverlayService : IOverlayService
{
    private readonly ILogger<AvaloniaOverlayService> _logger;
    private readonly ISettingsService _settingsService;
    private readonly ICursorPositionProvider? _cursorPositionProvider;
    private readonly IWorkspaceService? _workspaceService;
    private readonly IPreferredLanguageService? _preferredLanguageService;
    private readonly IWindowFocusService? _windowFocusService;
    private readonly IClipboardService? _clipboardService;
    private readonly IPipelineWatchdog? _watchdog;
    private readonly IDiagnosticTimeline? _diag;
    private readonly IAudioDeviceEnumerator? _audioDeviceEnumerator;
    private ListeningOverlayWindow? _window;
    private ListeningOverlayViewModel? _viewModel;
    private volatile bool _isVisible;
    private volatile bool _isOverlayActive;
    private int _previousAppPid;
    private int _showGeneration;
    private Task? _workspacesLoadTask;
    private Task? _languagesLoadTask;
    // Timestamp of the most recent Show() — used by the CancelRequested handler to ignore
    // stale cancel events when a rapid hotkey re-press re-shows the overlay.
    private DateTime _showTimestamp = DateTime.MinValue;
    private static readonly TimeSpan CancelGuardWindow = TimeSpan.FromMilliseconds(500);

    public bool IsVisible => _isVisible;
    public bool IsOverlayActive => _isOverlayActive;
    public bool IsCopyMode => _viewModel?.IsCopyMode ?? false;
    public Guid? SelectedWorkspaceIdOverride => _viewModel?.SelectedWorkspaceIdOverride;
    public string? SelectedLanguageOverride => _viewModel?.SelectedLanguageOverride;

    public event EventHandler? CancelRequested;
    public event EventHandler? SendRequested;

    public AvaloniaOverlayService(
        ILogger<AvaloniaOverlayService> logger,
        ISettingsService settingsService,
        ICursorPositionProvider? cursorPositionProvider = null,
        IWorkspaceService? workspaceService = null,
        IPreferredLanguageService? preferredLanguageService = null,
        IWindowFocusService? windowFocusService = null,
        IClipboardService? clipboardService = null,
        IPipelineWatchdog? watchdog = null,
        IAudioDeviceEnumerator? audioDeviceEnumerator = null,
        IDiagnosticTimeline? diagTimeline = null)
    {
        _logger = logger;
        _settingsService = settingsService;
        _cursorPositionProvider = cursorPositionProvider;
        _workspaceService = workspaceService;
        _preferredLanguageService = preferredLanguageService;
        _windowFocusService = windowFocusService;
        _clipboardService = clipboardService;
        _watchdog = watchdog;
        _audioDeviceEnumerator = audioDeviceEnumerator;
        _diag = diagTimeline;
    }

    private const string ObjCLib = "/usr/lib/libobjc.dylib";

    [DllImport(ObjCLib, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjCLib, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern int objc_msgSend_int(nint receiver, nint selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr_int(nint receiver, nint selector, int arg);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void(nint receiver, nint selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_IntPtr(nint receiver, nint selector, nint arg);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_nint(nint receiver, nint selector, nint arg);

    public async Task ShowAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Incremented on every show. Used in the log line written by EnsureFocusedAndCaptured
            // and to skip a delayed copy-mode dismiss left over from an earlier session.
            _showGeneration++;
            _watchdog?.NotifyPhaseExited(WatchdogPhase.CopyMode);
            _showTimestamp = DateTime.UtcNow;
            EnsureWindowCreated();
            // The view model is reset on every show, so the previous session's transcript and
            // state never carry over into the new one.
            _viewModel!.Reset();
            // Refresh overlay style from settings
            _viewModel.OverlayStyle = _settingsService.LoadSync().OverlayStyle;
            // Load the hotkey hint and the active device name off the UI thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    var settings = await _settingsService.LoadAsync();
                    var plan = HotkeyRegistrationPlanner.Build(settings);
                    // Id 1 is looked up first and Id 5 is used as the fallback. The hint shows
                    // whichever binding finishes a dictation.
                    var activation = plan.Registrations.FirstOrDefault(r => r.Id == 1);
                    // Registrations is a collection of structs, so FirstOrDefault returns a
                    // default value with Id 0 when nothing matches. For that reason Id 0 stands
                    // for "not found" here, not null.
                    if (activation.Id == 0)
                    {
                        // No activation chord — fall back to the press-and-hold binding.
                        activation = plan.Registrations.FirstOrDefault(r => r.Id == 5);
                    }
                    var chordLabel = activation.Id == 0 ? null : activation.DisplayName;
                    if (activation.Id != 0 && string.IsNullOrEmpty(chordLabel))
                    {
                        // Activation is enabled but chord is empty — use default display name
                        chordLabel = HotkeyDefaults.GetDefaultActivationHotkey().DisplayName;
                    }
                    var hint = string.IsNullOrEmpty(chordLabel)
                        ? "ESC cancel"
                        : $"ESC cancel · {chordLabel} finish";
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (_viewModel != null)
                            _viewModel.HotkeyHintText = hint;
                    });

                    if (_audioDeviceEnumerator == null) return;
                    var devices = await _audioDeviceEnumerator.GetInputDevicesAsync();
                    var active = AudioDeviceSelection.ResolveActiveDevice(devices, settings.SelectedAudioDeviceId);
                    if (active != null)
                        await SetDeviceNameAsync(active.Name);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load overlay footer (hotkey hint / device name)");
                }
            });
            // Pre-load picker data off the UI thread.
            _workspacesLoadTask = Task.Run(LoadWorkspacesForPickerAsync);
            // Kick off the async language load so the picker is populated early.
            // SetLanguageSelectionAsync awaits this task for smart selections.
            _languagesLoadTask = Task.Run(LoadLanguagesForPickerAsync);
            // Positioning happens before Show(), so the window never appears briefly at its old
            // location.
            PositionOnActiveMonitor();
            // Capture the user's focused external window before the overlay takes focus,
            // so the hide path can restore it.
            _windowFocusService?.CaptureCurrentWindow();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Capture the app that was frontmost before we grab focus
                _previousAppPid = GetFrontmostAppPid();
            }
            _window!.Show();
            _isVisible = true;
            _diag?.Mark("overlay_shown");
            // Finish the focus work after the current handler chain; not awaited.
            Dispatcher.UIThread.Post(EnsureFocusedAndCaptured, DispatcherPriority.Render);
        });
    }

    /// <summary>
    /// Completes once the hide has run on the UI thread. HideInternal returns early if the window
    /// is already hidden, so calling this again is harmless.
    /// </summary>
    public async Task HideAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            HideInternal();
        });
    }

    private void HideInternal()
    {
        // This guard makes hiding idempotent. Without it, a second call would stop the view model
        // and restore focus to the previous app twice.
        if (_window == null || !_window.IsVisible) return;

        _isVisible = false;
        _viewModel?.Stop();
        _viewModel?.ClearTransientAnimationState();

        _window.Hide();
        _watchdog?.NotifyPhaseExited(WatchdogPhase.OverlayVisible);
        _watchdog?.NotifyPhaseExited(WatchdogPhase.CopyMode);

        // Restore focus to the previously active app
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // A PID of 0, from a failed capture or from a platform where capture never ran, makes
            // this call deactivate our app instead of activating another one.
            ActivateAppByPid(_previousAppPid);
            _windowFocusService?.RestoreCapturedWindow();
        }
        else
        {
            _windowFocusService?.RestoreCapturedWindow();
        }

        _logger.LogInformation("Overlay hidden");
    }

    /// <summary>
    /// Synchronously hide the overlay, marshalling to the UI thread when called from elsewhere.
    /// Restores focus to the previously active app.
    /// </summary>
    public void HideImmediate()
    {
        if (Dispatcher.UIThread.CheckAccess())
            HideInternal();
        else
            // Blocking call — called from dictation pipeline (async) and cancellation (bg thread).
            Dispatcher.UIThread.InvokeAsync(() => HideInternal()).GetAwaiter().GetResult();
    }

    private int GetFrontmostAppPid()
    {
        try
        {
            var cls = objc_getClass("NSWorkspace");
            var sel1 = sel_registerName("sharedWorkspace");
            var sel2 = sel_registerName("frontmostApplication");
            var sel3 = sel_registerName("processIdentifier");
            // objc_msgSend is bound once for each signature. Each overload has to match the return
            // type and argument types of its selector exactly, because the runtime does no type
            // checking on these calls.
            var workspace = objc_msgSend_IntPtr(cls, sel1);
            var app = objc_msgSend_IntPtr(workspace, sel2);
            // If the frontmost app comes back as nil, messaging nil in Objective-C returns 0. In
            // that case the PID is 0 and the restore path deactivates instead.
            var pid = objc_msgSend_int(app, sel3);
            _logger.LogDebug("Captured frontmost app PID: {Pid}", pid);
            return pid;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get frontmost app PID");
            return 0;
        }
    }

    // NSApplicationActivateIgnoringOtherApps = 1 << 1 — activates the app even if another app is active.
    private const nint NSApplicationActivateIgnoringOtherApps = 2;

    private void ActivateAppByPid(int pid)
    {
        try
        {
            // A PID of 0 or less means nothing was captured. Deactivating hands focus to whichever
            // app the system chooses.
            if (pid <= 0)
            {
                // No target — fallback to deactivate (e.g., launched from Finder)
                DeactivateMacOSApp();
                return;
            }

            // NSRunningApplication *app = [NSRunningApplication runningApplicationWithProcessIdentifier:pid]
            var cls = objc_getClass("NSRunningApplication");
            var sel1 = sel_registerName("runningApplicationWithProcessIdentifier:");
            var app = objc_msgSend_IntPtr_int(cls, sel1, pid);

            if (app == nint.Zero)
            {
                // PID no longer running — fallback to deactivate
                _logger.LogDebug("PID {Pid} no longer running, falling back to deactivate", pid);
                DeactivateMacOSApp();
                return;
            }

            // [app activateWithOptions:NSApplicationActivateIgnoringOtherApps]
            var sel2 = sel_registerName("activateWithOptions:");
            // The option value is 2, which is 1 << 1.
            objc_msgSend_void_nint(app, sel2, NSApplicationActivateIgnoringOtherApps);
            _logger.LogDebug("Reactivated app PID {Pid}", pid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to activate app PID {Pid}, falling back to deactivate", pid);
            DeactivateMacOSApp();
        }
    }

    private static void DeactivateMacOSApp()
    {
        try
        {
            var cls = objc_getClass("NSApplication");
            var sel1 = sel_registerName("sharedApplication");
            var sel2 = sel_registerName("deactivate");
            var app = objc_msgSend_IntPtr(cls, sel1);
            objc_msgSend_void(app, sel2);
        }
        catch { } // Best-effort — cleanup path
    }

    public async Task UpdateStateAsync(OverlayState state)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Hidden updates are dropped once the overlay is no longer visible, so a late Hidden
            // state cannot overwrite the view model after HideInternal has already run. Any other
            // state is always applied, even while the window is hidden.
            _logger.LogInformation("Overlay state → {State} (window visible: {Visible})", state, _window?.IsVisible ?? false);
            if (_viewModel != null && (_isVisible || state != OverlayState.Ready))
                _viewModel.CurrentState = state;
        });
    }

    public async Task UpdateAudioLevelAsync(float level)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _viewModel?.UpdateAudioLevel(level);
        });
    }

    public async Task UpdateDurationAsync(TimeSpan elapsed)
    {
        // ListeningOverlayViewModel doesn't display duration — no-op
        await Task.CompletedTask;
    }

    public async Task ShowResultAsync(string text)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _logger.LogInformation(
                "Overlay ShowResult (text length: {Length}, window visible: {Visible})",
                text?.Length ?? 0,
                _window?.IsVisible ?? false);
            _viewModel?.ShowResult(text ?? string.Empty);
        });
    }

    public async Task ShowCopyableResultAsync(string text)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            EnsureWindowCreated();
            // Copy mode can open without ShowAsync, so the window is created and styled here.
            // Focus is not captured on this path, and the view model is not reset.
            _viewModel!.OverlayStyle = _settingsService.LoadSync().OverlayStyle;
            _viewModel.ShowCopyableResult(text ?? string.Empty);
            // Positioning and showing only happen when the window is not already visible, so an
            // overlay that is open keeps its current location.
            if (!_window!.IsVisible)
            {
                PositionOnActiveMonitor();
                _window.Show();
                _isVisible = true;
            }
            _logger.LogInformation("Overlay shown in copy mode (text length: {Length})", text?.Length ?? 0);
        });
    }

    public async Task UpdateStreamingTextAsync(string text)
    {
        // Background priority — streaming updates don't need to interrupt UI input.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _viewModel?.UpdateStreamingText(text);
        }, DispatcherPriority.Background);
    }

    public async Task UpdateLiveTranscriptionAsync(string finalizedText, string draftText = "")
    {
        // Background priority — live transcript updates are high-frequency during speech and
        // must not block cancel/send clicks or other UI interactions.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _viewModel?.UpdateLiveTranscription(finalizedText, draftText);
        }, DispatcherPriority.Background);
    }

    public async Task UpdateResolvedWorkspaceAsync(string workspaceName, string resolveReason, Guid? workspaceId = null)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _viewModel?.UpdateResolvedWorkspace(workspaceName, resolveReason, workspaceId);
        });
    }

    /// <summary>
    /// Loads active workspaces from the service (off the UI thread) and marshals the result
    /// onto the UI thread. Called once at the start of each Show().
    /// </summary>
    private async Task LoadWorkspacesForPickerAsync()
    {
        // _viewModel is null until the first EnsureWindowCreated call. ShowAsync always creates it
        // before starting this task.
        if (_workspaceService == null || _viewModel == null) return;

        try
        {
            // The smart flag is read once, before the await, so it matches the settings at the
            // moment of this load.
            var settingsSnapshot = _settingsService.LoadSync();
            var smartInjectionEnabled = settingsSnapshot.Workspaces.SmartInjectionEnabled;

            var workspaces = await _workspaceService.GetActiveWorkspacesAsync();
            var items = workspaces
                .Select(s => new WorkspacePickerItem { Id = s.Id, DisplayName = s.Name })
                .ToList();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _viewModel?.LoadAvailableWorkspaces(items, smartInjectionEnabled);
            });

            _logger.LogDebug(
                "Loaded {Count} active workspaces for overlay picker (smart={Smart})",
                items.Count, smartInjectionEnabled);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load workspaces for overlay picker");
        }
    }

    private async Task LoadLanguagesForPickerAsync()
    {
        if (_viewModel == null) return;

        try
        {
            if (_preferredLanguageService != null)
            {
                var languages = await _preferredLanguageService.GetAllAsync();
                // An empty list is treated the same as a missing service, and the picker falls
                // back to English only.
                if (languages.Count > 0)
                {
                    var codes = languages
                        .Select(l => l.Code)
                        .ToList();
                    // If no language is marked IsDefault, defaultCode is null.
                    var defaultCode = languages.FirstOrDefault(l => l.IsDefault)?.Code;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _viewModel?.LoadAvailableLanguages(codes, defaultCode);
                    });

                    _logger.LogDebug(
                        "Loaded {Count} preferred languages for overlay picker (default={Default})",
                        languages.Count, defaultCode ?? "none");
                    return;
                }
            }

            // Fallback: hardcoded English.
            var fallback = new List<string> { "en" };
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _viewModel?.LoadAvailableLanguages(fallback, null);
            });
            _logger.LogDebug("Loaded {Count} preferred languages (hardcoded fallback — none configured or service unavailable)", fallback.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load languages for overlay picker");
        }
    }

    /// <summary>
    /// Cycle the overlay's language selection by direction (+1 forward, -1 backward).
    /// Caller is responsible for pushing the resolved code to the recognition service.
    /// </summary>
    public void CycleLanguage(int direction)
    {
        Dispatcher.UIThread.Post(() => _viewModel?.CycleLanguage(direction));
    }

    public async Task SetLanguageSelectionAsync(string languageCode, bool smartSelected = false)
    {
        // Await the in-flight load task before dispatching the selection — without this,
        // the caller's selection arrives before the list is populated.
        if (smartSelected && _languagesLoadTask != null)
            await _languagesLoadTask;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _viewModel?.SetLanguageByCode(languageCode, smartSelected);
        });
    }

    public async Task SetDeviceNameAsync(string deviceName)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_viewModel != null)
                _viewModel.DeviceName = deviceName;
        });
    }

    private void EnsureWindowCreated()
    {
        if (_window != null) return;

        _viewModel = new ListeningOverlayViewModel();
        _window = new ListeningOverlayWindow
        {
            DataContext = _viewModel
        };

        _viewModel.CancelRequested += (_, _) =>
        {
            if (_viewModel.IsCopyMode)
            {
                // Cancel in copy mode means dismiss — no activity, no task
                HideInternal();
                return;
            }
            // Cancel events that arrive within 500 ms of Show() are treated as left over from the
            // previous session. Without this check, a quick re-press of the hotkey could
            // immediately cancel the overlay it just reopened. Copy mode is handled above and
            // skips this guard, because there a cancel only dismisses the overlay.
            if (DateTime.UtcNow - _showTimestamp < CancelGuardWindow)
            {
                _logger.LogDebug("Ignoring stale CancelRequested (within {Ms}ms of show)", (DateTime.UtcNow - _showTimestamp).TotalMilliseconds);
                return;
            }
            CancelRequested?.Invoke(this, EventArgs.Empty);
        };
        _viewModel.CopyRequested += async (_, text) =>
        {
            // If the text is empty or there is no clipboard service, nothing is copied and the
            // overlay stays open.
            if (_clipboardService != null && !string.IsNullOrEmpty(text))
            {
                try
                {
                    await _clipboardService.SetTextAsync(text, false);
                    _logger.LogInformation("Copied {Length} chars to clipboard from copy mode", text.Length);

                    // Brief visual feedback then dismiss
                    var generation = _showGeneration;
                    _ = Task.Run(async () =>
                    {
                        // The 2000 ms delay gives a brief visual confirmation before the overlay
                        // closes. The dismiss is skipped if a new session has been shown since;
                        // otherwise it is safe even if the overlay is already closed, because
                        // HideInternal is idempotent.
                        await Task.Delay(2000);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (_showGeneration == generation)
                                HideInternal();
                        });
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to copy text to clipboard in copy mode");
                }
            }
        };
        _viewModel.SendRequested += (_, _) => SendRequested?.Invoke(this, EventArgs.Empty);
        _viewModel.LanguageManuallyChanged += async (_, code) =>
        {
            // Persist the manual choice as the default language; failure is logged but doesn't block the UI.
            if (_preferredLanguageService == null) return;
            try
            {
                await _preferredLanguageService.SetDefaultAsync(code);
                // A null code means automatic detection, which is why it is logged as "auto".
                _logger.LogInformation("Persisted overlay language pin: {Code}", code ?? "auto");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist overlay language pin '{Code}'", code ?? "auto");
            }
        };

        // Track IsActive for the same-app focus heuristic used by hotkey toggle.
        _window.Activated += (_, _) => _isOverlayActive = true;
        // Activated and Deactivated keep this flag in sync, so it always reflects whether the
        // overlay window itself has focus.
        _window.Deactivated += (_, _) => _isOverlayActive = false;
    }

    private void PositionOnActiveMonitor()
    {
        if (_window == null) return;

        // Determine target monitor via cursor position (default: primary)
        var screen = _window.Screens.Primary!;
        var cursorX = 0;
        var cursorY = 0;
        var hasCursor = false;

        if (_cursorPositionProvider != null)
        {
            var (cx, cy) = _cursorPositionProvider.GetCursorPosition();
            cursorX = cx;
            cursorY = cy;
            hasCursor = true;

            // Find which screen contains the cursor (only matters for multi-monitor)
            if (_window.Screens.All.Count > 1)
            {
                var cursorPixel = new PixelPoint(cursorX, cursorY);
                foreach (var s in _window.Screens.All)
                {
                    if (s.Bounds.Contains(cursorPixel))
                    {
                        screen = s;
                        break;
                    }
                }
            }
        }

        if (screen == null) return;

        var overlayPosition = _settingsService.LoadSync().OverlayPosition;
        var workingArea = screen.WorkingArea;
        var scaling = screen.Scaling;

        // Collapsed window is 420×360 at 1x; physical size is what we move on a HiDPI display.
        var width = (int)(420 * scaling);
        var height = (int)(360 * scaling);
        var margin = (int)(20 * scaling);

        var targetX = workingArea.X;
        var targetY = workingArea.Y;
        var areaW = workingArea.Width;
        var areaH = workingArea.Height;

        // Cursor point in physical pixels (0 when unknown).
        var focus = hasCursor ? cursorX : 0;
        var focusY = hasCursor ? cursorY : 0;

        int posX, posY;

        var anchor = ScreenAnchor.FromOverlay(overlayPosition);
        if (anchor.HasValue)
        {
            // Fixed screen anchor.
            var anchored = ScreenAnchor.Resolve(anchor.Value, workingArea, new PixelSize(width, height), margin);
            posX = anchored.X;
            posY = anchored.Y;
        }
        else if (overlayPosition == OverlayPosition.FollowCursor && hasCursor)
        {
            // Top-left offset by (16, 16) logical px, clamped into the working area.
            var offset = (int)(16 * scaling);
            posX = focus + offset;
            posY = focusY + offset;
            // Math.Clamp throws when its minimum is greater than its maximum. That would happen if
            // the working area is narrower than the window width plus two margins.
            posX = Math.Clamp(posX, targetX + margin, targetX + areaW - width - margin);
            posY = Math.Clamp(posY, targetY + margin, targetY + areaH - height - margin);
        }
        else
        {
            // Fall back to screen center.
            posX = targetX + (areaW - width) / 2;
            // Centering at 1x on a 1920×1040 working area places the window at (750, 340).
            posY = targetY + (areaH - height) / 2;
        }

        // Cursor clearance only applies when the overlay has a fixed screen anchor.
        // Skipped for FollowCursor (cursor inside overlay is intentional).
        if (hasCursor && anchor.HasValue)
        {
            var overlayRect = new Rect(posX, posY, width, height);
            var clearance = (int)(30 * scaling);
            var gap = (int)(10 * scaling);
            // The zone is a square 2×clearance on each side, centred on the cursor. At 1x that is
            // 60×60 pixels.
            var cursorZone = new Rect(cursorX - clearance, cursorY - clearance, clearance * 2, clearance * 2);

            if (overlayRect.Intersects(cursorZone))
            {
                // Try below the cursor
                var pastCursor = cursorY + clearance + gap;
                // The overlay is first moved below the cursor, with a 10-pixel gap at 1x. If it
                // does not fit there it is moved above. If neither fits, the anchored position is
                // kept even though it overlaps the cursor.
                if (pastCursor + height <= targetY + areaH - margin)
                {
                    posY = pastCursor;
                }
                else
                {
                    // No room below — try above
                    var beforeCursor = cursorY - clearance - height - gap;
                    if (beforeCursor >= targetY + margin)
                        posY = beforeCursor;
                }
            }
        }

        _window.Position = new PixelPoint(posX, posY);
    }

    /// <summary>
    /// Runs after Window.Show() (posted to the UI thread at Render priority): focuses the drag
    /// handle, starts the view model and, on macOS, sends the settings window back and
    /// reactivates the previously frontmost app.
    /// </summary>
    private void EnsureFocusedAndCaptured()
    {
        if (_window == null || _viewModel == null) return;

        var dragHandle = _window.FindControl<Border>("DragHandle");
        // Focus goes to the drag handle so that key input, such as ESC, reaches the overlay.
        dragHandle?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        _viewModel.Start();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Keep the settings window from being pulled forward on top of the overlay.
            if (Application.Current is App app && app.IsSettingsWindowVisible)
            {
                app.OrderSettingsWindowBack();
            }
            // On macOS the previously frontmost app is reactivated right after the overlay is
            // shown. The overlay stays on screen while that app keeps focus.
            if (_previousAppPid > 0) ActivateAppByPid(_previousAppPid);
        }
        _logger.LogInformation(
            "Overlay shown (generation={Gen})", _showGeneration);
    }
}
