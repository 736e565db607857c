using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Events;
using BrasaVik.Core.Llm;
using BrasaVik.Core.Pipeline;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.WakeWord.Executors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Text.Json;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// Main view model for BrasaVik application
/// Extracted from MainWindow.axaml.cs - handles all recording orchestration
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly ILogger<MainViewModel> _logger;
    private readonly ISettingsService _settingsService;
    private readonly IPipelineOrchestrator _pipelineOrchestrator;
    private readonly IGlobalHotkeyService _hotkeyService;
    private readonly IHotkeyConflictDetector? _conflictDetector;
    private readonly IOverlayService? _overlayService;
    private readonly IPipelineWatchdog? _watchdog;
    private readonly IDiagnosticTimeline? _diag;
    private readonly PlatformModelCatalogService? _modelCatalogService;
    private readonly IAiProviderService? _aiProviderService;
    private readonly IWakeWordService? _wakeWordService;
    private readonly WakeWordScheduleService? _scheduleService;
    private readonly IKeystrokeService? _keystrokeService;
    private readonly ISoundEffectService? _soundEffectService;
    private readonly ITextInjectionService? _textInjectionService;
    private readonly CommandActionDispatcher? _actionDispatcher;
    private readonly IBalloonNotificationService? _balloonService;
    private readonly IElevatedHotkeyWatcher? _elevatedHotkeyWatcher;
    private readonly IEventAggregator? _eventAggregator;
    private readonly IActionParamSubstitutor? _actionParamSubstitutor;
    private readonly IDefaultMappingSeeder? _defaultMappingSeeder;
    private readonly IInjectionAbortService? _injectionAbortService;
    private readonly BrasaVik.Abstractions.Localization.ILocalizationService? _localization;
    private readonly MicrophoneReadinessChecker? _micReadiness;
    private readonly IPermissionCheckService? _permissionCheckService;
    private ISystemTrayService? _trayService;

    // Extracted settings cache - reduces settings load frequency on hot paths
    private volatile bool _smartInjectionEnabled;
    private volatile bool _voiceCommandsEnabled;
    private volatile bool _continuousRecordingAfterWake;
    private volatile bool _quickConfirmEnabled;
    private volatile string _quickConfirmPhrase = "ok confirm";
    private volatile int _quickConfirmWindowSeconds = 60;
    private volatile bool _continuousCommandsEnabled = true;
    private volatile bool _showContinuousCommandBalloon = true;
    private volatile string _cancelKeyword = "cancel annika";
    /// <summary>
    /// Acts as a 0/1 flag and is changed only through Interlocked. A value of 1 means a
    /// finish-with-command already queued an action or keystroke for this stop, so the next
    /// quick-confirm window is skipped. The start, error and abort paths reset it to 0, and
    /// OpenQuickConfirmWindowIfEligible reads and clears it in one step.
    /// </summary>
    private int _suppressQuickConfirmForCurrentStop;

    // E0-2: Remembers a voice command spoken with "finish" so it fires AFTER transcription.
    // Interlocked via SetPendingCommand/ConsumePendingCommand.
    private VoiceKeyCombination? _pendingCommand;

    // Pre-baked mapped action deferred until after transcription so the destination window
    // has time to grab focus before SendKeys fires
    private ResolvedMapping? _pendingMappedOutput;

    /// <summary>
    /// Stored with Interlocked.Exchange so the wake-word thread that sets a pending command and the
    /// idle-transition thread that consumes it never both see the same value. Each set overwrites
    /// whatever was pending.
    /// </summary>
    private void SetPendingCommand(VoiceKeyCombination? combo) =>
        System.Threading.Interlocked.Exchange(ref _pendingCommand, combo);

    /// <summary>
    /// Take-and-clear in one atomic step: at most one caller receives a given pending combo, and
    /// every later call returns null until something is set again.
    /// </summary>
    private VoiceKeyCombination? ConsumePendingCommand() =>
        System.Threading.Interlocked.Exchange(ref _pendingCommand, null);

    private void SetPendingMappedOutput(ResolvedMapping? m) =>
        System.Threading.Interlocked.Exchange(ref _pendingMappedOutput, m);

    /// <summary>
    /// Take-and-clear in one atomic step, so the pending mapped action runs at most once even if
    /// Idle is reported twice.
    /// </summary>
    private ResolvedMapping? ConsumePendingMappedOutput() =>
        System.Threading.Interlocked.Exchange(ref _pendingMappedOutput, null);

    private const int EscKeyCode = 0x1B;

    // Hotkey ids as registered with the global hotkey service
    private const int DictationHotkeyId = 1;
    private const int CommandModeHotkeyId = 2;
    private const int CancelRecordingHotkeyId = 3;
    private const int SmartInjectionHotkeyId = 4;
    private const int SecondaryDictationHotkeyId = 5;
    private const int AiRefinementHotkeyId = 6;
    private const int HandsFreeHotkeyId = 7;
    /// <summary>
    /// Negative ids keep the language-cycle keys apart from the positive ids 1–7. OnHotkeyPressed
    /// handles them before the debounce.
    /// </summary>
    private const int LanguagePreviousHotkeyId = -1;
    private const int LanguageNextHotkeyId = -2;

    [ObservableProperty]
    private bool _isInitialized;

    /// <summary>
    /// UTC ticks of the last accepted hotkey or wake-word activation. Both paths share it, so a
    /// hotkey within 600 ms of a wake word is ignored, and the reverse as well.
    /// </summary>
    private long _lastHotkeyTimeTicks;
    /// <summary>
    /// True only while StartRecordingAsync or StartCommandModeAsync is between its start and its
    /// finally. It blocks a second start, and it tells CancelRecording to defer the cancel through
    /// _startupCancelled.
    /// </summary>
    private volatile bool _recordingStarting;
    /// <summary>
    /// Set by Esc or by the watchdog while a start is still awaiting. Each start resets it before
    /// use and checks it once the pipeline reports Listening.
    /// </summary>
    private volatile bool _startupCancelled;
    /// <summary>
    /// A one-shot value. It is set by a finish phrase, handed to the pipeline in
    /// StopRecordingAsync, and then reset to 0 so the next recording does not truncate.
    /// </summary>
    private volatile int _finishPhraseTruncateMs;
    /// <summary>
    /// Once this is true, further background no-mic notices are suppressed for the rest of the
    /// session. Notices from other sources are always shown.
    /// </summary>
    private bool _backgroundNoMicNoticeShown;

    // Short wait lets the capture attach if it is already in flight.
    private static readonly TimeSpan SubscribeCaptureWaitTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Shared debounce window for hotkeys and wake words. Two presses 400 ms apart count as one,
    /// while presses 700 ms apart count as two.
    /// </summary>
    private static readonly TimeSpan HotkeyCooldown = TimeSpan.FromMilliseconds(600);

    public MainViewModel(
        ILogger<MainViewModel> logger,
        ISettingsService settingsService,
        IPipelineOrchestrator pipelineOrchestrator,
        IGlobalHotkeyService hotkeyService,
        IHotkeyConflictDetector? conflictDetector = null,
        IOverlayService? overlayService = null,
        IPipelineWatchdog? watchdog = null,
        PlatformModelCatalogService? modelCatalogService = null,
        IAiProviderService? aiProviderService = null,
        IWakeWordService? wakeWordService = null,
        WakeWordScheduleService? scheduleService = null,
        IKeystrokeService? keystrokeService = null,
        ISoundEffectService? soundEffectService = null,
        ITextInjectionService? textInjectionService = null,
        CommandActionDispatcher? actionDispatcher = null,
        IBalloonNotificationService? balloonService = null,
        IEventAggregator? eventAggregator = null,
        IActionParamSubstitutor? actionParamSubstitutor = null,
        IDefaultMappingSeeder? defaultMappingSeeder = null,
        IDiagnosticTimeline? diagTimeline = null,
        IInjectionAbortService? injectionAbortService = null,
        IElevatedHotkeyWatcher? elevatedHotkeyWatcher = null,
        BrasaVik.Abstractions.Localization.ILocalizationService? localization = null,
        MicrophoneReadinessChecker? micReadiness = null,
        IPermissionCheckService? permissionCheckService = null)
    {
        _diag = diagTimeline; _logger = logger;
        _settingsService = settingsService;
        _pipelineOrchestrator = pipelineOrchestrator;
        _hotkeyService = hotkeyService;
        _conflictDetector = conflictDetector;
        _overlayService = overlayService;
        _watchdog = watchdog;
        _modelCatalogService = modelCatalogService;
        _aiProviderService = aiProviderService;
        _wakeWordService = wakeWordService;
        _scheduleService = scheduleService;
        _keystrokeService = keystrokeService;
        _soundEffectService = soundEffectService;
        _textInjectionService = textInjectionService;
        _actionDispatcher = actionDispatcher;
        _balloonService = balloonService;
        _eventAggregator = eventAggregator;
        _actionParamSubstitutor = actionParamSubstitutor;
        _defaultMappingSeeder = defaultMappingSeeder;
        _injectionAbortService = injectionAbortService;
        _elevatedHotkeyWatcher = elevatedHotkeyWatcher;
        _localization = localization;
        _micReadiness = micReadiness;
        _permissionCheckService = permissionCheckService;

        // Subscribe to model errors, background audio, dictation results, and elevation prompts
        if (_eventAggregator != null)
        {
            _eventAggregator.Subscribe<ModelErrorEvent>(OnModelError);
            _eventAggregator.Subscribe<AudioInputUnavailableEvent>(OnAudioInputUnavailable);
            _eventAggregator.Subscribe<CommandResultReadyEvent>(OnCommandResultReady);
            _eventAggregator.Subscribe<ElevatedTargetEncounteredEvent>(OnElevatedTargetEncountered);
            _eventAggregator.Subscribe<MicrophoneUnusableEvent>(OnMicrophoneUnusable);
        }

        // Surface the elevated-target prompt when a suppressed hotkey is pressed over an admin window.
        if (_elevatedHotkeyWatcher != null)
            _elevatedHotkeyWatcher.ElevatedActivationDetected += OnElevatedActivationDetected;

        // Subscribe to wake word events
        if (_wakeWordService != null)
        {
            _wakeWordService.WakeWordDetected += OnWakeWordDetected;
            _wakeWordService.WakeWordVerificationFailed += OnWakeWordVerificationFailed;
            _wakeWordService.VoiceCommandsSettingDisabled += OnVoiceCommandsSettingDisabled;
            _wakeWordService.FollowUpWindowClosed += OnFollowUpWindowClosed;
        }
    }

    /// <summary>
    /// Initialize the view model and start listening for events
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            _logger.LogInformation("Settings loaded, privacy tier: {Tier}", settings.PrivacyTier);

            // Apply debug logging setting
            if (settings.DebugLoggingEnabled)
            {
                // This only ever raises the level to Debug at startup. Turning the setting off
                // later does not lower it here.
                App.LogLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Debug;
            }

            // Cache settings for hot paths
            CacheSynchronousSettings(settings);

            // Subscribe to pipeline events
            _pipelineOrchestrator.StateChanged += OnPipelineStateChanged;
            _pipelineOrchestrator.ModelAutoSwitched += OnModelAutoSwitched;

            // Subscribe to watchdog recovery events
            if (_watchdog != null)
            {
                _watchdog.RecoveryTriggered += OnWatchdogRecovery;
            }

            // Seed default mappings; a failure does not block startup.
            if (_defaultMappingSeeder != null)
            {
                try
                {
                    await _defaultMappingSeeder.SeedAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Default mapping seeder failed; continuing startup");
                }
            }

            // Subscribe to hotkey press events
            _hotkeyService.HotkeyPressed += OnHotkeyPressed;

            // Register hotkeys from settings
            await RegisterHotkeysFromSettingsAsync(settings);

            // Re-register hotkeys when settings change (FR-5.1.3)
            _settingsService.SettingsChanged += async (_, e) =>
            {
                try
                {
                    // Always update cache on any change
                    CacheSynchronousSettings(e.Settings);

                    if (e.HasChanges(SettingsChangeKind.Hotkeys))
                    {
                        // Every hotkey is dropped before re-registering. Registering over existing
                        // ids could otherwise leave stale bindings. This also drops an Esc hook
                        // that is active during a recording.
                        await _hotkeyService.UnregisterAllHotkeysAsync();
                        await RegisterHotkeysFromSettingsAsync(e.Settings);
                    }

                    if (e.HasChanges(SettingsChangeKind.Audio) && _wakeWordService != null)
                    {
                        await _wakeWordService.ApplyInputDeviceAsync(e.Settings.SelectedAudioDeviceId);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to re-register hotkeys after settings change");
                }
            };

            // Initialize unified model lifecycle manager (ASR + LLM lifecycle)
            var lifecycleManager = App.Services.GetService<IModelLifecycleManager>() as ModelLifecycleManager;
            if (lifecycleManager != null)
            {
                await lifecycleManager.InitializeAsync();
                _logger.LogInformation("Model lifecycle manager initialized");
            }
            else if (settings.LlmProvider.Mode == LlmProviderMode.Local)
            {
                // Fallback: initialize LlamaSharp directly if lifecycle manager not available
                await InitializeLocalLlmAsync(settings.LlmProvider.ActiveLocalModelId);
            }
            else
            {
                _logger.LogInformation("LLM mode is {Mode}, skipping local model init", settings.LlmProvider.Mode);
            }

            // Start wake word detection if enabled (FR-13.2)
            if (_wakeWordService != null && settings.WakeWord.Enabled)
            {
                // A wake-word start failure is kept local, so the rest of initialization,
                // including IsInitialized, still runs.
                try
                {
                    await _wakeWordService.StartAsync(settings.SelectedAudioDeviceId);
                    _logger.LogInformation("Wake word detection started");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to start wake word detection — continuing without it");
                }
            }

            // Start schedule monitoring for wake word (FR-13.7)
            _scheduleService?.Start();

            // Audio path warm-up so the first dictation of the session is ready.
            // Fire-and-forget; failure never blocks startup.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await _pipelineOrchestrator.WarmUpAudioAsync();
            });

            // On launch, sync the platform catalog so a stale user store
            // self-heals without requiring a Settings visit.
            _ = SyncModelCatalogAsync();

            // This line is reached only if everything above succeeded. Any failure leaves
            // IsInitialized false.
            IsInitialized = true;
            _logger.LogInformation("MainViewModel initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize MainViewModel");
        }
    }

    /// <summary>
    /// Cache frequently-accessed settings to avoid excessive disk I/O on hot paths
    /// </summary>
    private void CacheSynchronousSettings(AppSettings settings)
    {
        // These are plain volatile writes, one field at a time. A reader can briefly see a mix of
        // old and new values during a settings change.
        _smartInjectionEnabled = settings.Workspaces.SmartInjectionEnabled;
        _voiceCommandsEnabled = settings.WakeWord.VoiceCommandsEnabled;
        _continuousRecordingAfterWake = settings.WakeWord.ContinuousRecordingAfterWake;
        _quickConfirmEnabled = settings.WakeWord.QuickConfirmEnabled;
        _quickConfirmPhrase = settings.WakeWord.QuickConfirmPhrase;
        _quickConfirmWindowSeconds = settings.WakeWord.QuickConfirmWindowSeconds;
        _continuousCommandsEnabled = settings.WakeWord.ContinuousCommandsEnabled;
        _showContinuousCommandBalloon = settings.WakeWord.ShowContinuousCommandBalloon;
        _cancelKeyword = settings.WakeWord.CancelKeyword;
    }

    /// <summary>
    /// Pre-initialize the local LLM model for faster first use
    /// E7-S4: Added active model selection support.
    /// </summary>
    /// <param name="activeModelId">Optional model ID to initialize. If null, uses first available model.</param>
    public async Task InitializeLocalLlmAsync(string? activeModelId = null)
    {
        var localModelManager = App.Services.GetService<ILocalModelManager>();
        var llamaService = App.Services.GetService<LlamaSharpLocalService>();

        if (localModelManager == null || llamaService == null)
        {
            _logger.LogWarning("Local LLM services not available in DI container");
            return;
        }

        try
        {
            string? modelPath = null;

            // E7-S4: Resolve the explicitly selected model among the downloaded ones
            if (!string.IsNullOrEmpty(activeModelId))
            {
                var models = await localModelManager.GetRecommendedModelsAsync();
                // The id must match a model that is also downloaded. A known but undownloaded id
                // falls back to the default path.
                var activeModel = models.FirstOrDefault(m => m.Id == activeModelId && m.IsDownloaded);

                modelPath = activeModel?.LocalPath;
                _logger.LogInformation("Active local model '{ModelId}': path={Path}",
                    activeModelId, modelPath ?? "(not found)");
            }

            // Fallback: use first available model
            if (modelPath == null)
            {
                modelPath = await localModelManager.GetDefaultModelPathAsync();
            }

            if (modelPath == null)
            {
                _logger.LogWarning("No local GGUF models found. Download a model in Settings > LLM to enable local inference.");
                return;
            }

            _logger.LogInformation("Initializing LlamaSharp with model: {Path}", modelPath);
            await llamaService.InitializeAsync(modelPath);
            _logger.LogInformation("Local LLM model loaded successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize local LLM model");
        }
    }

    /// <summary>
    /// Fetch the live platform catalog at startup and sync it into the local DB.
    /// Guards against stale seed data in user stores created by older app versions.
    /// Non-blocking: failures are logged but do not affect startup or existing models.
    /// </summary>
    private async System.Threading.Tasks.Task SyncModelCatalogAsync()
    {
        if (_modelCatalogService == null || _aiProviderService == null) return;

        try
        {
            _logger.LogInformation("Startup: syncing platform model catalog");
            var fetchedModels = await _modelCatalogService.FetchModelsAsync();
            // An empty fetch is treated as a failed fetch, not as "no models", so the stored
            // built-in models are left as they are.
            if (fetchedModels.Count == 0)
            {
                _logger.LogInformation("Startup model catalog sync returned no models — skipping sync");
                return;
            }

            var models = fetchedModels
                .Select(m => (m.Id, m.DisplayName, m.Provider, m.Tier, m.Type, m.MaxAudioSeconds, m.MaxContextTokens))
                .ToList();

            // Without the built-in provider nothing is stored; the provider takes the catalog when it is created.
            if (await _aiProviderService.GetBuiltInProviderAsync() is null)
            {
                _logger.LogInformation("Startup model catalog sync stored nothing: no built-in platform provider yet");
                return;
            }

            await _aiProviderService.SyncBuiltInModelsFromCatalogAsync(models);
            _logger.LogInformation("Startup model catalog sync complete: {Count} models synced", models.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup model catalog sync failed — app will continue with existing models");
        }
    }

    /// <summary>
    /// Register hotkeys from settings. ESC is registered on demand while recording.
    /// </summary>
    private async Task RegisterHotkeysFromSettingsAsync(AppSettings settings)
    {
        var plan = HotkeyRegistrationPlanner.Build(settings);
        var conflicts = new List<string>();

        // Combos the planner only watches (not registered) go to the elevated watcher. Passing an
        // empty list clears it.
        _elevatedHotkeyWatcher?.SyncActivationHotkeys(
            plan.ElevatedActivationWatch.Select(h => new HotkeyCombo(h.Modifiers, h.KeyCode)).ToList());

        foreach (var hotkey in plan.Registrations)
        {
            // Conflicts are only collected. The hotkey is still registered afterwards.
            CheckHotkeyConflict(hotkey, conflicts);

            // Registration is awaited in plan order. An exception stops the rest of the loop and
            // skips the conflict report.
            await _hotkeyService.RegisterHotkeyAsync(hotkey.Id, hotkey.Modifiers, hotkey.KeyCode, false);
            _logger.LogInformation("Registered {Name} hotkey: {Display}", hotkey.Name, hotkey.DisplayName);
        }

        if (conflicts.Count > 0)
        {
            var conflictMessage = string.Join("\n", conflicts);
            _logger.LogWarning("Hotkey conflicts detected:\n{Conflicts}", conflictMessage);
            HotkeyConflictDetected?.Invoke(conflictMessage);
        }
    }

    /// <summary>Event raised when a hotkey conflict is detected during registration</summary>
    public event Action<string>? HotkeyConflictDetected;

    /// <summary>
    /// Collect a conflict if a planned hotkey conflicts with another app or a reserved OS combo.
    /// Conflicts are logged and surfaced in the UI but don't block registration — the user
    /// may see unexpected behavior if the OS intercepts the hotkey first.
    /// </summary>
    private void CheckHotkeyConflict(PlannedHotkey hotkey, List<string> conflicts)
    {
        if (_conflictDetector != null &&
            _conflictDetector.HasConflict(hotkey.Modifiers, hotkey.KeyCode, out var conflictDescription))
        {
            conflicts.Add($"{hotkey.Name} hotkey ({hotkey.DisplayName}) conflicts with: {conflictDescription}");
        }

        // One hotkey can add two entries, one from the detector and one for an OS-reserved combo.
        if (_hotkeyService.IsReservedHotkey(hotkey.Modifiers, hotkey.KeyCode))
        {
            conflicts.Add($"{hotkey.Name} hotkey ({hotkey.DisplayName}) is reserved by the operating system");
        }
    }

    /// <summary>
    /// Handle hotkey press events
    /// </summary>
    private void OnHotkeyPressed(object? sender, HotkeyPressedEventArgs e)
    {
        if (_pipelineOrchestrator == null) return;

        // ESC cancels recording or processing, or stops an in-progress injection
        if (e.HotkeyId == CancelRecordingHotkeyId)
        {
            // Check PipelineState first; _recordingStarting is a narrow race-window guard
            var state = _pipelineOrchestrator.CurrentState;
            // Esc cancels while recording or processing, and also while a start is still in
            // flight. Otherwise it only aborts typing that is in progress.
            if (state is PipelineState.Listening or PipelineState.Processing || (_recordingStarting))
            {
                _logger.LogInformation("ESC pressed — cancelling recording");
                CancelRecording();
            }
            else if (_injectionAbortService?.TryAbort() == true)
            {
                // Abort any in-flight dictation / command typing between characters.
                _logger.LogInformation("ESC pressed — stopping in-progress text injection");
            }

            return;
        }

        // Cycle language on the open overlay
        if (e.HotkeyId is LanguagePreviousHotkeyId or LanguageNextHotkeyId)
        {
            var overlay = _overlayService;
            // Cycling happens only on a visible overlay that is not in its active state. Previous
            // moves by −1 and Next by +1.
            if (overlay?.IsVisible == true && !overlay.IsOverlayActive)
            {
                _overlayService!.CycleLanguage(e.HotkeyId == LanguagePreviousHotkeyId ? -1 : 1);
            }
            return;
        }

        // The smart-injection toggle comes before the debounce, so it never consumes the 600 ms
        // window.
        if (e.HotkeyId == SmartInjectionHotkeyId)
        {
            _ = ToggleSmartInjectionAsync();
            return;
        }

        // Debounce: prevent rapid repeated activations (600ms)
        var now = DateTime.UtcNow.Ticks;
        var prev = System.Threading.Interlocked.Read(ref _lastHotkeyTimeTicks);
        // Ticks are 100 ns, so 600 ms equals 6,000,000 ticks.
        if (TimeSpan.FromTicks(now - prev) < HotkeyCooldown)
        {
            _logger.LogDebug("Hotkey ignored (debounce, {Elapsed}ms since last)", TimeSpan.FromTicks(now - prev).TotalMilliseconds);
            return;
        }

        // Atomically claim the window — if another activation won, ignore this one
        if (System.Threading.Interlocked.CompareExchange(ref _lastHotkeyTimeTicks, now, prev) != prev)
        {
            _logger.LogDebug("Hotkey ignored (another activation claimed this window first)");
            return;
        }

        // AI Refinement Toggle
        if (e.HotkeyId == AiRefinementHotkeyId)
        {
            _ = ToggleAiRefinementAsync();
            return;
        }

        // Hands-Free Mode Toggle
        if (e.HotkeyId == HandsFreeHotkeyId)
        {
            _ = ToggleHandsFreeModeAsync();
            return;
        }

        var isCommandMode = e.HotkeyId == CommandModeHotkeyId;
        var isDictation = e.HotkeyId == DictationHotkeyId || e.HotkeyId == SecondaryDictationHotkeyId;

        // In Idle or Error a press starts a session. In Listening only dictation keys stop it. In
        // Processing or Delivering the press is ignored, although it still used up the debounce
        // window.
        switch (_pipelineOrchestrator.CurrentState)
        {
            case PipelineState.Idle:
            case PipelineState.Error:
                if (isCommandMode)
                {
                    _ = StartCommandModeAsync();
                }
                else if (isDictation)
                {
                    _diag?.Mark("trigger_received", "hotkey");
                    _ = PauseWakeWordAndStartRecordingAsync(triggeredByVoice: false);
                }
                break;

            case PipelineState.Listening:
                // Recording is live — stop it.
                if (isDictation)
                {
                    _ = StopRecordingAsync();
                }
                break;
        }
    }

    /// <summary>
    /// Toggle AI refinement on/off from a global hotkey.
    /// Keeps the settings UI and runtime state in sync. (PA-1, PA-6)
    /// </summary>
    public async Task ToggleAiRefinementAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            // Load, flip, save: two toggles close together can both read the same value and cancel
            // each other out.
            settings.AiRefinementEnabled = !settings.AiRefinementEnabled;
            await _settingsService.SaveAsync(settings, "Hotkey", SettingsChangeKind.Dictation, "ToggleAiRefinementAsync");

            _logger.LogInformation("AI Refinement toggled to {Enabled} via hotkey", settings.AiRefinementEnabled);

            // Warm the local models off this method's await chain so the toggle stays snappy.
            _ = Task.Run(async () =>
            {
                try
                {
                    var lifecycleManager = App.Services.GetService<IModelLifecycleManager>();
                    if (lifecycleManager != null)
                    {
                        lifecycleManager.RecordActivity();
                        await lifecycleManager.EnsureLoadedAsync(ManagedModelKind.Whisper);
                        await lifecycleManager.EnsureLoadedAsync(ManagedModelKind.Llm);
                    }

                    // Re-prime the audio path only while Idle — a hotkey toggle mid-capture
                    // would stop the live recording.
                    if (_pipelineOrchestrator.CurrentState == PipelineState.Idle)
                    {
                        await _pipelineOrchestrator.WarmUpAudioAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Background warm-up after AI refinement toggle failed");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle AI Refinement via hotkey");
        }
    }

    /// <summary>
    /// Toggle Hands-Free Mode (voice commands) on/off from a global hotkey.
    /// Also enables/disables wake word detection and command listening accordingly. (FR-6: V3)
    /// </summary>
    public async Task ToggleHandsFreeModeAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            var newEnabled = !settings.WakeWord.Enabled;
            settings.WakeWord.Enabled = newEnabled;
            // Hands-free sets both flags to the same value, so turning it off also disables voice
            // commands.
            settings.WakeWord.VoiceCommandsEnabled = newEnabled;
            await _settingsService.SaveAsync(settings, "Hotkey", SettingsChangeKind.WakeWord, "ToggleHandsFreeModeAsync");

            _logger.LogInformation("Hands-Free Mode toggled to {Enabled} via hotkey", newEnabled);

            // Start or stop wake word service
            if (_wakeWordService == null) return;

            // The service is started only from NotInitialized and stopped only from Listening. A
            // Paused service is left as it is.
            if (newEnabled && _wakeWordService.State == WakeWordState.Stopped)
            {
                if (!_wakeWordService.IsModelDownloaded())
                    await _wakeWordService.DownloadModelAsync();
                await _wakeWordService.StartAsync(settings.SelectedAudioDeviceId);
            }
            else if (!newEnabled && _wakeWordService.State == WakeWordState.Listening)
            {
                await _wakeWordService.StopAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle Hands-Free Mode via hotkey");
        }
    }

    private void ExecuteMappedVoiceCommand(ResolvedMapping mapping, string phrase)
    {
        _logger.LogInformation("Mapped command: \"{Phrase}\" → {ActionType}({Params})",
            phrase, mapping.ActionType, mapping.ActionParamsJson);
        // Best-effort background execution — not tied to a recording
        _ = Task.Run(async () =>
        {
            try
            {
                // willRearmFollowUp is true because the finally block below re-arms the follow-up
                // window itself.
                await InjectMappedOutputAsync(mapping, willRearmFollowUp: true);
            }
            finally
            {
                // This runs even when the injection threw, so the listener and the follow-up
                // window always recover.
                await RefreshWakeWordListenerAsync("direct mapped voice command");
                ArmFollowUpWindowAfterAction();
            }
        });
    }

    /// <summary>
    /// Execute a pre-baked mapped action and show balloon notification.
    /// Called after a short delay to ensure recording stopped and destination window has focus.
    /// </summary>
    private async Task InjectMappedOutputAsync(ResolvedMapping mapping, bool willRearmFollowUp)
    {
        // Abortable injection: let the user stop a long character-typed action with Esc.
        var abortToken = CancellationToken.None;
        var escRegistered = false;
        try
        {
            _soundEffectService?.PlayCommand();
            // A short pause after the cue sound, before any keystrokes are sent.
            await Task.Delay(50);

            if (_actionDispatcher == null)
            {
                _logger.LogWarning("No action dispatcher available for mapped output");
                return;
            }

            // History-aware mappings pull their text at execution time; the substitutor
            // builds the final action parameters.
            var substitution = _actionParamSubstitutor != null
                ? await _actionParamSubstitutor.ResolveAsync(mapping.ActionType, mapping.ActionParamsJson)
                : null;
            // The substituted params replace the stored ones. If there is no substitutor or no
            // result, the mapping's own params are used.
            var resolvedMapping = new ResolvedMapping(
                mapping.ActionType,
                substitution?.ActionParamsJson ?? mapping.ActionParamsJson);

            // Begin the abortable window before dispatch and pay the RegisterHotKey cost only while
            // this pipeline is Idle.
            if (_injectionAbortService != null)
                abortToken = _injectionAbortService.Begin();

            // Esc is claimed here only when no recording owns it. During Listening, Processing or
            // startup the recording's Esc registration stays in place.
            if (_pipelineOrchestrator?.CurrentState == PipelineState.Idle && !_recordingStarting)
            {
                try
                {
                    await _hotkeyService.RegisterHotkeyAsync(CancelRecordingHotkeyId, ModifierKeys.None, EscKeyCode, true);
                    escRegistered = true;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ESC registration for injection abort failed — voice stop still available");
                }
            }

            await _actionDispatcher.ExecuteAsync(
                resolvedMapping.ActionType, resolvedMapping.ActionParamsJson, substitution, abortToken);

            // History action found nothing to paste: say so instead of showing the normal
            // success balloon, which would falsely imply text was injected.
            if (substitution?.NoTranscript == true)
            {
                _balloonService?.Show(new BalloonNotification(
                    "No previous text to insert", null, null, BalloonSeverity.Info,
                    TimeSpan.FromSeconds(4), null, false, null, null, null, null, false, false));
                return;
            }

            // Quick-confirm lets the user press Enter shortly after a command to submit.
            OpenQuickConfirmWindowForMappedOutputIfEligible(resolvedMapping);

            var title = FormatCommandBalloonTitle(resolvedMapping.ActionType, resolvedMapping.ActionParamsJson);
            _balloonService?.Show(new BalloonNotification(
                title, null, null, BalloonSeverity.Success,
                TimeSpan.FromSeconds(5), null, false, null, null, null, null, false, willRearmFollowUp));
        }
        // Abort is a user cancel, not an error: own sound, own balloon.
        catch (InjectionAbortedException ex)
        {
            _logger.LogInformation("Mapped-command injection stopped by user after {Typed}/{Total} chars",
                ex.TypedChars, ex.TotalChars);
            _soundEffectService?.PlayError();
            _balloonService?.Show(new BalloonNotification(
                "Typing stopped", $"{ex.TypedChars} of {ex.TotalChars} characters typed", null, BalloonSeverity.Info,
                TimeSpan.FromSeconds(3), null, false, null, null, null, null, false, false));
        }
        catch (ElevatedTargetInjectionException ex)
        {
            _logger.LogInformation("Mapped-command injection blocked — target is elevated ({App})",
                ex.Target.AppLabel ?? "(unknown)");
            _soundEffectService?.PlayError();
            ShowElevatedTargetPrompt(ex.Target);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to execute mapped action: {ActionType}", mapping.ActionType);
            var title = FormatCommandBalloonTitle(mapping.ActionType, mapping.ActionParamsJson);
            _balloonService?.Show(new BalloonNotification(
                $"Command failed: {title}", null, null, BalloonSeverity.Error,
                TimeSpan.FromSeconds(5), null, true, null, null, null, null, false, false));
        }
        finally
        {
            // Release the abortable window.
            if (_injectionAbortService != null && abortToken != CancellationToken.None)
                _injectionAbortService.End(abortToken);

            // Esc is released only if this method registered it and the pipeline is still Idle, so
            // a recording that started meanwhile keeps its hook.
            if (escRegistered)
            {
                if (_pipelineOrchestrator?.CurrentState == PipelineState.Idle && !_recordingStarting)
                    _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
            }
        }
    }

    /// <summary>
    /// Arms the quick-confirm window when post-action Enter should be available,
    /// as decided by <see cref="MappedQuickConfirmEvaluator"/>.
    /// </summary>
    private void OpenQuickConfirmWindowForMappedOutputIfEligible(ResolvedMapping mapping)
    {
        // Continuous commands mode keeps its own follow-up window open for the next
        // command; skip arming quick confirm.
        if (_continuousCommandsEnabled) return;

        if (!_quickConfirmEnabled || _wakeWordService == null) return;
        if (!MappedQuickConfirmEvaluator.ShouldOpenWindow(mapping)) return;

        if (!TryOpenQuickConfirmWindow()) return;

        _logger.LogInformation(
            "Opened quick confirm window for mapped SendKeys voice command ({Seconds}s)",
            Math.Clamp(_quickConfirmWindowSeconds, 1, 300));
    }

    /// <summary>
    /// Sends Enter in response to the quick-confirm phrase without
    /// needing to speak the wake word again.
    /// </summary>
    private async Task SendQuickConfirmEnterAsync()
    {
        if (_keystrokeService == null)
        {
            _logger.LogWarning("Quick confirm detected but no keystroke service is available");
            return;
        }

        try
        {
            try
            {
                _soundEffectService?.PlayCommand();
                await Task.Delay(50);
                await _keystrokeService.SendKeyCombinationAsync(new VoiceKeyCombination { Key = "enter" });
                _logger.LogInformation("Quick confirm sent Enter");
            }
            catch (ElevatedTargetInjectionException ex)
            {
                _logger.LogInformation("Quick confirm Enter blocked — target is elevated ({App})",
                    ex.Target.AppLabel ?? "(unknown)");
                ShowElevatedTargetPrompt(ex.Target);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send quick confirm Enter");
                _balloonService?.Show(new BalloonNotification(
                    "Quick confirm failed", "BrasaVik could not press Enter in the active app.", null, BalloonSeverity.Error,
                    TimeSpan.FromSeconds(5), null, true, null, null, null, null, false, false));
            }
        }
        finally
        {
            // The listener refresh and follow-up arming happen whether the Enter succeeded, was
            // blocked or failed.
            await RefreshWakeWordListenerAsync("quick confirm");
            ArmFollowUpWindowAfterAction();
        }
    }

    /// <summary>
    /// Announces the follow-up listen window (only when the notification is enabled).
    /// Clicking the balloon closes the window early.
    /// </summary>
    private void ShowFollowUpBalloonIfEnabled(int seconds, bool continuesOpenSession)
    {
        if (!_showContinuousCommandBalloon || _balloonService == null) return;

        // Never stack a new balloon on top of another one.
        if (_balloonService.IsFollowUpBalloonVisible()) return;

        // A blank cancel keyword falls back to the word "cancel" in the hint text.
        var cancelWord = string.IsNullOrWhiteSpace(_cancelKeyword) ? "cancel" : _cancelKeyword;
        _balloonService.Show(new BalloonNotification(
            "Listening for your next command",
            $"Say it now — no wake word needed. Say \"{cancelWord}\" or click to stop.",
            null,
            BalloonSeverity.Info,
            null,
            null,
            false,
            TimeSpan.FromSeconds(seconds),
            () => _wakeWordService?.CloseFollowUpCommandWindow(),
            // The balloon shows whatever time remains until the window's deadline.
            () => _wakeWordService?.FollowUpDeadlineUtc is { } deadline
                ? deadline - DateTime.UtcNow
                : null,
            FollowUpBalloonCollapseAfter,
            continuesOpenSession,
            false));
    }

    /// <summary>
    /// Continuous commands: after an action the follow-up window opens, so the next command needs
    /// no wake word, and the balloon announces it. It lasts as long as the quick-confirm window.
    /// </summary>
    private void ArmFollowUpWindowAfterAction()
    {
        if (!_continuousCommandsEnabled || _wakeWordService == null) return;
        var seconds = Math.Clamp(_quickConfirmWindowSeconds, 1, 300);
        _wakeWordService.OpenFollowUpCommandWindow(TimeSpan.FromSeconds(seconds));
        ShowFollowUpBalloonIfEnabled(seconds, continuesOpenSession: false);
    }

    /// <summary>
    /// How long the follow-up heads-up stays in full form before collapsing.
    /// </summary>
    private static readonly TimeSpan FollowUpBalloonCollapseAfter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Human-readable headline for the command balloon: names the app/target the
    /// command acted on, so "open notepad" confirms "Opening Notepad" rather than
    /// just "Command".
    /// Falls back to the bare action label when the params don't carry an identifier.
    /// </summary>
    private static string FormatCommandBalloonTitle(CommandActionType actionType, string paramsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            var root = doc.RootElement;

            // Prefer the friendly display name; fall back to the raw identifier,
            // then URL/text/file for the target-free actions.
            string? target =
                (root.TryGetProperty("AppDisplayName", out var dn) ? dn.GetString() : null) ??
                (root.TryGetProperty("AppIdentifier", out var t) ? t.GetString() : null) ??
                (root.TryGetProperty("Url", out var u) ? u.GetString() : null) ??
                (root.TryGetProperty("Text", out var x) ? x.GetString() : null) ??
                (root.TryGetProperty("FilePath", out var p) ? p.GetString() : null);

            return actionType switch
            {
                CommandActionType.OpenApp => $"Opening {target ?? "app"}",
                CommandActionType.CloseApp => $"Closing {target ?? "app"}",
                CommandActionType.ForceCloseApp => $"Force closing {target ?? "app"}",
                CommandActionType.BringToFront => $"Bringing {target ?? "app"} to front",
                CommandActionType.SendToBack => $"Sending {target ?? "app"} to back",
                CommandActionType.HideApp => $"Hiding {target ?? "app"}",
                CommandActionType.OpenUrl => $"Opening {target ?? "URL"}",
                CommandActionType.OpenFile => $"Opening {target ?? "file"}",
                CommandActionType.SendKeys => FormatSendKeysTitle(root, target),
                CommandActionType.KeyCombo => "Key combo sent",
                _ => $"Command: {actionType}"
            };
        }
        catch
        {
            return $"Command: {actionType}";
        }
    }

    private static string FormatSendKeysTitle(JsonElement root, string? text)
    {
        // GetBoolean throws when the value is not a JSON bool. The caller's catch then gives the
        // generic title.
        var pressEnter = root.TryGetProperty("SendEnterAfter", out var sendEnter) && sendEnter.GetBoolean();
        var secret = root.TryGetProperty("IsSecret", out var secretProp) && secretProp.GetBoolean();
        var hasText = !string.IsNullOrWhiteSpace(text);

        // Enter alone, with no text, is reported as a key press and not as typing.
        if (!hasText && pressEnter)
            return "Pressed: Enter";

        if (secret)
        {
            // Never surface the typed literal for secrets — just the suffix action (if any).
            return pressEnter ? "Typed: •••••••• + Enter" : "Typed: ••••••••";
        }

        // Text longer than 30 characters keeps its first 30 and gets an ellipsis. For example, a
        // 45-character string shows as 30 characters plus "…".
        var t = !hasText ? "text" : text!.Length <= 30 ? text : text[..30] + "…";
        return pressEnter ? $"Typed: {t} + Enter" : $"Typed: {t}";
    }

    private void OnVoiceCommandsSettingDisabled(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _balloonService?.Show(new BalloonNotification(
                "Voice commands not enabled",
                "Enable voice commands in Hands-Free settings to use this feature.",
                null,
                BalloonSeverity.Warning,
                TimeSpan.FromSeconds(8),
                new[] { new BalloonAction("Enable in Settings", () =>
                {
                    if (Avalonia.Application.Current is App app)
                        app.NavigateToHandsFreeSettings();
                })},
                true, null, null, null, null, false, false));
        });
    }

    /// <summary>
    /// Refreshes the wake-word listener after a command result so the detector
    /// is ready for the next wake phrase.
    /// </summary>
    private async Task RefreshWakeWordListenerAsync(string reason)
    {
        if (_wakeWordService == null)
            return;

        // Refreshing while not Idle could disturb the capture handed to the pipeline, so the
        // refresh is skipped until the next Idle transition.
        if (_pipelineOrchestrator.CurrentState != PipelineState.Idle)
        {
            _logger.LogDebug(
                "Skipping wake word refresh after {Reason} because pipeline state is {State}",
                reason,
                _pipelineOrchestrator.CurrentState);
            return;
        }

        try
        {
            await _wakeWordService.RefreshAsync();
            _logger.LogInformation("Wake word listener refreshed after {Reason} — ready for next wake phrase", reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh wake word listener after {Reason}", reason);
        }
    }

    private void OnWakeWordDetected(object? sender, WakeWordDetectedEventArgs e)
    {
        if (_pipelineOrchestrator == null) return;

        _logger.LogInformation("Wake word detected: \"{Keyword}\" type={Type}", e.Keyword, e.TriggerType);

        // Debounce: prevent rapid repeated wake word activations (600ms)
        var now = DateTime.UtcNow.Ticks;
        var prev = System.Threading.Interlocked.Read(ref _lastHotkeyTimeTicks);
        if (TimeSpan.FromTicks(now - prev) < HotkeyCooldown)
        {
            _logger.LogDebug("Wake word ignored (debounce)");
            return;
        }
        // A plain exchange, not a compare-and-swap as in OnHotkeyPressed. A hotkey and a wake word
        // at the same moment could both pass the check.
        System.Threading.Interlocked.Exchange(ref _lastHotkeyTimeTicks, now);

        switch (e.TriggerType)
        {
            case WakeWordTriggerType.Wake:
                if (_pipelineOrchestrator.CurrentState == PipelineState.Idle)
                {
                    _diag?.Mark("trigger_received", "wake_word");
                    _ = PauseWakeWordAndStartRecordingAsync(triggeredByVoice: true);
                    return;
                }
                break;

            case WakeWordTriggerType.CommandModeActivate:
                if (_pipelineOrchestrator.CurrentState == PipelineState.Idle)
                {
                    _ = StartCommandModeAsync();
                    return;
                }
                break;

            // A finish phrase that carries a mapped command throws away the dictation and runs the
            // command instead.
            case WakeWordTriggerType.StopCutoff:
                // A mapped command spoken in the same utterance wins over an active dictation session.
                if (_voiceCommandsEnabled && e.MappedOutput != null)
                {
                    if (_pipelineOrchestrator.CurrentState == PipelineState.Listening)
                        CancelRecording();

                    ExecuteMappedVoiceCommand(e.MappedOutput, e.CommandName ?? e.Keyword);
                    return;
                }

                if (_pipelineOrchestrator.CurrentState != PipelineState.Listening)
                    return;

                // The phrase length and text are stored before the stop, so the stop can cut the
                // spoken finish phrase out of the audio and the transcript.
                _finishPhraseTruncateMs = e.EstimatedPhraseDurationMs;
                _pipelineOrchestrator.FinishPhraseTextToStrip = e.Keyword;
                _logger.LogInformation("Stop/cut-off phrase detected: \"{Keyword}\" — stopping recording", e.Keyword);
                _ = StopRecordingAsync();
                return;

            case WakeWordTriggerType.Finish:
                if (_pipelineOrchestrator.CurrentState == PipelineState.Listening)
                {
                    _finishPhraseTruncateMs = e.EstimatedPhraseDurationMs;
                    _pipelineOrchestrator.FinishPhraseTextToStrip = e.Keyword;

                    // Mapped action (built-in pattern or user-bound): pre-bake and execute after transcription completes
                    if (_voiceCommandsEnabled && e.MappedOutput != null)
                    {
                        // Mapped output and legacy combo are exclusive. Setting one always clears
                        // the other, so Idle runs at most one of them.
                        SetPendingMappedOutput(e.MappedOutput);
                        SetPendingCommand(null);
                        Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 1);
                        _ = StopRecordingAsync();
                    }
                    else
                    {
                        // Legacy VK combo path
                        var combo = _voiceCommandsEnabled && e.CommandName != null
                            ? VoiceKeyCombination.TryParse(e.CommandName)
                            : null;
                        SetPendingCommand(combo);
                        SetPendingMappedOutput(null);
                        if (combo != null)
                            Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 1);
                        _ = StopRecordingAsync();
                    }
                    return;
                }
                break;

            case WakeWordTriggerType.Cancel:
                if (_pipelineOrchestrator.CurrentState == PipelineState.Listening)
                {
                    _logger.LogInformation("Cancel phrase detected — cancelling recording");
                    CancelRecording();
                    return;
                }
                break;

            case WakeWordTriggerType.Command:
                if (!_voiceCommandsEnabled)
                {
                    _logger.LogDebug("Voice command ignored (disabled in settings)");
                    return;
                }

                // Prefer MappedOutput — covers built-in patterns AND user mappings.
                // Per spec §3.4/§14.5: voice commands work in any state — no Listening gate.
                if (e.MappedOutput != null)
                {
                    ExecuteMappedVoiceCommand(e.MappedOutput, e.Keyword);
                    return;
                }

                // No mapping — fall back to legacy CommandName routing.
                var singleCombo = e.CommandName != null ? VoiceKeyCombination.TryParse(e.CommandName) : null;
                // A sequence is tried only when the name is not a single combo.
                var sequence = singleCombo == null && e.CommandName != null
                    ? VoiceKeyCombination.TryParseSequence(e.CommandName)
                    : null;

                // If parsing succeeds but there is no keystroke service, control falls through to
                // the unknown-command balloon.
                if (singleCombo != null || sequence != null)
                {
                    if (_keystrokeService != null)
                    {
                        if (singleCombo != null)
                            _logger.LogInformation("Voice command: {Command} → {Combo}", e.CommandName, singleCombo);
                        else
                            _logger.LogInformation("Voice command sequence: {Command} → {Count} keys", e.CommandName, sequence!.Count);
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                _soundEffectService?.PlayCommand();
                                await Task.Delay(50);
                                if (singleCombo != null)
                                    await _keystrokeService.SendKeyCombinationAsync(singleCombo);
                                else
                                    foreach (var key in sequence!)
                                    {
                                        await _keystrokeService.SendKeyCombinationAsync(key);
                                        // 50 ms between the keys of a sequence, so the target app
                                        // sees separate presses.
                                        await Task.Delay(50);
                                    }
                            }
                            catch (ElevatedTargetInjectionException ex)
                            {
                                _logger.LogInformation("Direct voice command blocked — target is elevated ({App})",
                                    ex.Target.AppLabel ?? "(unknown)");
                                ShowElevatedTargetPrompt(ex.Target);
                            }
                            catch (Exception ex)
                            {
                                var comboLabel = singleCombo?.ToString() ?? e.CommandName ?? "sequence";
                                _logger.LogWarning(ex, "Failed to send voice command: {Combo}", comboLabel);
                                _balloonService?.Show(new BalloonNotification(
                                    $"Command failed: {comboLabel}", null, null, BalloonSeverity.Error,
                                    TimeSpan.FromSeconds(5), null, true, null, null, null, null, false, false));
                            }
                            finally
                            {
                                await RefreshWakeWordListenerAsync("direct voice command");
                                ArmFollowUpWindowAfterAction();
                            }
                        });
                        return;
                    }
                }

                // Unknown command — warn and point the user at the setup.
                _logger.LogWarning("Unknown voice command: \"{Command}\"", e.CommandName ?? e.Keyword);
                _balloonService?.Show(new BalloonNotification(
                    $"Unknown command: \"{(e.CommandName ?? e.Keyword)}\"",
                    "Check voice command setup in Settings → Hands-Free",
                    null, BalloonSeverity.Error,
                    TimeSpan.FromSeconds(5), null, true, null, null, null, null, false, false));
                // This path does not arm the follow-up window; it only refreshes the listener.
                _ = Task.Run(() => RefreshWakeWordListenerAsync("unresolved direct voice command"));
                return;

            case WakeWordTriggerType.QuickConfirm:
                _ = Task.Run(SendQuickConfirmEnterAsync);
                return;

            case WakeWordTriggerType.InjectionStopped:
                // Stop typing — user says "stop" during or between injections
                _logger.LogInformation("Injection stopped by voice: \"{Phrase}\"", e.Keyword);
                return;
        }

        // Reached only when a trigger does not match the current state, for example StartDictation
        // while already Listening.
        _logger.LogDebug("Wake word {Type} ignored in state {State}", e.TriggerType, _pipelineOrchestrator.CurrentState);
    }

    private void OnFollowUpWindowClosed(object? sender, EventArgs e)
    {
        // Drop the countdown balloon so it doesn't linger after the window it describes is gone.
        _balloonService?.DismissCountdown();
    }

    private void OnWakeWordVerificationFailed(object? sender, EventArgs e)
    {
        _logger.LogInformation("Wake verification failed — cancelling optimistically-started recording");
        // This calls the pipeline directly and does not go through CancelRecording, so the tray,
        // the Esc hook and the subscription are not touched here.
        _pipelineOrchestrator?.CancelRecording();
    }

    /// <summary>
    /// Pause the wake word detector, then start recording (FR-13.1)
    /// </summary>
    private async Task PauseWakeWordAndStartRecordingAsync(bool triggeredByVoice)
    {
        // Pre-speech audio is seeded only for voice starts with continuous recording on. A hotkey
        // start never replays buffered audio.
        if (await TrySubscribePipelineToWakeWordAsync(seedPreSpeech: triggeredByVoice && _continuousRecordingAfterWake))
        {
            await StartRecordingAsync();
            return;
        }

        // On Linux, pause the background capture first, then open dictation's own capture.
        if (_wakeWordService != null && OperatingSystem.IsLinux())
        {
            try { await _wakeWordService.PauseAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to pause wake word mic before opening capture"); }
            await StartRecordingAsync();
            return;
        }

        // Run PauseAsync in the background so it overlaps the capture start.
        var pauseTask = _wakeWordService != null
            ? Task.Run(async () =>
            {
                try
                {
                    await _wakeWordService.PauseAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to pause wake word mic");
                }
            })
            : Task.CompletedTask;

        await StartRecordingAsync();

        await pauseTask;
    }

    /// <summary>
    /// Hand the microphone tap to the pipeline instead of opening a second capture
    /// (HF-1: shared capture). Returns true when the wake-word service accepted the subscription.
    /// </summary>
    private async Task<bool> TrySubscribePipelineToWakeWordAsync(bool seedPreSpeech)
    {
        if (_wakeWordService == null)
        {
            _logger.LogDebug("Subscribe: skipped — wake-word service not registered");
            return false;
        }
        if (_pipelineOrchestrator is not IPipelineAudioReceiver receiver)
        {
            _logger.LogWarning("Subscribe: skipped — pipeline does not implement IPipelineAudioReceiver");
            return false;
        }
        // With no open wake-word stream there is no audio to share; the pipeline opens its own capture.
        if (!_wakeWordService.IsStreamOpen)
        {
            _logger.LogDebug("Subscribe: skipped — wake-word stream not open");
            return false;
        }

        return await _wakeWordService.TryBeginPipelineSubscriptionAsync(
            receiver, seedPreSpeech, SubscribeCaptureWaitTimeout);
    }

    /// <summary>
    /// Start recording (triggered by hotkey)
    /// </summary>
    [RelayCommand]
    private async Task StartRecordingAsync()
    {
        if (_pipelineOrchestrator == null) return;
        // Guard against double-start (user double-tapping hotkey during registration)
        if (_recordingStarting) return;

        try
        {
            // Close quick-confirm and follow-up windows — new dictation session gets a clean slate
            _wakeWordService?.CloseQuickConfirmWindow();
            _wakeWordService?.CloseFollowUpCommandWindow();
            _balloonService?.DismissCountdown();
            Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 0);

            _startupCancelled = false; // reset per-recording; set by Esc if pressed before this runs
            _recordingStarting = true;
            _watchdog?.NotifyPhaseEntered(WatchdogPhase.Recording);
            // Esc is registered before the pipeline starts, so it can already cancel during
            // startup.
            await _hotkeyService.RegisterHotkeyAsync(CancelRecordingHotkeyId, ModifierKeys.None, EscKeyCode, true);
            await _pipelineOrchestrator.StartRecordingAsync();
            // If the pipeline did not reach Listening, abort: leave tray in Normal.
            if (_pipelineOrchestrator.CurrentState != PipelineState.Listening)
            {
                UpdateTrayIcon(TrayIconState.Normal);
                await _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
                return;
            }
            // Cancel pressed during the await — discard the pending startup so the
            // pipeline can return to Idle cleanly and accept future recordings.
            if (_startupCancelled)
            {
                _logger.LogInformation("Deferred startup cancel — pipeline now Listening, cancelling");
                _pipelineOrchestrator.CancelRecording();
                return;
            }
            UpdateTrayIcon(TrayIconState.Listening);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start recording");
            // Unregister the ESC hook so it doesn't consume presses
            await _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
        }
        finally
        {
            // Cleared on every path, so a failed start never blocks later starts.
            _recordingStarting = false;
            _watchdog?.NotifyPhaseExited(WatchdogPhase.Recording);
        }
    }

    /// <summary>
    /// Start command mode recording (triggered by hotkey or wake word)
    /// </summary>
    [RelayCommand]
    private async Task StartCommandModeAsync()
    {
        if (_pipelineOrchestrator == null) return;

        // Close any open follow-up window — command mode takes priority
        _wakeWordService?.CloseQuickConfirmWindow();
        _wakeWordService?.CloseFollowUpCommandWindow();
        _balloonService?.DismissCountdown();
        Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 0);

        // HF-1: hand the tap to the pipeline via subscription. Fallback pause covers
        // only the decline path.
        if (!await TrySubscribePipelineToWakeWordAsync(seedPreSpeech: false) &&
            _wakeWordService != null)
        {
            try
            {
                await _wakeWordService.PauseAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to pause wake word mic for command mode");
            }
        }

        try
        {
            _startupCancelled = false; // reset per-recording; set by Esc if pressed before this runs
            _recordingStarting = true;
            _watchdog?.NotifyPhaseEntered(WatchdogPhase.Recording);
            await _hotkeyService.RegisterHotkeyAsync(CancelRecordingHotkeyId, ModifierKeys.None, EscKeyCode, true);
            await _pipelineOrchestrator.StartCommandModeAsync();
            // Same guard as StartRecordingAsync: state must reach Listening, else tray is stale.
            if (_pipelineOrchestrator.CurrentState != PipelineState.Listening)
            {
                UpdateTrayIcon(TrayIconState.Normal);
                await _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
                return;
            }
            // Cancel pressed during the await — discard the pending startup
            if (_startupCancelled)
            {
                _logger.LogInformation("Deferred startup cancel — pipeline now Listening, cancelling");
                _pipelineOrchestrator.CancelRecording();
                return;
            }
            UpdateTrayIcon(TrayIconState.Listening);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start command mode");
            await _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
        }
        finally
        {
            _recordingStarting = false;
            _watchdog?.NotifyPhaseExited(WatchdogPhase.Recording);
        }
    }

    /// <summary>
    /// Stop recording and process the captured audio.
    /// </summary>
    [RelayCommand]
    private async Task StopRecordingAsync()
    {
        if (_pipelineOrchestrator == null) return;

        // Unregister ESC hook
        try { await _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId); }
        catch { /* tolerate */ }

        try
        {
            _pipelineOrchestrator.FinishPhraseTruncateMs = _finishPhraseTruncateMs;
            _finishPhraseTruncateMs = 0;

            UpdateTrayIcon(TrayIconState.Processing);

            var result = await _pipelineOrchestrator.StopRecordingAndProcessAsync();
            // The tray returns to Normal only after processing finishes. While it runs,
            // Transcribing is shown.
            UpdateTrayIcon(TrayIconState.Normal);

            _logger.LogInformation("Recording processed, result length: {Length}", result.Length);
            // An aborted injection clears the suppress flag so it cannot leak into the next stop.
            if (_pipelineOrchestrator.LastInjectionAborted)
            {
                _logger.LogInformation("Dictation injection was aborted — skipping quick-confirm/follow-up window");
                Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 0);
            }
            else
            {
                OpenQuickConfirmWindowIfEligible(result);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process recording");
            // On failure the queued command or action is dropped and never runs on the next Idle.
            SetPendingCommand(null); // discard pending command on error
            SetPendingMappedOutput(null);
            Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 0);
            UpdateTrayIcon(TrayIconState.Error);
        }
        finally
        {
            try
            {
                // The subscription is always ended, even after a failure, so the wake-word service
                // gets its tap back.
                _wakeWordService?.EndPipelineSubscription();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to end pipeline subscription");
            }
        }
    }

    private void OpenQuickConfirmWindowIfEligible(string result)
    {
        // Reading and clearing happen in one step, so the flag suppresses exactly one window.
        if (Interlocked.Exchange(ref _suppressQuickConfirmForCurrentStop, 0) != 0)
        {
            _logger.LogDebug("Quick confirm window skipped because a finish command already queued submit/action");
            return;
        }

        // Nothing opens after an empty or whitespace result, or in copy mode, because there was
        // nothing to confirm.
        if (_wakeWordService == null || string.IsNullOrWhiteSpace(result)) return;
        if (_overlayService?.IsCopyMode == true) return;

        // Continuous commands: open the follow-up window regardless of whether quick
        // confirm is enabled, so the user can keep speaking into the same panel.
        if (_continuousCommandsEnabled)
        {
            ArmFollowUpWindowAfterAction();
            return;
        }

        if (!_quickConfirmEnabled) return;
        TryOpenQuickConfirmWindow();
    }

    private bool TryOpenQuickConfirmWindow()
    {
        if (_wakeWordService == null)
        {
            return false;
        }

        var phrase = _quickConfirmPhrase?.Trim();
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return false;
        }

        // The window length is clamped to 1–300 s. A setting of 0 gives 1 s and 600 gives 300 s.
        var seconds = Math.Clamp(_quickConfirmWindowSeconds, 1, 300);
        _wakeWordService.OpenQuickConfirmWindow(phrase, TimeSpan.FromSeconds(seconds));
        return true;
    }

    /// <summary>
    /// Cancel an in-progress recording (FR-5.4.3)
    /// </summary>
    [RelayCommand]
    private void CancelRecording()
    {
        // While a start is still awaiting, the flag makes the start cancel itself once the
        // pipeline reports Listening.
        if (_recordingStarting)
        {
            _startupCancelled = true;
            _logger.LogInformation("Cancel requested during startup — aborting pending startup");
        }
        _pipelineOrchestrator?.CancelRecording();
        try
        {
            _wakeWordService?.EndPipelineSubscription();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to end pipeline subscription during cancel");
        }
        UpdateTrayIcon(TrayIconState.Normal);
        // This is not awaited. A failure to unregister Esc is never observed.
        _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
    }

    /// <summary>
    /// Handle pipeline state changes
    /// </summary>
    private void OnPipelineStateChanged(object? sender, PipelineStateChangedEventArgs e)
    {
        // Delivery is abortable with ESC.
        if (e.NewState == PipelineState.Injecting)
        {
            // Esc is hooked again for the Delivering phase so typing can be stopped. The Idle
            // branch below releases it.
            _hotkeyService.RegisterHotkeyAsync(CancelRecordingHotkeyId, ModifierKeys.None, EscKeyCode, true);
            return;
        }

        if (e.NewState != PipelineState.Idle) return;

        // Recording has ended (pipeline is back to Idle)
        UpdateTrayIcon(TrayIconState.Normal);
        _logger.LogDebug("Tray icon reset to Normal via pipeline state transition ({OldState} → Idle)", e.OldState);

        if (_wakeWordService?.State is WakeWordState.Paused or WakeWordState.Listening)
        {
            _ = Task.Run(() => RefreshWakeWordListenerAsync("pipeline idle transition"));
        }

        // Deferred-paste contract: inject AFTER the mic is closed so no trailing
        // audio can be transcribed into the pasted text.
        var pendingMapped = ConsumePendingMappedOutput();
        if (pendingMapped != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(200);
                    await InjectMappedOutputAsync(pendingMapped, willRearmFollowUp: false);
                    _logger.LogInformation("Executed pending mapped action after finish: {ActionType}", pendingMapped.ActionType);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to execute pending mapped action: {ActionType}", pendingMapped.ActionType);
                }
            });
        }
        else
        {
            var pendingCmd = ConsumePendingCommand();
            if (pendingCmd != null && _keystrokeService != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(200);
                        _soundEffectService?.PlayCommand();
                        await _keystrokeService.SendKeyCombinationAsync(pendingCmd);
                        _logger.LogInformation("Sent pending keystroke: {Combo} after finish", pendingCmd);
                    }
                    catch (ElevatedTargetInjectionException ex)
                    {
                        _logger.LogInformation("Pending voice command blocked — target is elevated ({App})",
                            ex.Target.AppLabel ?? "(unknown)");
                        ShowElevatedTargetPrompt(ex.Target);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to send pending voice command: {Combo}", pendingCmd);
                    }
                });
            }
        }

        // Always ensure ESC hotkey is unregistered on ANY path back to Idle
        // (normal finish, cancel, silence detect, or throttle).
        _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);

        // Overlay still visible after recording stopped — let the watchdog track it.
        var overlay = _overlayService;
        // The copy-mode phase is reported to the watchdog so a lingering overlay is eventually
        // hidden.
        if (overlay?.IsVisible == true && overlay.IsCopyMode)
        {
            _watchdog?.NotifyPhaseEntered(WatchdogPhase.CopyMode);
        }
    }

    /// <summary>
    /// Handle watchdog recovery events
    /// </summary>
    private void OnWatchdogRecovery(object? sender, WatchdogRecoveryEventArgs e)
    {
        _logger.LogError(
            "Watchdog recovery: {Phase} stuck for {Elapsed}s — forcing reset",
            e.Phase, e.Elapsed.TotalSeconds);

        switch (e.Phase)
        {
            case WatchdogPhase.Recording:
                // Cancel recording cleanly
                _startupCancelled = true;
                _pipelineOrchestrator.CancelRecording();
                _overlayService?.HideImmediate();
                UpdateTrayIcon(TrayIconState.Normal);
                _hotkeyService.UnregisterHotkeyAsync(CancelRecordingHotkeyId);
                break;

            case WatchdogPhase.Processing:
            case WatchdogPhase.Delivery:
                _pipelineOrchestrator.CancelRecording();
                break;

            case WatchdogPhase.CopyMode:
                _overlayService?.HideImmediate();
                break;
        }
    }

    /// <summary>
    /// Toggle smart injection on/off
    /// Persists setting and updates tray icon to reflect current state
    /// </summary>
    private async Task ToggleSmartInjectionAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            settings.Workspaces.SmartInjectionEnabled = !settings.Workspaces.SmartInjectionEnabled;
            // The cache is updated before the save, so the tray below already reflects the new
            // value.
            _smartInjectionEnabled = settings.Workspaces.SmartInjectionEnabled; // Update cache
            await _settingsService.SaveAsync(settings, "HotkeyToggle", SettingsChangeKind.Workspaces, "ToggleSmartInjectionAsync");

            _logger.LogInformation("Smart injection toggled to {Enabled} via hotkey", settings.Workspaces.SmartInjectionEnabled);

            // Update tray icon to reflect new state
            var currentState = _pipelineOrchestrator.CurrentState switch
            {
                PipelineState.Listening => TrayIconState.Listening,
                PipelineState.Processing => TrayIconState.Processing,
                _ => TrayIconState.Normal
            };
            UpdateTrayIcon(currentState);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle smart injection via hotkey");
        }
    }

    /// <summary>
    /// Update tray icon state based on pipeline state, with workspace context override
    /// </summary>
    private void UpdateTrayIcon(TrayIconState state)
    {
        var contextState = ResolveWorkspaceAwareIconState(state);
        _trayService?.SetIconStateAsync(contextState);
        (Application.Current as App)?.UpdateTrayIconState(contextState);
    }

    /// <summary>
    /// Overlay a workspace-detection context badge on the base tray icon state when
    /// smart injection is enabled. Covers Normal, Recording, Transcribing, and Error states.
    /// </summary>
    private TrayIconState ResolveWorkspaceAwareIconState(TrayIconState baseState)
    {
        // When smart injection is on, each base state maps to its Wide variant. States without one
        // are left unchanged.
        if (!_smartInjectionEnabled) return baseState;

        return baseState switch
        {
            TrayIconState.Normal => TrayIconState.NormalWorkspace,
            TrayIconState.Listening => TrayIconState.ListeningWorkspace,
            TrayIconState.Processing => TrayIconState.ProcessingWorkspace,
            TrayIconState.Error => TrayIconState.ErrorWorkspace,
            _ => baseState
        };
    }

    /// <summary>
    /// Open settings window.
    /// </summary>
    [RelayCommand]
    private Task OpenSettingsAsync()
    {
        _logger.LogInformation("Opening settings...");

        if (Application.Current is App app)
        {
            app.ShowSettingsWindow();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handle auto-model-switch events from the pipeline.
    /// Fires when the initial model choice could not be used and a sibling was picked instead.
    /// </summary>
    private void OnModelAutoSwitched(object? sender, ModelAutoSwitchEvent e)
    {
        var text = ModelAutoSwitchMessageFormatter.Format(e);
        _logger.LogInformation(
            "Model auto-switched: {From} → {To} ({Reason}). Notifying: \"{Text}\"",
            e.FromModelId, e.ToModelId, e.Reason, text);

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _balloonService?.Show(new BalloonNotification(
                text, null, null, BalloonSeverity.Info,
                TimeSpan.FromSeconds(4), null, true, null, null, null, null, false, false));
        });
    }

    /// <summary>Surface saved microphone availability issues.</summary>
    private void OnAudioInputUnavailable(AudioInputUnavailableEvent e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Don't re-spam the balloon on every background-start attempt.
            // A user-chosen device going away is always shown. Once per session otherwise.
            if (e.Source == AudioInputUnavailableSource.WakeWord && _backgroundNoMicNoticeShown)
            {
                _logger.LogDebug("Suppressing background no-mic balloon (already shown; source={Source})", e.Source);
                return;
            }
            // Any notice that is shown, whatever its source, sets the once-per-session flag.
            _backgroundNoMicNoticeShown = true;

            _balloonService?.Show(new BalloonNotification(
                "Microphone unavailable",
                "No audio input device was found — dictation and wake word can't run. If you're on Remote Desktop the local mic is detached; connect or select a microphone, then try again.",
                null,
                BalloonSeverity.Error,
                null,
                new[]
                {
                    new BalloonAction("Dismiss", () => { })
                },
                true, null, null, null, null, false, false));
        });
    }

    /// <summary>Surface a mute / low-volume microphone problem with a one-click fix.</summary>
    private void OnMicrophoneUnusable(MicrophoneUnusableEvent e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            string? title, body;
            switch (e.Availability)
            {
                case MicrophoneAvailability.Muted:
                    (title, body) = (_localization?.GetString("notifications.microphone.muted.title"),
                                     _localization?.GetString("notifications.microphone.muted.body"));
                    break;
                case MicrophoneAvailability.VolumeTooLow:
                    (title, body) = (_localization?.GetString("notifications.microphone.volumeLow.title"),
                                     _localization?.GetString("notifications.microphone.volumeLow.body"));
                    break;
                default:
                    (title, body) = (_localization?.GetString("notifications.microphone.likelyUnusable.title"),
                                     _localization?.GetString("notifications.microphone.likelyUnusable.body"));
                    break;
            }

            var actions = new List<BalloonAction>();
            if (e.CanAutoFix && _micReadiness != null)
            {
                var actionKey = _localization?.GetString("notifications.microphone.action.unmute");
                actions.Add(new BalloonAction(
                    actionKey ?? "Unmute microphone",
                    () => RestoreMicrophone(e.DeviceName)));
            }
            var openSettingsKey = _localization?.GetString("notifications.microphone.action.openSettings");
            actions.Add(new BalloonAction(
                openSettingsKey ?? "Open sound settings",
                () => _permissionCheckService?.OpenSoundSettingsAsync()));

            _balloonService?.Show(new BalloonNotification(
                title ?? "Microphone problem",
                Format(body, e.DeviceName),
                null,
                BalloonSeverity.Warning,
                null,
                actions,
                true, null, null, null, null, false, false));
        });
    }

    /// <summary>Explicit user consent: unmute / raise the saved microphone, then confirm or fall back to Settings.</summary>
    private void RestoreMicrophone(string deviceName)
    {
        _ = Task.Run(() =>
        {
            // TryRestore runs on the thread pool. The result is marshalled back to the UI thread
            // before any balloon is shown.
            var restored = _micReadiness?.TryRestore(deviceName) ?? false;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (restored)
                {
                    _logger.LogInformation("Microphone '{Device}' restored by user consent", deviceName);
                    return;
                }
                var title = _localization?.GetString("notifications.microphone.restoreFailed.title");
                var body = _localization?.GetString("notifications.microphone.restoreFailed.body");
                var actionKey = _localization?.GetString("notifications.microphone.action.openSettings");
                _balloonService?.Show(new BalloonNotification(
                    title ?? "Couldn't unmute the microphone",
                    Format(body, deviceName),
                    null,
                    BalloonSeverity.Warning,
                    null,
                    new[]
                    {
                        new BalloonAction(actionKey ?? "Open sound settings",
                            () => _permissionCheckService?.OpenSoundSettingsAsync())
                    },
                    true, null, null, null, null, false, false));
            });
        });
    }

    /// <summary>Format a catalog template with positional arguments; falls back to the raw template on a bad format.</summary>
    private static string? Format(string? template, params object[] args)
    {
        if (template is null) return null;
        // A template whose placeholders don't fit the arguments is returned unformatted and not
        // thrown.
        try { return string.Format(template, args); }
        catch (FormatException) { return template; }
    }

    /// <summary>Surface model selection problems with a one-click fix.</summary>
    private void OnModelError(ModelErrorEvent e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var title = e.Kind == ModelErrorKind.Asr
                ? $"Speech model error: {e.ModelDisplayName}"
                : $"Text model error: {e.ModelDisplayName}";

            var message = e.Kind == ModelErrorKind.Asr
                ? "Couldn't process your audio. Try switching to a different model."
                : "Couldn't process your request. Try switching to a different model.";

            _balloonService?.Show(new BalloonNotification(
                title,
                message,
                null,
                BalloonSeverity.Error,
                TimeSpan.FromSeconds(10),
                new[]
                {
                    new BalloonAction("Open Model Settings", () =>
                    {
                        if (Avalonia.Application.Current is App app)
                            app.NavigateToModelSettings(e.IsWorkspaceOverride, e.WorkspaceId);
                    })
                },
                true, null, null, null, null, false, false));
        });
    }

    /// <summary>
    /// A direct voice command was refused because its target window is elevated.
    /// Point the user at the fix instead of pretending the command ran.
    /// </summary>
    private void OnElevatedTargetEncountered(ElevatedTargetEncounteredEvent e)
    {
        ShowElevatedTargetPrompt(e.Target);
    }

    /// <summary>
    /// The background watcher caught a configured-but-suppressed hotkey while
    /// targeting an elevated window.
    /// </summary>
    private void OnElevatedActivationDetected(ForegroundInfo target)
    {
        ShowElevatedTargetPrompt(target);
    }

    /// <summary>Shared "restart as administrator" prompt for every elevated/ambiguous-target case.</summary>
    private void ShowElevatedTargetPrompt(ForegroundInfo target)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var appName = string.IsNullOrWhiteSpace(target.AppLabel) ? "The current app" : target.AppLabel;
            var isElevated = target.Level == ForegroundElevation.Elevated;
            var title = isElevated
                ? $"{appName} is running as administrator"
                : "Can't type into the current window";
            var message = isElevated
                ? "BrasaVik can't type into elevated windows. Restart BrasaVik as administrator to continue."
                : "BrasaVik couldn't verify it can send text here. Restarting as administrator may help.";

            _balloonService?.Show(new BalloonNotification(
                title,
                message,
                null,
                BalloonSeverity.Warning,
                null,
                new[]
                {
                    new BalloonAction("Restart as administrator", () =>
                    {
                        if (Avalonia.Application.Current is App app)
                            app.RelaunchElevated();
                    })
                },
                true, null, null, null, null, false, false));
        });
    }

    /// <summary>Deliver an LLM action's text result (e.g. "give me the time") to the overlay card.</summary>
    private void OnCommandResultReady(CommandResultReadyEvent e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Avalonia.Application.Current is App app)
                app.ShowCommandResult(e.Text);
        });
    }

    /// <summary>
    /// Exit the application
    /// </summary>
    [RelayCommand]
    private void ExitApplication()
    {
        _logger.LogInformation("Exit requested by user");

        // Cancel any in-progress recording first
        _pipelineOrchestrator.CancelRecording();

        // Unsubscribe from model error, audio, command result, elevation, and microphone-readiness events
        _eventAggregator?.Unsubscribe<ModelErrorEvent>(OnModelError);
        _eventAggregator?.Unsubscribe<AudioInputUnavailableEvent>(OnAudioInputUnavailable);
        _eventAggregator?.Unsubscribe<CommandResultReadyEvent>(OnCommandResultReady);
        _eventAggregator?.Unsubscribe<ElevatedTargetEncounteredEvent>(OnElevatedTargetEncountered);
        _eventAggregator?.Unsubscribe<MicrophoneUnusableEvent>(OnMicrophoneUnusable);
        if (_elevatedHotkeyWatcher != null)
            _elevatedHotkeyWatcher.ElevatedActivationDetected -= OnElevatedActivationDetected;

        // Unsubscribe from model auto-switch notifications
        _pipelineOrchestrator.ModelAutoSwitched -= OnModelAutoSwitched;

        // Dispose schedule monitor
        _scheduleService?.Dispose();

        // Dispose wake word detection service
        if (_wakeWordService != null)
        {
            _wakeWordService.WakeWordDetected -= OnWakeWordDetected;
            _wakeWordService.WakeWordVerificationFailed -= OnWakeWordVerificationFailed;
            _wakeWordService.VoiceCommandsSettingDisabled -= OnVoiceCommandsSettingDisabled;
            _wakeWordService.FollowUpWindowClosed -= OnFollowUpWindowClosed;
            _wakeWordService.Dispose();
        }

        // Cleanup services
        _hotkeyService?.Dispose();
        _trayService?.Dispose();

        // Exit application
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
}
