/*
 * Runs the system tray icon and its custom popup menu, and turns menu picks into settings changes
 * or calls on the main view model. Start installs a platform icon host, sets the first icon state
 * from saved settings and subscribes to settings and audio-device change events. Each menu open
 * rebuilds a row model from freshly loaded settings, the pipeline state and the cached device
 * list. Device enumeration runs in the background, is throttled, and at most one refresh is
 * tracked at a time, with forced refreshes queued behind unforced ones. Dispose undoes the
 * subscriptions and tears down the popup and host.
 */
using System.Diagnostics;
using System.Security.Principal;
using Avalonia;
using Avalonia.Threading;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Services;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Tray;
using BrasaVik.Platform.Windows.Services;
using BrasaVik.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BrasaVik.UI.Tray;

/// <summary>
/// Expects Start to be called once before any menu or icon use; UpdateIconState and menu building
/// tolerate a missing host, and Dispose stops later icon updates and device refreshes.
/// </summary>
public sealed class WindowsTrayController : IDisposable
{
    private readonly IServiceProvider _sp;
    private readonly Action _showSettings;
    private readonly Action _showVoiceCommands;
    private readonly Action _requestExit;
    private readonly Action _warmUp;
    private readonly ILocalizationService _loc;
    private readonly ISettingsService _settings;
    /// <summary>
    /// The orchestrator, device services and meeting controller are optional; when absent, the
    /// pipeline state reads as Idle, device refresh is skipped and the meeting rows are left out.
    /// </summary>
    private readonly IPipelineOrchestrator? _orchestrator;
    private readonly IAudioDeviceEnumerator? _deviceEnumerator;
    private readonly IAudioDeviceChangeNotifier? _deviceNotifier;
    private readonly BrasaVik.Core.Services.MeetingTrayController? _meetingTray;

    private ITrayIconHost? _host;
    private TrayMenuWindow? _popup;
    /// <summary>
    /// Kept so Dispose can unsubscribe the same delegate instance from the device notifier.
    /// </summary>
    private EventHandler? _devicesChangedHandler;
    /// <summary>
    /// Last successful enumeration result; it stays at its previous value when a refresh fails, and
    /// starts empty, so the device submenu has no entries until the first enumeration finishes.
    /// </summary>
    private IReadOnlyList<AudioDevice> _devices = Array.Empty<AudioDevice>();
    /// <summary>
    /// Shared by hover, menu-open and background refreshes so that enumeration is rate limited with
    /// a two-second span.
    /// </summary>
    private readonly DeviceRefreshThrottle _refreshThrottle = new(TimeSpan.FromSeconds(2));
    private bool _disposed;
    /// <summary>
    /// The refresh currently tracked by RefreshDevicesAsync, and whether it was started as forced;
    /// together they decide whether a new request joins it or is chained after it.
    /// </summary>
    private Task? _inFlightRefresh;
    private bool _inFlightRefreshForced;

    public WindowsTrayController(
        IServiceProvider sp,
        Action showSettings,
        Action showVoiceCommands,
        Action requestExit,
        Action warmUp)
    {
        _sp = sp;
        _showSettings = showSettings;
        _showVoiceCommands = showVoiceCommands;
        _requestExit = requestExit;
        _warmUp = warmUp;
        // Localization and settings are required, and GetRequiredService throws if either is not
        // registered, so construction fails early instead of at first menu use.
        _loc = sp.GetRequiredService<ILocalizationService>();
        _settings = sp.GetRequiredService<ISettingsService>();
        _orchestrator = sp.GetService<IPipelineOrchestrator>();
        _deviceEnumerator = sp.GetService<IAudioDeviceEnumerator>();
        _deviceNotifier = sp.GetService<IAudioDeviceChangeNotifier>();
        _meetingTray = sp.GetService<BrasaVik.Core.Services.MeetingTrayController>();
    }

    /// <summary>Install the native tray icon + custom popup menu. Call once on startup.</summary>
    public void Start()
    {
        // Windows gets its native host rooted at the app folder; elsewhere the Avalonia host asks
        // for the cursor position when it needs a menu location, using (0, 0) if no provider is
        // registered.
        _host = OperatingSystem.IsWindows()
            ? new WindowsTrayIconHost(AppContext.BaseDirectory)
            : new AvaloniaTrayIconHost(() => _sp.GetService<ICursorPositionProvider>()?.GetCursorPosition() ?? (0, 0));
        // Host events may arrive off the UI thread, so menu and settings actions are posted to the
        // Avalonia dispatcher before they touch windows.
        _host.RightClicked += (x, y) => Dispatcher.UIThread.Post(() => ShowMenu(x, y));
        _host.DoubleClicked += () => Dispatcher.UIThread.Post(_showSettings);
        // Refresh devices on cursor hover.
        _host.PointerMoved += () =>
        {
            if (_deviceEnumerator is null) return;
            // Hovering fires often; only when the throttle's TryBegin accepts the current time is
            // a forced refresh posted, so passing the cursor over the icon does not enumerate
            // devices on every move.
            if (!_refreshThrottle.TryBegin(DateTime.UtcNow)) return;
            Dispatcher.UIThread.Post(() => _ = RefreshDevicesAsync(force: true));
        };
        _host.Install();

        // Initial icon state from settings.
        try
        {
            // LoadSync can throw, for example on unreadable settings; the catch falls back to the
            // plain Normal icon so startup still shows a tray icon.
            var s = _settings.LoadSync();
            UpdateIconState(s.Workspaces.SmartInjectionEnabled ? TrayIconState.NormalWorkspace : TrayIconState.Normal);
        }
        catch
        {
            UpdateIconState(TrayIconState.Normal);
        }

        _settings.SettingsChanged += OnSettingsChanged;

        // Device enumeration + change notifications.
        if (_deviceEnumerator is not null)
        {
            // The first enumeration is forced so the device list fills in regardless of throttle
            // state; later notifier-driven refreshes are unforced and may be skipped by the
            // throttle.
            _ = RefreshDevicesAsync(force: true);
            if (_deviceNotifier is not null)
            {
                _devicesChangedHandler = (_, _) =>
                    Dispatcher.UIThread.Post(() => _ = RefreshDevicesAsync());
                _deviceNotifier.DevicesChanged += _devicesChangedHandler;
            }
        }

        Log.Information("Windows tray controller started (custom popup menu)");
    }

    public void UpdateIconState(TrayIconState state)
    {
        // Once disposed the host is gone, so state changes arriving late from the pipeline or from
        // settings events are dropped here.
        if (_disposed) return;
        _host?.SetIconState(state);
        _host?.SetTooltip(TooltipFor(state));
    }

    /// <summary>
    /// Each workspace variant shares its base state's tooltip, except NormalWorkspace, which gets
    /// its own smart-injection text.
    /// </summary>
    private string TooltipFor(TrayIconState state) => state switch
    {
        TrayIconState.Listening or TrayIconState.ListeningWorkspace => _loc.GetString("tray.tooltip.listening"),
        TrayIconState.Processing or TrayIconState.ProcessingWorkspace => _loc.GetString("tray.tooltip.processing"),
        TrayIconState.Error or TrayIconState.ErrorWorkspace => _loc.GetString("tray.tooltip.error"),
        TrayIconState.NormalWorkspace => _loc.GetString("tray.tooltip.smartInjection"),
        _ => _loc.GetString("tray.tooltip.normal"),
    };

    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        // SettingsChanged may be raised from a save on any thread, so all work is posted to the UI
        // thread before touching the host or device cache.
        Dispatcher.UIThread.Post(() =>
        {
            if (e.HasChanges(SettingsChangeKind.AudioDevice))
                _ = RefreshDevicesAsync();
            // Re-check whether the pipeline state should override the smart-injection icon.
            if (e.HasChanges(SettingsChangeKind.Workspaces | SettingsChangeKind.Transcription))
            {
                // Only Listening and Processing map to their icons; every other pipeline state,
                // including a missing orchestrator, falls back to Normal.
                var state = _orchestrator?.CurrentState ?? PipelineState.Idle;
                var baseIcon = state switch
                {
                    PipelineState.Listening => TrayIconState.Listening,
                    PipelineState.Processing => TrayIconState.Processing,
                    _ => TrayIconState.Normal,
                };
                // Smart injection swaps each base icon for its workspace variant, e.g. Listening
                // becomes ListeningWorkspace; with it off the base icon is used unchanged.
                var icon = e.Settings.Workspaces.SmartInjectionEnabled
                    ? baseIcon switch
                    {
                        TrayIconState.Normal => TrayIconState.NormalWorkspace,
                        TrayIconState.Listening => TrayIconState.ListeningWorkspace,
                        TrayIconState.Processing => TrayIconState.ProcessingWorkspace,
                        TrayIconState.Error => TrayIconState.ErrorWorkspace,
                        _ => baseIcon,
                    }
                    : baseIcon;
                UpdateIconState(icon);
            }
        });
    }

    // ------------------------------------------------------------------
    // Device refresh
    // ------------------------------------------------------------------

    private Task RefreshDevicesAsync(bool force = false)
    {
        // Returns a finished task after disposal or without an enumerator, so callers can await it
        // unconditionally.
        if (_disposed || _deviceEnumerator is null)
            return Task.CompletedTask;

        var existing = _inFlightRefresh;
        // A still-running refresh absorbs any unforced request and any forced request when it is
        // itself forced; only a forced request arriving during an unforced refresh gets a new
        // task.
        if (existing is not null && !existing.IsCompleted)
        {
            if (!force || _inFlightRefreshForced)
                return existing;
        }

        // Example: an unforced refresh A is running and a forced request comes in; a task that
        // awaits A and then does a forced enumeration replaces A as the tracked refresh with the
        // forced flag set, so further forced calls join it instead of chaining more.
        var task = existing is not null && !existing.IsCompleted
            ? RefreshDevicesAfterAsync(existing, force)
            : RefreshDevicesCoreAsync(force);
        _inFlightRefresh = task;
        _inFlightRefreshForced = force;
        return task;
    }

    private async Task RefreshDevicesAfterAsync(Task previous, bool force)
    {
        // The earlier refresh's failure is already logged inside the core method, and swallowing
        // it here keeps it from cancelling the forced refresh queued behind it.
        try { await previous; } catch { /* ignore */ }
        await RefreshDevicesCoreAsync(force);
    }

    private async Task RefreshDevicesCoreAsync(bool force)
    {
        // Holding the throttle's turn for the whole body serializes enumerations even when two
        // refresh tasks overlap; disposing the turn at the end lets the next one proceed.
        using var turn = await _refreshThrottle.WaitTurnAsync();
        try
        {
            // Forced refreshes skip the ShouldRefresh time check; unforced ones return early when
            // the throttle says the span has not passed, leaving the cached list unchanged.
            if (!force && !_refreshThrottle.ShouldRefresh(DateTime.UtcNow)) return;
            if (_deviceEnumerator is null) return;
            var devices = await _deviceEnumerator.EnumerateDevicesAsync();
            // The cache is replaced as a whole list, so menu builders reading _devices see either
            // the old or the new snapshot, never a partial one.
            _devices = devices;
        }
        catch (Exception ex)
        {
            // Enumeration errors are logged and swallowed so fire-and-forget callers never see an
            // unobserved exception and the previous device list stays in use.
            Log.Warning(ex, "Device refresh failed");
        }
    }

    // ------------------------------------------------------------------
    // Menu construction
    // ------------------------------------------------------------------

    /// <summary>Opens the tray menu at a screen point (physical pixels), as a click on the icon does.</summary>
    public TrayMenuWindow ShowMenu(int x, int y)
    {
        // Resetting first means TryBegin accepts this open regardless of recent hovers, so each
        // menu open starts a forced refresh; the menu itself is built from the current cache
        // without waiting for it.
        _refreshThrottle.Reset();
        if (_refreshThrottle.TryBegin(DateTime.UtcNow))
            _ = RefreshDevicesAsync(force: true);

        // Only one popup is kept; an already open one is closed before the new model is built.
        _popup?.CloseMenu();
        var model = BuildModel();
        var win = new TrayMenuWindow(model);
        win.Dismissed += () =>
        {
            // A Dismissed event from a popup that has already been replaced must not clear the
            // reference to the newer window, hence the identity check.
            if (ReferenceEquals(_popup, win)) _popup = null;
        };
        _popup = win;
        win.ShowAtCursor(x, y);
        return win;
    }

    private TrayMenuModel BuildModel()
    {
        AppSettings s;
        // On a failed load the menu still opens, showing default settings values.
        try { s = _settings.LoadSync(); } catch { s = new AppSettings(); }
        var state = _orchestrator?.CurrentState ?? PipelineState.Idle;

        var rows = new List<TrayMenuRow>
        {
            new()
            {
                Kind = TrayRowKind.Header,
                Label = _loc.GetString("tray.appName"),
            },
            TrayMenuRow.Separator(),
        };

        // The record row reads Stop while listening, Processing during Processing or Injecting,
        // and Start otherwise; it is clickable only in Idle, Listening or Done, which are the same
        // states ToggleRecording acts on.
        var recordLabel = state == PipelineState.Listening
            ? _loc.GetString("tray.stopRecording")
            : state is PipelineState.Processing or PipelineState.Injecting
                ? _loc.GetString("tray.processing")
                : _loc.GetString("tray.startRecording");
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Action,
            Id = "record",
            Label = recordLabel,
            IconKey = state == PipelineState.Listening ? "stop" : "record",
            Shortcut = GestureText(s.ActivationHotkey, Core.Settings.HotkeyDefaults.GetDefaultActivationHotkey()),
            IsEnabled = state == PipelineState.Listening || state == PipelineState.Idle || state == PipelineState.Done,
            OnActivate = () => ToggleRecording(),
        });

        // Meeting Mode (ASK-20). Quick-access rows — keep them between the
        // dictation primary action and Settings so users get a one-click
        // "Start meeting" without burrowing through the action panel.
        if (_meetingTray is not null)
        {
            // The meeting rows forward a command string to the meeting controller; the start or
            // stop command is picked from IsRecording when the menu is built, not when the row is
            // clicked.
            rows.Add(TrayMenuRow.Separator());
            rows.Add(new TrayMenuRow
            {
                Kind = TrayRowKind.Action,
                Id = "meeting",
                Label = _meetingTray.IsRecording
                    ? "Stop Meeting Recording"
                    : "Start Meeting Recording",
                IconKey = "meeting",
                OnActivate = () => _meetingTray.HandleClick(
                    _meetingTray.IsRecording ? "stop-meeting" : "start-meeting"),
            });
            rows.Add(new TrayMenuRow
            {
                Kind = TrayRowKind.Action,
                Id = "transcribe",
                Label = "Transcribe a File…",
                IconKey = "transcribe",
                OnActivate = () => _meetingTray.HandleClick("transcribe-file"),
            });
            rows.Add(new TrayMenuRow
            {
                Kind = TrayRowKind.Action,
                Id = "history",
                Label = "History…",
                IconKey = "history",
                OnActivate = () => _meetingTray.HandleClick("history"),
            });
        }

        rows.Add(TrayMenuRow.Separator());

        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Action,
            Id = "settings",
            Label = _loc.GetString("tray.settings"),
            IconKey = "settings",
            OnActivate = () => _showSettings(),
        });

        rows.Add(TrayMenuRow.Separator());

        // The toggle rows show the checked state loaded at build time; their handlers reload
        // settings before flipping, so a change made elsewhere while the menu is open is flipped
        // from its current value.
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Check,
            Id = "whisper",
            Label = _loc.GetString("tray.whisperMode"),
            IconKey = "whisper",
            IsChecked = s.WhisperModeEnabled,
            OnActivate = () => _ = ToggleWhisperAsync(),
        });
        // Smart injection passes no fallback hotkey, so it shows a shortcut only when its own
        // hotkey is set and enabled.
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Check,
            Id = "smart",
            Label = _loc.GetString("tray.smartInjection"),
            IconKey = "smart",
            Shortcut = GestureText(s.SmartInjectionToggleHotkey, null),
            IsChecked = s.Workspaces.SmartInjectionEnabled,
            OnActivate = () => _ = ToggleSmartInjectionAsync(),
        });
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Check,
            Id = "ai",
            Label = _loc.GetString("tray.aiRefinement"),
            IconKey = "ai",
            Shortcut = GestureText(s.AiRefinementToggleHotkey, Core.Settings.HotkeyDefaults.GetDefaultAiRefinementToggleHotkey()),
            IsChecked = s.AiRefinementEnabled,
            OnActivate = () => _ = ToggleAiRefinementAsync(),
        });
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Check,
            Id = "handsfree",
            Label = _loc.GetString("tray.handsFreeMode"),
            IconKey = "handsfree",
            Shortcut = GestureText(s.HandsFreeToggleHotkey, Core.Settings.HotkeyDefaults.GetDefaultHandsFreeToggleHotkey()),
            IsChecked = s.WakeWord.Enabled,
            OnActivate = () => _ = ToggleHandsFreeAsync(),
        });
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Action,
            Id = "commands",
            Label = _loc.GetString("tray.manageVoiceCommands"),
            IconKey = "commands",
            OnActivate = () => _showVoiceCommands(),
        });

        // Text Injection Mode submenu.
        rows.Add(TrayMenuRow.Separator());
        // The injection and device submenus are built by helpers; the device one fills its
        // children lazily.
        rows.Add(BuildInjectionSubmenu(s));

        // Audio Device submenu.
        rows.Add(TrayMenuRow.Separator());
        rows.Add(BuildDeviceSubmenu(s));

        // ASK-62: offer a one-click "Restart as administrator" only when the process
        // is NOT already elevated — elevated there's nothing to restart this way.
        if (OperatingSystem.IsWindows() && !IsProcessElevated())
        {
            rows.Add(TrayMenuRow.Separator());
            rows.Add(new TrayMenuRow
            {
                Kind = TrayRowKind.Action,
                Id = "restart-admin",
                Label = _loc.GetString("tray.restartAsAdmin"),
                IconKey = "shield",
                Tooltip = _loc.GetString("tray.restartAsAdmin.tooltip"),
                OnActivate = () => RelaunchElevated(),
            });
        }

        rows.Add(TrayMenuRow.Separator());
        rows.Add(new TrayMenuRow
        {
            Kind = TrayRowKind.Action,
            Id = "quit",
            Label = _loc.GetString("tray.quit"),
            IconKey = "quit",
            OnActivate = () => _requestExit(),
        });

        return new TrayMenuModel { Rows = rows };
    }

    private TrayMenuRow BuildInjectionSubmenu(AppSettings s)
    {
        // Mode and newline values are read once here, so every radio in this submenu reflects the
        // same settings snapshot.
        var current = s.TextInjectionMode;
        var newline = s.RdpNewlineMode;
        var sendKeysChildren = new List<TrayMenuRow>
        {
            new() { Kind = TrayRowKind.Header, Label = _loc.GetString("tray.newlineSubmenu") },
            TrayMenuRow.Separator(),
            NewlineRow("enum.newlineMode.text",     NewlineMode.Text,        newline),
            NewlineRow("enum.newlineMode.returnKey", NewlineMode.ReturnKey,     newline),
            NewlineRow("enum.newlineMode.shiftReturn", NewlineMode.ShiftReturn, newline),
            NewlineRow("enum.newlineMode.ctrlReturn",  NewlineMode.CtrlReturn,  newline),
        };

        // SendKeys is both a radio-like choice and a submenu: it is checked when it is the current
        // mode, clicking it selects SendKeys, and its children choose the newline key.
        return new TrayMenuRow
        {
            Kind = TrayRowKind.Submenu,
            Id = "inject",
            Label = _loc.GetString("tray.textInjectionMode"),
            IconKey = "inject",
            Children = new List<TrayMenuRow>
            {
                new TrayMenuRow
                {
                    Kind = TrayRowKind.Radio,
                    Id = "inject-auto",
                    Label = _loc.GetString("tray.injectionMode.auto"),
                    IconKey = "auto",
                    IsChecked = current == TextInjectionMode.Auto,
                    OnActivate = () => _ = SetInjectionModeAsync(TextInjectionMode.Auto),
                },
                new TrayMenuRow
                {
                    Kind = TrayRowKind.Radio,
                    Id = "inject-clipboard",
                    Label = _loc.GetString("tray.injectionMode.clipboard"),
                    IconKey = "clipboard",
                    IsChecked = current == TextInjectionMode.ClipboardPaste,
                    OnActivate = () => _ = SetInjectionModeAsync(TextInjectionMode.ClipboardPaste),
                },
                new TrayMenuRow
                {
                    Kind = TrayRowKind.Submenu,
                    Id = "inject-sendkeys",
                    Label = _loc.GetString("tray.injectionMode.sendKeys"),
                    IconKey = "sendkeys",
                    IsChecked = current == TextInjectionMode.SendKeys,
                    Children = sendKeysChildren,
                    OnActivate = () => _ = SetInjectionModeAsync(TextInjectionMode.SendKeys),
                },
            },
        };
    }

    /// <summary>
    /// The row Id is built from the enum name, for example "newline-ReturnKey"; picking any newline
    /// row also switches the injection mode to SendKeys in SetNewlineModeAsync.
    /// </summary>
    private TrayMenuRow NewlineRow(string locKey, NewlineMode value, NewlineMode current) =>
        new()
        {
            Kind = TrayRowKind.Radio,
            Id = "newline-" + value,
            Label = _loc.GetString(locKey),
            IsChecked = current == value,
            OnActivate = () => _ = SetNewlineModeAsync(value),
        };

    private TrayMenuRow BuildDeviceSubmenu(AppSettings s)
    {
        // The submenu label uses the device cache as it is when the menu is built, falling back to
        // the no-devices text when no active device name is found.
        var model = TrayDeviceMenu.Build(_devices, s.SelectedAudioDeviceId);
        var selectedId = s.SelectedAudioDeviceId;
        return new TrayMenuRow
        {
            Kind = TrayRowKind.Submenu,
            Id = "device",
            Label = model.ActiveDeviceName ?? _loc.GetString("tray.noDevices"),
            IconKey = "device",
            ChildrenProvider = () => BuildDeviceRows(selectedId),
        };
    }

    private IReadOnlyList<TrayMenuRow> BuildDeviceRows(string? selectedDeviceId)
    {
        var model = TrayDeviceMenu.Build(_devices, selectedDeviceId);
        var rows = new List<TrayMenuRow>(model.Entries.Count);
        foreach (var entry in model.Entries)
        {
            // The closure uses this local, so each row selects its own entry's id.
            var capturedId = entry.Id;
            rows.Add(new()
            {
                Kind = TrayRowKind.Radio,
                Id = "device-" + capturedId,
                Label = entry.Name,
                IsChecked = entry.IsActive,
                OnActivate = () => _ = SelectDeviceAsync(capturedId),
            });
        }
        return rows;
    }

    // ------------------------------------------------------------------
    // Action handlers
    // ------------------------------------------------------------------

    private static bool IsProcessElevated()
    {
        try
        {
            // Membership in the built-in Administrators role is used as the elevation test.
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Elevation self-check failed — assuming not elevated");
            return false;
        }
    }

    private void RelaunchElevated()
    {
        // Elevated relaunch is delegated to the running App; if the current application is some
        // other type, the click does nothing.
        if (Avalonia.Application.Current is App app)
            app.RelaunchElevated();
    }

    private void ToggleRecording()
    {
        try
        {
            // The view model and orchestrator are resolved on each click; if either is missing, or
            // the state is Processing, Injecting or anything other than Idle, Done or Listening,
            // the click has no effect.
            var vm = _sp.GetService<MainViewModel>();
            var orchestrator = _sp.GetService<IPipelineOrchestrator>();
            if (vm is null || orchestrator is null) return;
            switch (orchestrator.CurrentState)
            {
                case PipelineState.Idle:
                case PipelineState.Done:
                    vm.StartRecordingCommand.Execute(null);
                    break;
                case PipelineState.Listening:
                    vm.StopRecordingCommand.Execute(null);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to toggle recording via tray menu");
        }
    }

    private async Task ToggleWhisperAsync()
    {
        try
        {
            // Settings are reloaded rather than taken from the menu snapshot so the flip and save
            // start from the stored values.
            var settings = await _settings.LoadAsync();
            settings.WhisperModeEnabled = !settings.WhisperModeEnabled;
            // Saving with the Transcription kind is one of the kinds OnSettingsChanged reacts to
            // by recomputing the icon; _warmUp runs only after a successful save.
            await _settings.SaveAsync(settings, "TrayMenu", SettingsChangeKind.Transcription, "ToggleWhisperAsync");
            Log.Information("Whisper Mode toggled to {Enabled} via tray", settings.WhisperModeEnabled);
            _warmUp();
        }
        catch (Exception ex) { Log.Error(ex, "Failed to toggle Whisper Mode"); }
    }

    private async Task ToggleSmartInjectionAsync()
    {
        try
        {
            var settings = await _settings.LoadAsync();
            settings.Workspaces.SmartInjectionEnabled = !settings.Workspaces.SmartInjectionEnabled;
            // The Workspaces change kind is what lets OnSettingsChanged switch the icon to or from
            // its workspace variant.
            await _settings.SaveAsync(settings, "TrayMenu", SettingsChangeKind.Workspaces, "ToggleSmartInjectionAsync");
            Log.Information("Smart Injection toggled to {Enabled} via tray", settings.Workspaces.SmartInjectionEnabled);
            _warmUp();
        }
        catch (Exception ex) { Log.Error(ex, "Failed to toggle Smart Injection"); }
    }

    private async Task ToggleAiRefinementAsync()
    {
        try
        {
            var vm = _sp.GetService<MainViewModel>();
            if (vm is null) return;
            // AI refinement and hands-free toggles go through the view model instead of saving
            // settings here, so any extra work it does on toggle happens in one place.
            await vm.ToggleAiRefinementAsync();
        }
        catch (Exception ex) { Log.Error(ex, "Failed to toggle AI Refinement"); }
    }

    private async Task ToggleHandsFreeAsync()
    {
        try
        {
            var vm = _sp.GetService<MainViewModel>();
            if (vm is null) return;
            await vm.ToggleHandsFreeModeAsync();
        }
        catch (Exception ex) { Log.Error(ex, "Failed to toggle Hands-Free Mode"); }
    }

    private async Task SetInjectionModeAsync(TextInjectionMode mode)
    {
        try
        {
            var settings = await _settings.LoadAsync();
            // Picking the mode that is already active is a no-op, so no save and no change event
            // follow.
            if (settings.TextInjectionMode == mode) return;
            settings.TextInjectionMode = mode;
            await _settings.SaveAsync(settings, "TrayMenu", SettingsChangeKind.Transcription, "SetInjectionModeAsync");
            Log.Information("Text Injection Mode set to {Mode} via tray", mode);
        }
        catch (Exception ex) { Log.Error(ex, "Failed to set Text Injection Mode"); }
    }

    private async Task SetNewlineModeAsync(NewlineMode nl)
    {
        try
        {
            var settings = await _settings.LoadAsync();
            // Example: with mode Auto and newline Text, picking Text still counts as a change
            // because the mode switches to SendKeys; with mode SendKeys and newline Text, picking
            // Text saves nothing.
            var changed = settings.RdpNewlineMode != nl || settings.TextInjectionMode != TextInjectionMode.SendKeys;
            settings.RdpNewlineMode = nl;
            settings.TextInjectionMode = TextInjectionMode.SendKeys;
            if (changed)
                await _settings.SaveAsync(settings, "TrayMenu", SettingsChangeKind.Transcription, "SetNewlineModeAsync");
            // This log line is written even when nothing was saved.
            Log.Information("Newline Key set to {NewlineMode} via tray (mode -> SendKeys)", nl);
        }
        catch (Exception ex) { Log.Error(ex, "Failed to set Newline Key"); }
    }

    private async Task SelectDeviceAsync(string deviceId)
    {
        try
        {
            var settings = await _settings.LoadAsync();
            settings.SelectedAudioDeviceId = deviceId;
            // The save uses the AudioDevice kind, to which OnSettingsChanged responds by starting
            // its own refresh.
            await _settings.SaveAsync(settings, "TrayMenu", SettingsChangeKind.AudioDevice, "SelectDeviceAsync");
            // This refresh is unforced, so it joins one in flight or is skipped by the throttle's
            // time check.
            await RefreshDevicesAsync();
        }
        catch (Exception ex) { Log.Error(ex, "Failed to select audio device via tray"); }
    }

    // ------------------------------------------------------------------
    // Keyboard gestures (settings hotkey -> menu item gesture text)
    // ------------------------------------------------------------------

    private static string? GestureText(Abstractions.Settings.HotkeySettings? hotkey, Abstractions.Settings.HotkeySettings? fallback) =>
        BuildMenuGesture(hotkey, fallback)?.ToString();

    private static Avalonia.Input.KeyGesture? BuildMenuGesture(Abstractions.Settings.HotkeySettings? hotkey, Abstractions.Settings.HotkeySettings? fallback)
    {
        // An explicitly disabled hotkey hides the shortcut even when a fallback exists; a missing
        // hotkey or one with key code 0 uses the fallback instead.
        if (hotkey is { Enabled: false })
            return null;
        var effective = hotkey is { KeyCode: > 0 } ? hotkey : fallback;
        if (effective is null || effective.KeyCode == 0)
            return null;
        var key = ConvertHotkeyKeyCode(effective.KeyCode);
        // Keys outside the mapped set produce no gesture, so the row shows no shortcut text
        // instead of a wrong one.
        if (key is null)
            return null;
        var m = effective.Modifiers;
        // Each modifier flag is mapped on its own; for example Ctrl plus Shift with key code 0x4B
        // ('K') becomes KeyGesture(K, Control | Shift).
        var mods = (m.HasFlag(ModifierKeys.Ctrl) ? Avalonia.Input.KeyModifiers.Control : 0)
            | (m.HasFlag(ModifierKeys.Alt) ? Avalonia.Input.KeyModifiers.Alt : 0)
            | (m.HasFlag(ModifierKeys.Shift) ? Avalonia.Input.KeyModifiers.Shift : 0)
            | (m.HasFlag(ModifierKeys.Meta) ? Avalonia.Input.KeyModifiers.Meta : 0);
        return new Avalonia.Input.KeyGesture(key.Value, mods);
    }

    private static Avalonia.Input.Key? ConvertHotkeyKeyCode(int keyCode)
    {
        // Letters, digits and F-keys are mapped by offset, which relies on Avalonia's Key enum
        // keeping A–Z, D0–D9 and F1–F12 in consecutive order; for example 0x72 gives F1 + 2, which
        // is F3.
        if (keyCode is >= ((int)'A') and <= ((int)'Z'))
            return (Avalonia.Input.Key)((int)Avalonia.Input.Key.A + (keyCode - (int)'A'));
        if (keyCode is >= ((int)'0') and <= ((int)'9'))
            return (Avalonia.Input.Key)((int)Avalonia.Input.Key.D0 + (keyCode - (int)'0'));
        if (keyCode is >= 0x70 and <= 0x7B)
            return (Avalonia.Input.Key)((int)Avalonia.Input.Key.F1 + (keyCode - 0x70));

        // Any other code returns null, so BuildMenuGesture shows no shortcut for it.
        return keyCode switch
        {
            0x20 => Avalonia.Input.Key.Space,
            0x09 => Avalonia.Input.Key.Tab,
            0x0A => Avalonia.Input.Key.Return,
            0x1B => Avalonia.Input.Key.Escape,
            0x08 => Avalonia.Input.Key.Back,
            0x7F => Avalonia.Input.Key.Delete,
            _ => null,
        };
    }

    public void Dispose()
    {
        // Disposal is idempotent; setting _disposed first stops later refreshes and icon updates
        // even if a step below throws.
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing is wrapped so one failing removal does not stop the popup and host from
        // being torn down.
        try { _settings.SettingsChanged -= OnSettingsChanged; } catch { /* ignore */ }
        try
        {
            if (_deviceNotifier is not null && _devicesChangedHandler is not null)
                _deviceNotifier.DevicesChanged -= _devicesChangedHandler;
        }
        catch { /* ignore */ }
        _popup?.CloseMenu();
        // The host is cleared after disposal, so later UpdateIconState calls find no host to
        // touch.
        _host?.Dispose();
        _host = null;
    }
}
