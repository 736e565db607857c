/*
 * Drives one dictation session from start to teardown. StartRecordingAsync runs the tier, trial
 * and quota gates, resolves the workspace and ASR settings, then either opens the microphone or
 * joins a shared wake-word or mic-hub stream before entering Listening. OnAudioDataAvailable takes
 * each PCM frame through VAD, gain calibration and the VAD-aware accumulator, and in streaming
 * modes finished segments go to a StreamingTranscriptionCoordinator. Cancel paths, timers and
 * watchdogs tear the session down on background tasks, and later starts wait for those tasks. ASR
 * calls can switch cloud provider or model, or fall back to local Whisper, depending on tier and
 * error kind.
 */
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Dictionary;
using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Account;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Events;
using BrasaVik.Core.Recording;
using BrasaVik.Core.Sync;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using AppContext = BrasaVik.Abstractions.Context.AppContext;
using SystemTimers = System.Timers;

namespace BrasaVik.Core.Pipeline;

/// <summary>
/// Orchestrates the complete dictation pipeline:
/// Hotkey → Audio Capture → VAD → ASR → LLM → Text Injection
///
/// Implements a state machine: Idle → Listening → Processing → Injecting → Error
///                                                                      → Cancelled
/// </summary>
public partial class PipelineOrchestrator : IPipelineOrchestrator, IPipelineAudioReceiver, IDisposable
{
    /// <summary>
    /// At the 32 bytes per millisecond that the ring-drain log uses, 128000 bytes hold about four
    /// seconds of shared-stream audio received before the pipeline reaches Listening.
    /// </summary>
    private const int PreListeningRingCapacityBytes = 128000;
    /// <summary>
    /// When true, ReceiveAudio skips the ring and sends shared-stream frames straight to the
    /// accumulator. It is set right after the ring is drained at startup and cleared on Idle, Error
    /// or EndSubscription.
    /// </summary>
    private volatile bool _receiverPassthrough;
    /// <summary>
    /// Marks that this orchestrator opened the mic-hub pipeline subscription itself.
    /// EndHubSubscriptionIfStarted therefore ends only a subscription started here, and it ends it
    /// at most once.
    /// </summary>
    private bool _startedHubSubscription;

    private readonly IAudioCaptureService _audioCaptureService;
    private readonly IAsrServiceFactory _asrServiceFactory;
    private readonly ILlmRefinementService _llmRefinementService;
    private readonly ITextInjectionService _textInjectionService;
    private readonly IOverlayService _overlayService;
    private readonly ISettingsService _settingsService;
    private readonly IContextHarvester? _contextHarvester;
    private readonly IVadService? _vadService;
    private readonly ICommandModeService? _commandModeService;
    private readonly IDictionaryService? _dictionaryService;
    private readonly IIdeContextDetector? _ideContextDetector;
    private readonly ISoundEffectService? _soundEffectService;
    private readonly IModelLifecycleManager? _modelLifecycleManager;
    private readonly IWorkspaceService? _workspaceService;
    private readonly ISelectedTextService? _selectedTextService;
    private readonly AudioRecordingSaver? _recordingSaver;
    private readonly IAudioDuckingService? _audioDuckingService;
    private readonly IAiProviderService? _aiProviderService;
    private readonly IPreferredLanguageService? _preferredLanguageService;
    private readonly IPipelineWatchdog? _watchdog;
    private readonly IBalloonNotificationService? _balloonService;
    private readonly IInjectionAbortService? _injectionAbortService;
    private readonly MicrophoneReadinessChecker? _micReadiness;
    private readonly IDiagnosticTimeline? _diag;
    private readonly IForegroundElevationProbe? _elevationProbe;

    public bool LastInjectionAborted { get; private set; }
    /// <summary>
    /// Makes the diagnostic first_audio_frame mark fire once per session. StartRecordingAsync
    /// resets it to false.
    /// </summary>
    private bool _diagFirstFrameMarked;
    private readonly IWakeWordService? _wakeWordService;
    private readonly IMicCaptureHub? _micHub;

    private readonly PreListeningRing _preListeningRing = new(PreListeningRingCapacityBytes);

    /// <summary>
    /// Timestamp, in TimeProvider ticks, before which incoming frames are dropped so the start cue
    /// sound is not recorded. long.MinValue means no window is armed. It is read and written with
    /// Interlocked because audio callbacks and the start path use it from different threads.
    /// </summary>
    private long _cueSuppressDeadlineStamp = long.MinValue;

    /// <summary>
    /// Converted at startup with TimestampFrequency. For example, a frequency of 10,000,000 ticks
    /// per second gives 250 ms = 2,500,000 ticks added to the current timestamp.
    /// </summary>
    internal const int StartCueSuppressMs = 250;
    private readonly ITrialUsageService? _trialUsageService;
    private readonly ISyncedSettingsStore? _syncedSettingsStore;
    private readonly PipelineDebugCapture _debugCapture;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<PipelineOrchestrator> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly IEventAggregator? _eventAggregator;
    private readonly ITransactionHistoryService? _historyService;

    /// <summary>
    /// Created for each streaming session only. It stays null in Standard mode and is set to null
    /// by every cancel, cleanup and failure path.
    /// </summary>
    private StreamingTranscriptionCoordinator? _streamingCoordinator;
    /// <summary>
    /// Kept as a field so the exact delegate can be removed from the accumulator. Startup removes
    /// any leftover handler before adding a new one, so segments are not delivered twice.
    /// </summary>
    private Action<byte[]>? _segmentReadyHandler;
    private List<byte[]>? _streamingSessionAudio;    // accumulates segments during recording; nulled on any cancel path
    private Abstractions.Workspaces.Workspace? _streamingWorkspace;  // resolved at startup for streaming transaction metadata
    private string? _streamingWorkspaceData;         // workspace LLM context, kept for the streaming retry
    private List<byte[]>? _streamingSegmentsForRetry; // stop-snapshot of streaming segments for clean retry save
    /// <summary>
    /// Final audio kept alongside _streamingSegmentsForRetry. ResaveFullStreamingAudioForRetry
    /// appends it after the segments.
    /// </summary>
    private byte[]? _streamingTailForRetry;
    private PipelineState _currentState;
    /// <summary>
    /// Cancelled on cancel and startup-abort paths to stop in-flight ASR and streaming work. Those
    /// paths take it with Interlocked.Exchange, so only one of them cancels and disposes a given
    /// instance.
    /// </summary>
    private CancellationTokenSource? _processingCts;
    /// <summary>
    /// Background teardown started by CancelRecording. Start methods wait on it for up to
    /// CancelCleanupWatchdogTimeout before checking the state, and a continuation clears the field
    /// only if it still holds that task.
    /// </summary>
    private volatile Task? _cancelCleanupTask;
    /// <summary>
    /// Background teardown started by BeginStartupRecovery. StartRecordingAsync waits for it with
    /// no time limit, because it ends by setting Idle.
    /// </summary>
    private volatile Task? _startupRecoveryTask;
    /// <summary>
    /// Non-null only while a StartRecordingAsync call is between its CompareExchange and its
    /// finally block. A second caller finds it set and returns, and BeginStartupRecovery takes it
    /// to cancel the startup in progress.
    /// </summary>
    private CancellationTokenSource? _startupCts;
    /// <summary>
    /// Makes the null check and the assignment of _startupRecoveryTask one step, so concurrent
    /// cancels start only one recovery.
    /// </summary>
    private readonly object _startupRecoveryLock = new();
    private readonly SemaphoreSlim _stopProcessLock = new(1, 1);

    // VAD state: tracks whether speech is currently being detected
    private volatile bool _isSpeechActive;
    /// <summary>
    /// Copied from settings at startup, so cancel paths can decide whether to play the cancel cue
    /// without reloading settings.
    /// </summary>
    private bool _soundEffectsEnabled = true;
    /// <summary>
    /// Becomes true once a VAD speech run lasts at least MinSpeechDurationMs, or from the start
    /// when no VAD model is loaded. The audio watchdog reads it to choose between processing the
    /// recording and retrying capture.
    /// </summary>
    private volatile bool _speechDetectedDuringSession;
    /// <summary>
    /// DateTime ticks of the pending speech onset, with 0 meaning none. VAD events and startup both
    /// reach it, so it is accessed only through Interlocked.
    /// </summary>
    private long _speechOnsetTicks;
    /// <summary>
    /// Example: a VAD run that starts at 0 s and stops at 0.6 s marks speech as detected, while a
    /// run that stops at 0.4 s does not.
    /// </summary>
    private const int MinSpeechDurationMs = 500;

    // Hybrid VAD-aware audio accumulation
    private readonly VadAwareAccumulator _accumulator = new();
    /// <summary>
    /// Guards additions to _streamingSessionAudio, which accumulator segment callbacks make.
    /// </summary>
    private readonly object _sessionAudioLock = new();
    /// <summary>
    /// Restarted just before Listening. It supplies frame timestamps, the overlay duration and the
    /// duration of a cancelled transaction.
    /// </summary>
    private readonly Stopwatch _durationTimer = new();

    // Timeout timers
    private SystemTimers.Timer? _silenceTimer;
    /// <summary>
    /// One-shot timer that stops the recording and processes it once MaxRecordingDurationSeconds
    /// elapses while the state is still Listening.
    /// </summary>
    private SystemTimers.Timer? _maxDurationTimer;
    /// <summary>
    /// One-shot timer restarted by every frame that arrives while Listening, so it fires only after
    /// AudioWatchdogIntervalMs with no audio at all.
    /// </summary>
    private SystemTimers.Timer? _audioWatchdogTimer;
    private const int AudioWatchdogIntervalMs = 3000;
    /// <summary>
    /// Counts capture restarts in the current session. After AudioWatchdogMaxRetries restarts that
    /// still bring no speech, the watchdog cancels the recording.
    /// </summary>
    private int _audioWatchdogRetryCount;
    private const int AudioWatchdogMaxRetries = 2;
    /// <summary>
    /// Device chosen at startup, so RetryAudioCaptureAsync reopens the same device without reading
    /// settings again.
    /// </summary>
    private string? _cachedAudioDeviceId;

    /// <summary>
    /// At 32 bytes per millisecond, 12800 bytes is 400 ms. It is passed to the dead-air tracker,
    /// whose SignalLossSeconds and SignalLossRunCount go into the metadata of cancelled
    /// transactions.
    /// </summary>
    private const int DeadAirMinRunBytes = 12800;
    private readonly RecordingDeadAirTracker _deadAir = new(DeadAirMinRunBytes, 16);

    /// <summary>
    /// Built on _timeProvider. It receives the byte length of each frame that is not dropped and is
    /// reset at each start.
    /// </summary>
    private readonly CaptureCadenceTracker _cadence;

    /// <summary>
    /// True while the pre-listening ring is replayed into OnAudioDataAvailable. During the replay
    /// the cue-suppression check is bypassed, so buffered pre-speech is not discarded.
    /// </summary>
    private volatile bool _drainingSharedRing;

    /// <summary>
    /// Set by StartCommandModeAsync just before StartRecordingAsync. Every cancel and failure path
    /// clears it.
    /// </summary>
    private bool _isCommandMode;
    /// <summary>
    /// Selected text captured when command mode starts. It is an empty string when nothing is
    /// selected or no selection service exists, and null outside command mode.
    /// </summary>
    private string? _capturedSelectedText;

    // Set for the remainder of the session once the cloud reports the trial as expired.
    private bool _trialExpiredDuringSession;
    private const string TrialExpiredGateMessage =
        "Your Pro trial has ended. You've used all 30 minutes of trial audio. Switch to Small (244M) to continue for free, or upgrade to Pro.";

    // Daily quota exhaustion timestamps. Cleared when a subscription activates.
    // Checked at the start of StartRecordingAsync.
    private DateTime? _asrQuotaResetsAt;
    /// <summary>
    /// While this time lies in the future, startup labels AI refinement as off on the overlay and
    /// shows the time left until reset.
    /// </summary>
    private DateTime? _llmQuotaResetsAt;
    private bool _llmQuotaFirstHitFired;

    /// <summary>
    /// Foreground app context harvested at startup. It drives smart workspace matching and is
    /// copied into cancelled streaming transaction records.
    /// </summary>
    private AppContext? _capturedAppContext;
    private const int LastInjectedCharTtlSeconds = 7;
    /// <summary>
    /// DateTime ticks of the last overlay duration update. OnAudioDataAvailable uses it to throttle
    /// those updates.
    /// </summary>
    private long _lastOverlayUpdateTicks;
    /// <summary>
    /// DateTime ticks are 100 ns, so 1,000,000 ticks is 100 ms, giving at most about ten duration
    /// updates per second.
    /// </summary>
    private const long OverlayUpdateIntervalTicks = 1000000L;
    /// <summary>
    /// Reused for each frame and reallocated only when a larger frame arrives. ApplyUniformGain
    /// writes the gained samples back into this same array.
    /// </summary>
    private float[]? _floatConversionBuffer;
    /// <summary>
    /// Output buffer reused by ConvertFloatToPcm16. The ReadOnlyMemory it returns views this array,
    /// not a fresh copy.
    /// </summary>
    private byte[]? _pcmConversionBuffer;
    /// <summary>
    /// ASR model chosen by the resolved workspace for this session. When it is null, the factory
    /// uses its default model.
    /// </summary>
    private Guid? _overrideAsrModelId;
    /// <summary>
    /// Backend id last reported by the ASR factory. When it contains '/', the part after the first
    /// slash is logged as publicId.
    /// </summary>
    private string? _resolvedAsrBackend;
    private string? _resolvedAsrDisplayName;
    /// <summary>
    /// Text model chosen by the resolved workspace for this session. It is reset to null at each
    /// start.
    /// </summary>
    private Guid? _overrideTextModelId;
    private Guid? _resolvedWorkspaceId;
    /// <summary>
    /// Tags cloud ASR requests. Chunked transcriptions add ":index" to it.
    /// </summary>
    private Guid _currentTransactionId;
    private TransactionRecord? _pendingRecord;
    /// <summary>
    /// Replaced by ResaveFullStreamingAudioForRetry when it saves the full streaming audio
    /// successfully.
    /// </summary>
    private string? _pendingAudioFilePath;
    /// <summary>
    /// Copied from settings per session. When true, it raises the pre-calibration gain to 3x, caps
    /// the VAD gain at 10 and delays VAD calibration by 10 frames.
    /// </summary>
    private bool _deepFilterActive;

    /// <summary>
    /// Multiplies whichever calibration gain is in effect: 3 with whisper mode on and 1 otherwise.
    /// ComputeCurrentGain then caps the product at MaxAsrGain.
    /// </summary>
    private float _whisperModeGain = 1.0f;

    /// <summary>
    /// Serializes overlapping one-off warm-up captures.
    /// </summary>
    private readonly SemaphoreSlim _warmUpLock = new(1, 1);

    /// <summary>
    /// Set to true while the warmup recording is active. Suppresses overlay level updates.
    /// </summary>
    private volatile bool _isWarmingUp;
    /// <summary>
    /// Once one warm-up capture finishes successfully, WarmUpAudioAsync returns early for the rest
    /// of the orchestrator's lifetime.
    /// </summary>
    private volatile bool _warmUpCompleted;

    /// <summary>
    /// Cached ASR timeout seconds — loaded once at recording start, avoids re-reading
    /// settings on every watchdog state transition during recording.
    /// </summary>
    private int _cachedAsrTimeoutSeconds = 30;

    /// <summary>Cached LLM timeout seconds — loaded once at recording start.</summary>
    private int _cachedLlmTimeoutSeconds = 30;

    /// <summary>
    /// Fallback gain used while VAD is not calibrated. After 30 frames, the mean RMS of the
    /// quietest half is scaled toward FallbackTargetRms. The gain is then limited so the loudest
    /// peak lands near FallbackTargetPeak and kept between 1x and FallbackMaxGain.
    /// </summary>
    private const int FallbackCalibrationFrames = 30;
    private const float FallbackTargetRms = 0.02f;
    private const float FallbackMaxGain = 12f;
    private const float FallbackTargetPeak = 0.7f;
    private const float FallbackMinPeak = 0.02f;
    /// <summary>
    /// Final ceiling on the total gain, whisper mode included. For example, 12x calibrated times 3x
    /// whisper is 36x, which is cut to 20x.
    /// </summary>
    private const float MaxAsrGain = 20f;
    /// <summary>
    /// Per-frame RMS values collected until FallbackCalibrationFrames is reached.
    /// RunFallbackCalibration sorts the list in place.
    /// </summary>
    private readonly List<float> _fallbackCalibrationRmsValues = new(FallbackCalibrationFrames);
    private float _fallbackCalibrationMaxPeak;
    private float _fallbackGain = 1f;
    private bool _fallbackCalibrated;
    /// <summary>
    /// Set once the audio buffered before calibration has been rescaled, or found not to need it,
    /// so the correction runs at most once per session.
    /// </summary>
    private bool _retroactiveGainApplied;
    /// <summary>
    /// Gain applied to frames before any calibration finished. Once calibration is done, the
    /// calibrated gain divided by this value gives the retroactive ratio.
    /// </summary>
    private float _preCalibrationGainUsed;
    /// <summary>
    /// True when calibration saw only very quiet peaks, at or below FallbackMinPeak. The gain then
    /// keeps dropping as louder frames arrive, until FallbackPostAdaptFrames such frames have been
    /// seen.
    /// </summary>
    private bool _fallbackNeedsPostAdaptation;
    private const int FallbackPostAdaptFrames = 30;
    private int _fallbackPostAdaptFrameCount;
    private float _fallbackPostAdaptMaxPeak;

    /// <summary>
    /// Interval at which startup checks its cancellation token while the microphone is still
    /// opening.
    /// </summary>
    private static readonly TimeSpan StartupCaptureCancelPollInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Time limit for waiting on cancel cleanup. It is also the delay after which the cancel
    /// watchdog forces the state to Idle.
    /// </summary>
    private static readonly TimeSpan CancelCleanupWatchdogTimeout = TimeSpan.FromSeconds(5);
    private static readonly ConcurrentDictionary<string, (char, long)> _lastInjectedChar = new();
    /// <summary>
    /// IsRemoteDesktopApp compares process or bundle names against this set, ignoring case.
    /// </summary>
    private static readonly HashSet<string> RemoteDesktopBundles = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.microsoft.rdc.macos",
        "com.microsoft.rdc.osx",
        "com.microsoft.rdc.macos.beta"
    };

    public PipelineState CurrentState => _currentState;

    /// <summary>
    /// The backing field is volatile, so values written on one thread are seen by readers on
    /// others.
    /// </summary>
    public int FinishPhraseTruncateMs
    {
        get => _finishPhraseTruncateMs;
        set => _finishPhraseTruncateMs = value;
    }
    private volatile int _finishPhraseTruncateMs;

    /// <summary>
    /// StripWakeWordPhrases reads this value and clears it, so each value strips at most one
    /// transcription.
    /// </summary>
    public string? FinishPhraseTextToStrip { get; set; }

    public bool ForceBatchMode { get; set; }

    public event EventHandler<PipelineStateChangedEventArgs>? StateChanged;
    public event EventHandler<float>? AudioLevelChanged;
    public event EventHandler<TransactionCompletedEventArgs>? TransactionCompleted;
    public event EventHandler<string>? TierGateBlocked;
    public event EventHandler<string>? LlmQuotaFirstExceeded;
    public event EventHandler<ModelAutoSwitchEvent>? ModelAutoSwitched;

    /// <summary>
    /// Reads the same armed deadline that OnAudioDataAvailable and ReceiveAudio check.
    /// </summary>
    internal bool IsCueSuppressionActive => IsWithinCueSuppressionWindow();

    /// <summary>
    /// Only the first nine dependencies are required. The optional ones default to null, and the
    /// code checks for null before using them.
    /// </summary>
    public PipelineOrchestrator(
        IAudioCaptureService audioCaptureService,
        IAsrServiceFactory asrServiceFactory,
        ILlmRefinementService llmRefinementService,
        ITextInjectionService textInjectionService,
        IOverlayService overlayService,
        ISettingsService settingsService,
        ILogger<PipelineOrchestrator> logger,
        ILoggerFactory loggerFactory,
        PipelineDebugCapture debugCapture,
        IVadService? vadService = null,
        IContextHarvester? contextHarvester = null,
        ICommandModeService? commandModeService = null,
        IDictionaryService? dictionaryService = null,
        IIdeContextDetector? ideContextDetector = null,
        ISoundEffectService? soundEffectService = null,
        IModelLifecycleManager? modelLifecycleManager = null,
        IWorkspaceService? workspaceService = null,
        ISelectedTextService? selectedTextService = null,
        AudioRecordingSaver? recordingSaver = null,
        IAudioDuckingService? audioDuckingService = null,
        IAiProviderService? aiProviderService = null,
        IPipelineWatchdog? watchdog = null,
        IWakeWordService? wakeWordService = null,
        ITrialUsageService? trialUsageService = null,
        IEventAggregator? eventAggregator = null,
        ISyncedSettingsStore? syncedSettingsStore = null,
        ITransactionHistoryService? historyService = null,
        IMicCaptureHub? micHub = null,
        IDiagnosticTimeline? diagTimeline = null,
        IBalloonNotificationService? balloonService = null,
        IInjectionAbortService? injectionAbortService = null,
        MicrophoneReadinessChecker? micReadiness = null,
        TimeProvider? timeProvider = null,
        IPreferredLanguageService? preferredLanguageService = null,
        IForegroundElevationProbe? elevationProbe = null)
    {
        _preferredLanguageService = preferredLanguageService;
        _elevationProbe = elevationProbe;
        _aiProviderService = aiProviderService;
        _watchdog = watchdog;
        _diag = diagTimeline;
        _wakeWordService = wakeWordService;
        _micHub = micHub;
        _trialUsageService = trialUsageService;
        _syncedSettingsStore = syncedSettingsStore;
        _eventAggregator = eventAggregator;
        _historyService = historyService;
        _audioCaptureService = audioCaptureService;
        _recordingSaver = recordingSaver;
        _asrServiceFactory = asrServiceFactory;
        _llmRefinementService = llmRefinementService;
        _textInjectionService = textInjectionService;
        _overlayService = overlayService;
        _settingsService = settingsService;
        _debugCapture = debugCapture;
        _loggerFactory = loggerFactory;
        _vadService = vadService;
        _contextHarvester = contextHarvester;
        _commandModeService = commandModeService;
        _dictionaryService = dictionaryService;
        _ideContextDetector = ideContextDetector;
        _soundEffectService = soundEffectService;
        _modelLifecycleManager = modelLifecycleManager;
        _workspaceService = workspaceService;
        _selectedTextService = selectedTextService;
        _audioDuckingService = audioDuckingService;
        _balloonService = balloonService;
        _injectionAbortService = injectionAbortService;
        _micReadiness = micReadiness;
        // Defaults to the system clock. An injected provider controls the timing of cue
        // suppression and the cadence tracker.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _cadence = new CaptureCadenceTracker(_timeProvider);
        _logger = logger;

        // These handlers stay attached for the orchestrator's lifetime and are detached in
        // Dispose.
        _audioCaptureService.AudioDataAvailable += OnAudioDataAvailable;
        _audioCaptureService.AudioLevelChanged += OnAudioLevelChanged;

        // When a subscription becomes active, the ASR and LLM quota blocks and the trial-expired
        // flag are cleared, so the next start is not gated by old timestamps.
        _settingsService.SettingsChanged += (_, e) =>
        {
            if (e.Settings.PlatformAccount?.HasActiveSubscription ?? false)
            {
                _asrQuotaResetsAt = null;
                _llmQuotaResetsAt = null;
                _llmQuotaFirstHitFired = false;
                _trialExpiredDuringSession = false;
            }
        };

        // Cancel from the overlay goes through CancelRecording, which itself ignores states that
        // cannot be cancelled.
        _overlayService.CancelRequested += (_, _) => CancelRecording();
        // Send acts only while Listening. The stop-and-process task runs without being awaited, so
        // the overlay event handler returns at once.
        _overlayService.SendRequested += (_, _) =>
        {
            if (_currentState == PipelineState.Listening)
            {
                _ = StopRecordingAndProcessAsync();
            }
        };

        // With a VAD service, speech state comes from OnVadStateChanged. The early return skips
        // the fallback below.
        if (_vadService != null)
        {
            _vadService.StateChanged += OnVadStateChanged;
            _logger.LogInformation("VAD service wired into pipeline");
            return;
        }

        // With no VAD service, every frame counts as speech, so all captured audio is accumulated.
        _isSpeechActive = true;
        _logger.LogInformation("No VAD service available; accumulating all audio");
    }

    /// <summary>
    /// Runs a single 600 ms capture when DeepFilter is enabled. It skips the capture if warm-up
    /// already succeeded, if the wake-word stream is open, or if another warm-up holds the lock.
    /// While it runs, _isWarmingUp mutes level updates. A missing device publishes
    /// AudioInputUnavailableEvent, and any other failure is only logged.
    /// </summary>
    public async Task WarmUpAudioAsync()
    {
        try
        {
            if (_warmUpCompleted)
            {
                _logger.LogDebug("Audio warm-up skipped (already completed this session)");
                return;
            }

            var settings = await _settingsService.LoadAsync();
            if (!settings.AudioProcessing.DeepFilterEnabled)
            {
                _logger.LogDebug("Audio warm-up skipped (DeepFilterNet disabled)");
                return;
            }

            if (_wakeWordService is { IsStreamOpen: true })
            {
                _logger.LogDebug("Audio warm-up skipped (wake-word stream is live — opening parallel capture would stall it)");
                return;
            }

            // Wait(0) tries the lock without blocking, so a second concurrent caller returns at
            // once instead of queuing behind the first.
            if (!_warmUpLock.Wait(0))
            {
                _logger.LogDebug("Audio warm-up skipped (another warm-up is in progress)");
                return;
            }

            _logger.LogInformation("Audio warm-up starting (cold-start DeepFilterNet + RNN stabilization)");
            _isWarmingUp = true;
            try
            {
                await _audioCaptureService.StartCaptureAsync(settings.SelectedAudioDeviceId);
                await Task.Delay(600);
                await _audioCaptureService.StopCaptureAsync();
                // Reached only when start, delay and stop all succeed, so a failed attempt leaves
                // warm-up eligible to run again.
                _warmUpCompleted = true;
                _logger.LogInformation("Audio warm-up complete (DeepFilterNet RNN stabilized)");
            }
            finally
            {
                // This second stop closes the capture when the start or the delay threw, and any
                // error it raises is ignored. The lock is released here in every case, so
                // StartRecordingAsync's 3-second wait ends.
                try
                {
                    await _audioCaptureService.StopCaptureAsync();
                }
                catch
                {
                }
                _isWarmingUp = false;
                _warmUpLock.Release();
            }
        }
        catch (NoAudioInputDeviceException)
        {
            _logger.LogWarning("Audio warm-up skipped: no audio input device available");
            _eventAggregator?.Publish(new AudioInputUnavailableEvent(AudioInputUnavailableSource.WarmUp));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audio warm-up failed (first recording may have low gain)");
        }
    }

    /// <summary>
    /// Returns true if any source already delivers audio to the pipeline: a wake-word subscription,
    /// an active mic hub, or an existing hub subscription. For example, (false, true, false) gives
    /// true, which means the orchestrator does not open its own capture.
    /// </summary>
    internal static bool ShouldUseSharedStream(bool wakeWordSubscribed, bool micHubActive, bool micHubSubscribed)
    {
        return wakeWordSubscribed | micHubActive | micHubSubscribed;
    }

    /// <summary>
    /// Arms suppression only when a start cue will actually play and the session is not continuing
    /// speech seeded from the wake-word stream. In that seeded case the quiet cue plays and no
    /// frames are dropped.
    /// </summary>
    internal static bool ShouldArmCueSuppression(bool soundEffectsEnabled, bool isMidPhrase, bool soundServiceAvailable)
    {
        return soundEffectsEnabled && soundServiceAvailable && !isMidPhrase;
    }

    private bool IsWithinCueSuppressionWindow()
    {
        // Interlocked.Read makes the 64-bit read atomic. The method is true only when a deadline
        // is armed and still in the future.
        long deadline = Interlocked.Read(ref _cueSuppressDeadlineStamp);
        return deadline != long.MinValue && _timeProvider.GetTimestamp() < deadline;
    }

    /// <summary>
    /// The orchestrator opens its own hub subscription only when a hub is active and nothing is
    /// routed yet. For example, (false, true, false) gives true, while any true first or third
    /// argument gives false.
    /// </summary>
    internal static bool ShouldBeginHubSubscription(bool wakeWordSubscribed, bool micHubActive, bool micHubSubscribed)
    {
        return micHubActive && !wakeWordSubscribed && !micHubSubscribed;
    }

    private void EndHubSubscriptionIfStarted()
    {
        if (!_startedHubSubscription)
        {
            return;
        }

        // The flag is cleared before the call, so a second teardown path that reaches this method
        // does nothing.
        _startedHubSubscription = false;
        try
        {
            _micHub?.EndPipelineSubscription();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error ending meeting-hub pipeline subscription");
        }
    }

    /// <summary>
    /// Order matters here: wait for earlier teardown, require Idle, reset per-session state,
    /// harvest context, show the overlay, run the gates, resolve the workspace, finish model
    /// preload, open or join audio, arm cue suppression, configure the accumulator and streaming,
    /// start timers, enter Listening, and finally replay the pre-listening ring. A cancel during
    /// startup cancels startupCts, and each ThrowIfCancellationRequested turns that into the
    /// exception handled below.
    /// </summary>
    public async Task StartRecordingAsync()
    {
        _diag?.Mark("pipeline_start");
        _diagFirstFrameMarked = false;

        // Both waits come before the Idle check because the teardown tasks are what set Idle when
        // they finish.
        await WaitForCancelCleanupAsync();
        await WaitForStartupRecoveryAsync();

        if (_currentState != PipelineState.Idle)
        {
            _logger.LogWarning("Cannot start recording: current state is {State}", _currentState);
            return;
        }

        // Waits up to 3 s for a warm-up in progress and then releases the lock at once. It works
        // only as a barrier, so warm-up and dictation do not hold the microphone together.
        if (!await _warmUpLock.WaitAsync(TimeSpan.FromSeconds(3)))
        {
            _logger.LogWarning("Warm-up lock timed out after 3s — proceeding without waiting");
        }
        else
        {
            _warmUpLock.Release();
        }

        CancellationTokenSource? startupCts = null;
        try
        {
            try
            {
                startupCts = new CancellationTokenSource();
                // Publishes this attempt only if no other startup is running. BeginStartupRecovery
                // later takes the source from the field to cancel it.
                if (Interlocked.CompareExchange(ref _startupCts, startupCts, null) != null)
                {
                    _logger.LogWarning("Recording startup already in progress; skipping duplicate start");
                    startupCts.Dispose();
                    return;
                }

                var startupToken = startupCts.Token;

                // Per-session audio state is cleared before anything can deliver frames for the
                // new session.
                _accumulator.Clear();
                _deadAir.Reset();
                _cadence.Reset();
                Interlocked.Exchange(ref _cueSuppressDeadlineStamp, long.MinValue);
                _vadService?.Reset();
                // With no VAD model loaded, speech counts as active and already detected. The
                // silence timeout and audio watchdog then treat the session as one in which speech
                // occurred.
                bool noVadModel = _vadService == null || !_vadService.IsModelLoaded;
                _isSpeechActive = noVadModel;
                _speechDetectedDuringSession = noVadModel;
                Interlocked.Exchange(ref _speechOnsetTicks, 0L);

                // Fallback calibration starts fresh, so each session measures its own noise floor
                // and peaks.
                _fallbackCalibrationRmsValues.Clear();
                _fallbackCalibrationMaxPeak = 0f;
                _fallbackGain = 1f;
                _fallbackCalibrated = false;
                _retroactiveGainApplied = false;
                _preCalibrationGainUsed = 0f;
                _fallbackNeedsPostAdaptation = false;
                _fallbackPostAdaptFrameCount = 0;
                _fallbackPostAdaptMaxPeak = 0f;

                // A fresh processing token for each session. Cancel paths exchange it out of the
                // field and dispose it.
                _processingCts = new CancellationTokenSource();
                _overrideAsrModelId = null;
                _overrideTextModelId = null;
                _resolvedWorkspaceId = null;
                _streamingWorkspace = null;
                _streamingWorkspaceData = null;
                _capturedAppContext = null;

                // The context is read before the overlay's ShowAsync is started. A failure or a
                // cancellation here is only logged and leaves _capturedAppContext null.
                if (_contextHarvester != null)
                {
                    try
                    {
                        _capturedAppContext = await _contextHarvester.GetCurrentContextAsync();
                        startupToken.ThrowIfCancellationRequested();
                        _logger.LogInformation("Context captured at recording start: App={App}, Window={Window}",
                            _capturedAppContext?.ActiveAppName, _capturedAppContext?.WindowTitle);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Context harvesting failed at recording start");
                    }
                }
                else
                {
                    _logger.LogInformation("No context harvester available — window title will be null");
                }

                _diag?.Mark("overlay_show_requested");
                // ShowAsync starts without being awaited, so settings loading and the gates
                // overlap it. Every early return awaits it before HideAsync, so hide never runs
                // ahead of show.
                var overlayTask = _overlayService.ShowAsync();

                var settings = await _settingsService.LoadAsync();
                startupToken.ThrowIfCancellationRequested();
                _soundEffectsEnabled = settings.SoundEffectsEnabled;
                _deepFilterActive = settings.AudioProcessing.DeepFilterEnabled;

                _modelLifecycleManager?.RecordActivity();
                Task? modelPreloadTask = null;
                string? diagModelLoadDetail = null;
                if (_modelLifecycleManager != null)
                {
                    // The warm or cold detail is recorded only when diagnostics are armed and
                    // local ASR is in use. The same detail is marked again when preload finishes.
                    if ((_diag?.IsArmed ?? false) && settings.AsrProvider.Mode == AsrProviderMode.Local)
                    {
                        diagModelLoadDetail = _modelLifecycleManager.IsLoaded(ManagedModelKind.Whisper) ? "warm" : "cold";
                        _diag!.Mark("asr_model_load_start", diagModelLoadDetail);
                    }

                    // Models are preloaded in the background with no cancellation token. Failures
                    // are only logged, and the task is awaited just before the microphone opens.
                    modelPreloadTask = Task.Run(async () =>
                    {
                        try
                        {
                            if (settings.AsrProvider.Mode == AsrProviderMode.Local)
                            {
                                await _modelLifecycleManager.EnsureLoadedAsync(ManagedModelKind.Whisper, default);
                            }
                            if (settings.AiRefinementEnabled)
                            {
                                await _modelLifecycleManager.EnsureLoadedAsync(ManagedModelKind.Llm, default);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Background model preload failed, will retry at processing time");
                        }
                    });
                }

                // The tier gate and the trial gate run concurrently, but the tier result is
                // checked first.
                var tierGateTask = CheckModelTierGateAsync(settings);
                Task<TrialUsageGateResult?>? trialGateTask = null;
                // The trial gate runs only for trial-tier accounts that use Pro models. In every
                // other case it yields null, which allows recording.
                if (_trialUsageService != null && settings.PlatformAccount?.TierSource == "trial")
                {
                    trialGateTask = Task.Run<TrialUsageGateResult?>(async () =>
                    {
                        if (!await IsUsingProTierModelsAsync(settings))
                        {
                            return null;
                        }
                        return await _trialUsageService.CheckGateAsync();
                    });
                }

                // Each blocked path follows the same order: await the overlay show, hide it, raise
                // TierGateBlocked with the message, then report Idle.
                string? tierGateReason = await tierGateTask;
                if (tierGateReason != null)
                {
                    _logger.LogWarning("Recording blocked: {Reason}", tierGateReason);
                    await overlayTask;
                    await _overlayService.HideAsync();
                    TierGateBlocked?.Invoke(this, tierGateReason);
                    TransitionState(PipelineState.Idle);
                    return;
                }

                if (trialGateTask != null)
                {
                    var trialGate = await trialGateTask;
                    if (trialGate == TrialUsageGateResult.TrialExhausted)
                    {
                        await overlayTask;
                        await _overlayService.HideAsync();
                        TierGateBlocked?.Invoke(this, TrialExpiredGateMessage);
                        TransitionState(PipelineState.Idle);
                        return;
                    }
                    if (trialGate == TrialUsageGateResult.SyncRequired)
                    {
                        string syncMessage = "Your Pro trial requires an internet connection to verify usage. Please connect to sync your trial status, or upgrade to Pro/Perpetual to continue using without interruption.";
                        await overlayTask;
                        await _overlayService.HideAsync();
                        TierGateBlocked?.Invoke(this, syncMessage);
                        TransitionState(PipelineState.Idle);
                        return;
                    }
                }

                // Uses the reset time recorded by an earlier cloud rejection. For example, 2 h 35
                // m remaining reads "in 2h 35m", and 20 s remaining reads "in 1 minutes" because
                // the minute count is raised to at least 1.
                if (_asrQuotaResetsAt.HasValue && DateTime.UtcNow < _asrQuotaResetsAt.Value)
                {
                    var remaining = _asrQuotaResetsAt.Value - DateTime.UtcNow;
                    string resetsIn = remaining.TotalHours >= 1
                        ? $"in {(int)remaining.TotalHours}h {remaining.Minutes}m"
                        : $"in {Math.Max(1, (int)remaining.TotalMinutes)} minutes";
                    string quotaMessage = "Daily speech recognition limit reached. Resets " + resetsIn + ".";
                    _logger.LogWarning("ASR quota pre-check blocked recording: {Message}", quotaMessage);
                    await overlayTask;
                    await _overlayService.HideAsync();
                    TierGateBlocked?.Invoke(this, quotaMessage);
                    TransitionState(PipelineState.Idle);
                    return;
                }

                // Local ASR gets 60 s, and cloud ASR uses its setting with a 10 s floor, so 5
                // becomes 10. Local LLM gets 180 s, and cloud LLM uses its setting or 30 when that
                // is not positive. The watchdog's Processing budget adds both plus 15, for example
                // 60 + 180 + 15 = 255 s.
                _cachedAsrTimeoutSeconds = settings.AsrProvider.Mode == AsrProviderMode.Local
                    ? 60
                    : Math.Max(settings.AsrProvider.TimeoutSeconds, 10);
                _cachedLlmTimeoutSeconds = settings.LlmProvider.Mode == LlmProviderMode.Local
                    ? 180
                    : settings.LlmProvider.TimeoutSeconds > 0 ? settings.LlmProvider.TimeoutSeconds : 30;

                // With DeepFilter, the VAD gain is capped at 10x and calibration waits 10 frames.
                // Otherwise the override is cleared and the delay is 0.
                if (_vadService != null)
                {
                    _vadService.MaxGainOverride = _deepFilterActive ? 10f : null;
                    _vadService.CalibrationDelayFrames = _deepFilterActive ? 10 : 0;
                }

                // Sets the VAD threshold and the whisper gain multiplier before any frame is
                // processed.
                ApplyWhisperMode(settings.WhisperModeEnabled);

                // Shown early, before workspace resolution. The workspace branch sets it again,
                // because its own overlay update replaces the label.
                if (!settings.AiRefinementEnabled)
                {
                    _overlayService.UpdateResolvedWorkspaceAsync(null, "AI refinement off", null);
                }

                await overlayTask;
                startupToken.ThrowIfCancellationRequested();

                // Resolution failures are only logged. The session then continues with no
                // workspace and no model overrides.
                Abstractions.Workspaces.Workspace? resolvedWorkspace = null;
                if (_workspaceService != null)
                {
                    try
                    {
                        var (workspace, resolutionSource) = await ResolveActiveWorkspaceAsync(_capturedAppContext, settings);
                        resolvedWorkspace = workspace;
                        startupToken.ThrowIfCancellationRequested();

                        if (resolvedWorkspace != null)
                        {
                            await _overlayService.UpdateResolvedWorkspaceAsync(resolvedWorkspace.Name, resolutionSource, resolvedWorkspace.Id);
                            // Workspace model preferences override the defaults for ASR and text
                            // processing in this session only.
                            _overrideAsrModelId = resolvedWorkspace.PreferredAsrModelId;
                            _overrideTextModelId = resolvedWorkspace.PreferredTextModelId;
                            _resolvedWorkspaceId = resolvedWorkspace.Id;
                        }
                        else
                        {
                            await _overlayService.UpdateResolvedWorkspaceAsync(null, null, null);
                            _resolvedWorkspaceId = null;
                        }

                        if (!settings.AiRefinementEnabled)
                        {
                            await _overlayService.UpdateResolvedWorkspaceAsync(null, "AI refinement off", null);
                        }
                        else if (_llmQuotaResetsAt.HasValue && DateTime.UtcNow < _llmQuotaResetsAt.Value)
                        {
                            var llmRemaining = _llmQuotaResetsAt.Value - DateTime.UtcNow;
                            // Example: 45 minutes left reads "resets in 45 min", and 3 h 10 m left
                            // reads "resets in 3h 10m".
                            string llmResetsIn = llmRemaining.TotalHours >= 1
                                ? $"{(int)llmRemaining.TotalHours}h {llmRemaining.Minutes}m"
                                : $"{Math.Max(1, (int)llmRemaining.TotalMinutes)} min";
                            await _overlayService.UpdateResolvedWorkspaceAsync(null, "AI refinement off — daily limit (resets in " + llmResetsIn + ")", null);
                        }

                        if (resolvedWorkspace?.PreferredLanguage != null)
                        {
                            await _overlayService.SetLanguageSelectionAsync(resolvedWorkspace.PreferredLanguage, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Early workspace resolution failed");
                    }
                }

                // Preload ran concurrently with workspace resolution and is awaited here. Its
                // exceptions were already caught inside the task.
                if (modelPreloadTask != null)
                {
                    await modelPreloadTask;
                }
                if (diagModelLoadDetail != null)
                {
                    _diag?.Mark("asr_model_load_done", diagModelLoadDetail);
                }
                startupToken.ThrowIfCancellationRequested();

                // Cached for RetryAudioCaptureAsync.
                _cachedAudioDeviceId = settings.SelectedAudioDeviceId;

                // When a wake-word subscription already routes audio, this code neither opens a
                // hub subscription nor opens the microphone.
                bool wakeWordSubscribed = _wakeWordService?.HasActivePipelineSubscription ?? false;
                if (ShouldBeginHubSubscription(wakeWordSubscribed, _micHub?.IsActive ?? false, _micHub?.HasActivePipelineSubscription ?? false))
                {
                    // Registers this orchestrator as the hub's audio receiver. From then on, audio
                    // arrives through SeedAudio and ReceiveAudio.
                    _micHub!.BeginPipelineSubscription(this, true);
                    _startedHubSubscription = true;
                    _logger.LogInformation("Dictation routing through MicCaptureHub (scope-B; a meeting owns the mic)");
                }

                // Computed after a possible BeginPipelineSubscription, so a subscription opened
                // just above counts as a shared stream.
                bool sharedStreamActive = ShouldUseSharedStream(wakeWordSubscribed, _micHub?.IsActive ?? false, _micHub?.HasActivePipelineSubscription ?? false);
                _logger.LogInformation("Pipeline startup: sharedStreamActive={Shared} (wake-word {WakeWord}, meeting-hub {Hub})",
                    sharedStreamActive, wakeWordSubscribed ? "ACTIVE" : "none", _startedHubSubscription ? "ACTIVE" : "none");

                // Other audio is ducked only when this orchestrator opens its own capture. The
                // call runs on the thread pool without being awaited.
                if (_audioDuckingService != null && !sharedStreamActive)
                {
                    _ = Task.Run(() => _audioDuckingService.Duck(0.3f));
                }

                // Opening goes through the polling helper, so a cancel during a slow device open
                // is noticed within about 100 ms.
                if (!sharedStreamActive)
                {
                    _diag?.Mark("mic_open_start");
                    await StartAudioCaptureWithStartupCancellationAsync(settings.SelectedAudioDeviceId, startupToken);
                    _diag?.Mark("mic_open_done");
                }
                else
                {
                    _diag?.Mark("mic_open_start", "shared_stream");
                    _diag?.Mark("mic_open_done", "shared_stream");
                }
                startupToken.ThrowIfCancellationRequested();

                // When the wake-word subscription was seeded with pre-speech, the quiet cue plays
                // and no suppression window is armed, so the continuing speech is kept.
                bool seededPreSpeech = _wakeWordService?.ActiveSubscriptionSeededPreSpeech ?? false;
                if (ShouldArmCueSuppression(_soundEffectsEnabled, seededPreSpeech, _soundEffectService != null))
                {
                    // Converts 250 ms to timestamp ticks with the provider's frequency and stores
                    // the absolute deadline.
                    long suppressTicks = (long)(_timeProvider.TimestampFrequency * (StartCueSuppressMs / 1000.0));
                    Interlocked.Exchange(ref _cueSuppressDeadlineStamp, _timeProvider.GetTimestamp() + suppressTicks);
                }

                if (_soundEffectsEnabled)
                {
                    if (seededPreSpeech)
                    {
                        _soundEffectService?.PlayStartQuiet();
                    }
                    else
                    {
                        _soundEffectService?.PlayStart();
                    }
                }

                await _overlayService.UpdateStateAsync(OverlayState.Listening);
                startupToken.ThrowIfCancellationRequested();

                var dictationMode = settings.DictationMode;
                // Streaming modes need a loaded VAD model to segment audio. Without one the mode
                // falls back to Standard.
                if (!(_vadService?.IsModelLoaded ?? false) && dictationMode != DictationMode.Standard)
                {
                    _logger.LogWarning("VAD model not loaded, falling back to Standard dictation mode");
                    dictationMode = DictationMode.Standard;
                }

                // The ASR service for the session's model override decides whether LivePreview is
                // allowed.
                var asrService = await _asrServiceFactory.GetServiceAsync(_overrideAsrModelId);
                startupToken.ThrowIfCancellationRequested();
                bool isCloudAsr = asrService is ICloudAsrService;
                if (dictationMode == DictationMode.LivePreview && isCloudAsr)
                {
                    _logger.LogWarning("LivePreview mode is restricted to on-device models to prevent excessive API usage. Falling back to Standard mode.");
                    dictationMode = DictationMode.Standard;
                }

                // Streaming cuts a segment after 500 ms of silence or 30 s of audio, with 500 ms
                // overlap and 300 ms padding. Standard mode uses 800 ms silence, 500 ms padding
                // and a MaxSegmentDurationMs of 0.
                bool streamingEnabled = dictationMode != DictationMode.Standard;
                _accumulator.StreamingEnabled = streamingEnabled;
                if (streamingEnabled)
                {
                    _accumulator.PostSpeechPaddingMs = 300;
                    _accumulator.SegmentSilenceThresholdMs = 500;
                    _accumulator.MaxSegmentDurationMs = 30000;
                    _accumulator.OverlapMs = 500;
                }
                else
                {
                    _accumulator.PostSpeechPaddingMs = 500;
                    _accumulator.SegmentSilenceThresholdMs = 800;
                    _accumulator.MaxSegmentDurationMs = 0;
                }

                if (streamingEnabled)
                {
                    // Synced settings default to empty data when there is no store or its load
                    // fails.
                    var streamSyncedSettings = new SyncedSettingsData();
                    if (_syncedSettingsStore != null)
                    {
                        try
                        {
                            streamSyncedSettings = await _syncedSettingsStore.LoadAsync(_processingCts?.Token ?? CancellationToken.None);
                        }
                        catch
                        {
                        }
                    }

                    // The vocabulary composition depends on whether the default service is cloud,
                    // not on the workspace override.
                    bool defaultIsCloud = await _asrServiceFactory.GetServiceAsync(null) is ICloudAsrService;
                    var streamVocabComposition = WorkspaceGlobalLayerExtensions.ResolveVocabularyComposition(resolvedWorkspace, streamSyncedSettings, defaultIsCloud);

                    List<string>? streamDictTriggers = null;
                    // Enabled entries that are not snippets supply trigger words for the streaming
                    // ASR prompt and keywords. A load failure leaves the list null.
                    if (_dictionaryService != null && settings.PersonalDictionaryEnabled)
                    {
                        try
                        {
                            var entries = await _dictionaryService.GetEntriesAsync();
                            streamDictTriggers = entries
                                .Where(e => e.IsEnabled && !e.IsSnippet)
                                .Select(e => e.Trigger)
                                .ToList();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to load dictionary triggers for streaming ASR prompt");
                        }
                    }

                    string asrPrompt = AsrPromptBuilder.Build(resolvedWorkspace, streamSyncedSettings, streamVocabComposition, streamDictTriggers);
                    var vocabKeywords = AsrPromptBuilder.BuildKeywords(resolvedWorkspace, streamSyncedSettings, streamVocabComposition, streamDictTriggers);

                    var streamingWorkspace = resolvedWorkspace;
                    string? streamingWorkspaceData = null;
                    if (resolvedWorkspace != null)
                    {
                        try
                        {
                            // Workspace content is kept in _streamingWorkspaceData for later
                            // processing and the streaming retry. A failure leaves it null without
                            // stopping startup.
                            var workspaceContent = await _workspaceService!.GetWorkspaceContentForInjectionAsync(resolvedWorkspace.Id, settings.Workspaces.MaxContentCharacters);
                            startupToken.ThrowIfCancellationRequested();
                            streamingWorkspaceData = workspaceContent;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Workspace LLM content resolution failed at streaming recording start; proceeding without workspace data");
                        }

                        try
                        {
                            // When the resolved ASR model supports audio refinement, the prompt is
                            // rebuilt to include the workspace system prompt and its active
                            // DomainContext entries. Otherwise the vocabulary-only prompt stays.
                            bool supportsAudioRefine = await ResolvedAsrSupportsAudioRefineAsync(null);
                            startupToken.ThrowIfCancellationRequested();
                            if (supportsAudioRefine)
                            {
                                var workspaceEntries = await _workspaceService!.GetEntriesAsync(resolvedWorkspace.Id);
                                startupToken.ThrowIfCancellationRequested();
                                var contextEntries = workspaceEntries
                                    .Where(entry => entry.IsActive && entry.Category == WorkspaceEntryCategory.DomainContext)
                                    .Select(entry => entry.Content);
                                string promptWithContext = AsrPromptBuilder.BuildWithContext(resolvedWorkspace, streamSyncedSettings, streamVocabComposition, streamDictTriggers, resolvedWorkspace.SystemPrompt, contextEntries);
                                // Logs only the added context length, computed by
                                // GetAppendedContextLength.
                                int contextLength = GetAppendedContextLength(asrPrompt, promptWithContext);
                                _logger.LogInformation("Audio-refine ASR context prompt length: {ContextLength}", contextLength);
                                asrPrompt = promptWithContext;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Workspace audio-refine context resolution failed; using vocabulary only");
                        }
                    }

                    // The fields are assigned only after the last cancellation check, so an
                    // aborted startup leaves no half-set streaming state.
                    startupToken.ThrowIfCancellationRequested();
                    _streamingWorkspace = streamingWorkspace;
                    _streamingWorkspaceData = streamingWorkspaceData;

                    // A new coordinator is created for each session. Every teardown path disposes
                    // it and sets the field to null.
                    _streamingCoordinator = new StreamingTranscriptionCoordinator(
                        _asrServiceFactory,
                        _overlayService,
                        _loggerFactory.CreateLogger<StreamingTranscriptionCoordinator>());

                    // Removes a handler left from an earlier session before subscribing, so the
                    // accumulator has one segment subscriber.
                    if (_segmentReadyHandler != null)
                    {
                        _accumulator.SegmentReady -= _segmentReadyHandler;
                    }
                    _streamingSessionAudio = new List<byte[]>();
                    _segmentReadyHandler = OnStreamingSegmentReady;
                    _accumulator.SegmentReady += _segmentReadyHandler;

                    // The overlay's language override is passed as is. The expected-language list
                    // is non-null only in the cases SelectDeclaredLanguages allows.
                    string? languageOverride = _overlayService.SelectedLanguageOverride;
                    var expectedLanguages = await ResolveExpectedLanguagesAsync(languageOverride);
                    await _streamingCoordinator.StartAsync(asrPrompt, languageOverride, _processingCts.Token, vocabKeywords, expectedLanguages);
                    startupToken.ThrowIfCancellationRequested();

                    // The preview source returns the accumulator's current speech snapshot only
                    // while speech is active, and an empty array otherwise.
                    _streamingCoordinator.EnableLivePreview(() =>
                        _isSpeechActive ? _accumulator.GetCurrentSpeechSnapshot() : Array.Empty<byte>());

                    _logger.LogInformation("LivePreview dictation mode enabled (language={Language})", languageOverride ?? "auto");
                }

                // Restarted just before Listening, so frame timestamps and the overlay duration
                // start near zero.
                _durationTimer.Restart();
                _audioWatchdogRetryCount = 0;
                StartTimeoutTimers(settings);
                startupToken.ThrowIfCancellationRequested();
                TransitionState(PipelineState.Listening);

                // The ring is drained only after the state is Listening, because
                // OnAudioDataAvailable ignores frames in any other state. Frames written to the
                // sealed ring before passthrough is set get a Sealed result, and ReceiveAudio
                // routes them directly.
                if (sharedStreamActive)
                {
                    int drainedBytes = 0;
                    _drainingSharedRing = true;
                    try
                    {
                        // Empty chunks are skipped. Each replayed chunk is stamped with the
                        // current elapsed time, not its capture time.
                        _preListeningRing.DrainAndSeal(bytes =>
                        {
                            if (bytes.IsEmpty)
                            {
                                return;
                            }
                            drainedBytes += bytes.Length;
                            OnAudioDataAvailable(this, new AudioDataEventArgs
                            {
                                PcmData = bytes,
                                Timestamp = _durationTimer.Elapsed
                            });
                        });
                    }
                    finally
                    {
                        _drainingSharedRing = false;
                    }
                    // From here on, ReceiveAudio bypasses the ring.
                    _receiverPassthrough = true;
                    _logger.LogInformation("Pre-listening ring drained: {Bytes} bytes (~{Ms} ms) written to accumulator; passthrough now active",
                        drainedBytes, drainedBytes / 32);
                }

                // The drain log converts bytes to milliseconds by dividing by 32. For example,
                // 64000 bytes shows as about 2000 ms.
                _logger.LogInformation("Recording started (silenceTimeout={SilenceTimeout}s, maxDuration={MaxDuration}s)",
                    settings.SilenceTimeoutSeconds, settings.MaxRecordingDurationSeconds);
            }
            catch (OperationCanceledException) when (startupCts?.IsCancellationRequested ?? false)
            {
                // Reached only when this attempt's own startup token was cancelled. It waits for
                // the recovery task that BeginStartupRecovery started, and that task reports Idle.
                _logger.LogInformation("Recording startup cancelled before Listening");
                await WaitForStartupRecoveryAsync();
            }
            catch (Exception ex)
            {
                if (ex is NoAudioInputDeviceException)
                {
                    _logger.LogWarning("StartRecordingAsync: no audio input device available (state was {State})", _currentState);
                }
                else
                {
                    _logger.LogError(ex, "StartRecordingAsync FAILED (state was {State})", _currentState);
                }

                // Capture is stopped only when no wake-word or hub subscription owns the
                // microphone. Otherwise the shared stream is left alone.
                if (_wakeWordService?.HasActivePipelineSubscription != true && _micHub?.HasActivePipelineSubscription != true)
                {
                    try
                    {
                        await _audioCaptureService.StopCaptureAsync();
                    }
                    catch (Exception stopEx)
                    {
                        _logger.LogDebug(stopEx, "Error stopping capture during error recovery");
                    }
                }

                // Undone here as well, because ducking may have started before the failure.
                _audioDuckingService?.Unduck();

                // Streaming state is torn down in the same order as CancelRecording: handler,
                // session audio, then coordinator.
                if (_segmentReadyHandler != null)
                {
                    _accumulator.SegmentReady -= _segmentReadyHandler;
                }
                _segmentReadyHandler = null;
                _streamingSessionAudio = null;
                if (_streamingCoordinator != null)
                {
                    await _streamingCoordinator.DisposeAsync();
                    _streamingCoordinator = null;
                }

                // A missing device hides the overlay at once without the two-second error display.
                // It waits 180 ms and then publishes AudioInputUnavailableEvent.
                if (ex is NoAudioInputDeviceException)
                {
                    TransitionState(PipelineState.Error, ex.Message);
                    await _overlayService.HideAsync();
                    TransitionState(PipelineState.Idle);
                    await Task.Delay(180, CancellationToken.None);
                    _eventAggregator?.Publish(new AudioInputUnavailableEvent(AudioInputUnavailableSource.Dictation));
                    return;
                }

                // Other failures show the Error overlay for two seconds before hiding it and
                // returning to Idle.
                TransitionState(PipelineState.Error, ex.Message);
                await _overlayService.UpdateStateAsync(OverlayState.Error);
                await Task.Delay(2000, CancellationToken.None);
                await _overlayService.HideAsync();
                TransitionState(PipelineState.Idle);
            }
        }
        finally
        {
            if (startupCts != null)
            {
                // Clears the field only if it still holds this attempt's source, because
                // BeginStartupRecovery may already have taken it.
                Interlocked.CompareExchange(ref _startupCts, null, startupCts);
                startupCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Captures the selected text first and then starts an ordinary recording with _isCommandMode
    /// set. Terminal detection decides how GetSelectedTextAsync reads the selection. Gate failures
    /// return without starting, and exceptions show the Error overlay for two seconds.
    /// </summary>
    public async Task StartCommandModeAsync()
    {
        // Only cancel cleanup is awaited here. StartRecordingAsync also waits for startup recovery
        // before its own Idle check.
        await WaitForCancelCleanupAsync();

        if (_currentState != PipelineState.Idle)
        {
            _logger.LogWarning("Cannot start command mode: current state is {State}", _currentState);
            return;
        }

        try
        {
            _logger.LogInformation("Command mode: capturing selected text");

            var settings = await _settingsService.LoadAsync();
            string? tierGateReason = await CheckModelTierGateAsync(settings);
            if (tierGateReason != null)
            {
                _logger.LogWarning("Command mode blocked: {Reason}", tierGateReason);
                TierGateBlocked?.Invoke(this, tierGateReason);
                TransitionState(PipelineState.Idle);
                return;
            }

            // Context or detection failures are logged, and the selection is then read as
            // non-terminal.
            bool isTerminal = false;
            if (_contextHarvester != null && _ideContextDetector != null)
            {
                try
                {
                    var appContext = await _contextHarvester.GetCurrentContextAsync();
                    var ideContext = _ideContextDetector.DetectContext(appContext);
                    isTerminal = ideContext.IsTerminal;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Command mode: context detection failed, assuming non-terminal");
                }
            }

            if (_selectedTextService != null)
            {
                string? selectedText = await _selectedTextService.GetSelectedTextAsync(isTerminal);
                _capturedSelectedText = selectedText ?? string.Empty;
                _logger.LogInformation("Command mode: captured selected text ({Length} chars)", _capturedSelectedText.Length);
            }
            else
            {
                _capturedSelectedText = string.Empty;
                _logger.LogWarning("Command mode: no ISelectedTextService available; selected text will be empty");
            }

            // The flag is set just before the start. If the start is rejected inside
            // StartRecordingAsync, the pipeline is still Idle and the flag is cleared here.
            _isCommandMode = true;
            await StartRecordingAsync();
            // Idle right after the call means the start was rejected, gated or failed. The
            // command-mode state is then cleared so it cannot carry into a later plain dictation.
            if (_currentState == PipelineState.Idle)
            {
                _isCommandMode = false;
                _capturedSelectedText = null;
            }
        }
        catch (Exception ex)
        {
            _isCommandMode = false;
            _capturedSelectedText = null;
            _logger.LogError(ex, "Failed to start command mode");
            TransitionState(PipelineState.Error, ex.Message);
            await _overlayService.UpdateStateAsync(OverlayState.Error);
            await Task.Delay(2000, CancellationToken.None);
            await _overlayService.HideAsync();
            TransitionState(PipelineState.Idle);
        }
    }

    /// <summary>
    /// Builds one buffer from the retry snapshot segments followed by the tail and saves it under
    /// the current transaction id. For example, segments of 32000 and 16000 bytes and an 8000-byte
    /// tail give 56000 bytes, with the tail at offset 48000. Nothing is saved without a saver or
    /// when the total is zero.
    /// </summary>
    private void ResaveFullStreamingAudioForRetry()
    {
        if (_recordingSaver == null)
        {
            return;
        }

        var segments = _streamingSegmentsForRetry;
        var tail = _streamingTailForRetry;
        int totalBytes = tail != null ? tail.Length : 0;
        if (segments != null)
        {
            foreach (var segment in segments)
            {
                totalBytes += segment.Length;
            }
        }

        if (totalBytes == 0)
        {
            return;
        }

        var fullAudio = new byte[totalBytes];
        int offset = 0;
        if (segments != null)
        {
            foreach (var segment in segments)
            {
                Buffer.BlockCopy(segment, 0, fullAudio, offset, segment.Length);
                offset += segment.Length;
            }
        }
        if (tail != null && tail.Length > 0)
        {
            Buffer.BlockCopy(tail, 0, fullAudio, offset, tail.Length);
        }

        try
        {
            // On success, both the pending file path and the pending record's metadata point to
            // the new file. A null path or an exception leaves them unchanged.
            string? path = _recordingSaver.Save(_currentTransactionId, fullAudio);
            if (path != null)
            {
                _pendingAudioFilePath = path;
                if (_pendingRecord != null)
                {
                    _pendingRecord.Metadata.AudioFilePath = path;
                }
                _logger.LogInformation("Re-saved full streaming audio ({Bytes} bytes) for retry -> {Path}", fullAudio.Length, path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to re-save full streaming audio for retry");
        }
    }

    /// <summary>
    /// Runs its steps synchronously on the caller's thread and then hands release of the microphone
    /// or subscription and disposal of the coordinator to a background task. A watchdog forces Idle
    /// if that task takes longer than CancelCleanupWatchdogTimeout.
    /// </summary>
    public void CancelRecording()
    {
        // In Idle, a pending startup, a running or starting capture, or a live wake-word
        // subscription means a start is underway, so cancel aborts that startup instead.
        if (_currentState == PipelineState.Idle && IsStartupRecoveryRequired())
        {
            _logger.LogInformation("Cancel requested during startup — aborting pending startup");
            BeginStartupRecovery();
            return;
        }

        // Only Listening and Processing can be cancelled. Injecting, Error, Cancelled and plain
        // Idle are ignored.
        if (_currentState is not (PipelineState.Listening or PipelineState.Processing))
        {
            _logger.LogDebug("CancelRecording ignored: state is {State}", _currentState);
            return;
        }

        // Cancelled is set first, so timer callbacks and frames, which check for Listening, stop
        // acting immediately.
        TransitionState(PipelineState.Cancelled);
        StopTimeoutTimers();

        // The exchange means only one path cancels and disposes a given processing token.
        var processingCts = Interlocked.Exchange(ref _processingCts, null);
        processingCts?.Cancel();
        processingCts?.Dispose();

        _durationTimer.Stop();
        _overlayService.HideImmediate();

        // Unducking and the cancel cue run off the caller's thread.
        if (_audioDuckingService != null || _soundEffectsEnabled)
        {
            _ = Task.Run(() =>
            {
                _audioDuckingService?.Unduck();
                if (_soundEffectsEnabled)
                {
                    _soundEffectService?.PlayCancel();
                }
            });
        }

        // These values are copied before the fields are reset, because the background cleanup runs
        // after a new session may already have started.
        var streamingCoordinator = _streamingCoordinator;
        var capturedAppContext = _capturedAppContext;
        var resolvedAsrBackend = _resolvedAsrBackend;
        bool isCommandMode = _isCommandMode;
        bool hadSharedStreamSubscription = _wakeWordService?.HasActivePipelineSubscription ?? false;
        bool hadHubBorrow = _startedHubSubscription;
        var cancelledDuration = _durationTimer.Elapsed;

        // Dead-air counting is finished here, before the cleanup task reads its totals.
        _deadAir.Complete();

        if (_segmentReadyHandler != null)
        {
            _accumulator.SegmentReady -= _segmentReadyHandler;
        }
        _segmentReadyHandler = null;
        _streamingSessionAudio = null;
        _streamingCoordinator = null;
        _capturedAppContext = null;
        _accumulator.Clear();
        _vadService?.Reset();
        _isSpeechActive = _vadService == null;
        _isCommandMode = false;
        _capturedSelectedText = null;

        // The audio source is released the same way it was obtained: the wake-word subscription is
        // ended, the hub subscription is ended, or the own capture is aborted. Then a cancelled
        // streaming transaction is reported, the coordinator is disposed, and Idle is set only if
        // the state is still Cancelled.
        Task cleanupTask = Task.Run(async () =>
        {
            try
            {
                try
                {
                    if (hadSharedStreamSubscription)
                    {
                        _wakeWordService?.EndPipelineSubscription();
                    }
                    else if (hadHubBorrow)
                    {
                        EndHubSubscriptionIfStarted();
                    }
                    else
                    {
                        await Task.Run(() => _audioCaptureService.AbortCaptureAsync()).ConfigureAwait(false);
                    }

                    // A cancelled transaction is recorded only when streaming made at least one
                    // ASR call. It has the best available text as the raw transcription, an empty
                    // FinalContent, and LLM fields set to zero or null.
                    if (streamingCoordinator != null && streamingCoordinator.AsrCallCount > 0)
                    {
                        try
                        {
                            // Settings are loaded synchronously inside the background task, only
                            // to label the ASR model when no resolved backend was recorded.
                            var settings = _settingsService.LoadSync();
                            TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs
                            {
                                Record = new TransactionRecord
                                {
                                    TotalDurationSeconds = cancelledDuration.TotalSeconds,
                                    RawTranscription = streamingCoordinator.BestAvailableText,
                                    FinalContent = string.Empty,
                                    Metadata = new TransactionMetadata
                                    {
                                        AudioSegmentCount = streamingCoordinator.CompletedSegmentCount,
                                        RecordingDurationSeconds = cancelledDuration.TotalSeconds,
                                        AsrCallCount = streamingCoordinator.AsrCallCount,
                                        AsrFallbackCount = streamingCoordinator.AsrFallbackCount,
                                        AsrPreviewCallCount = streamingCoordinator.AsrPreviewCallCount,
                                        AsrModel = resolvedAsrBackend ?? $"Local/{settings.WhisperModel}",
                                        AsrDurationSeconds = streamingCoordinator.TotalAsrDuration.TotalSeconds,
                                        LlmCallCount = 0,
                                        LlmModel = null,
                                        LlmDurationSeconds = 0,
                                        ActiveAppName = capturedAppContext?.ActiveAppName,
                                        WindowTitle = capturedAppContext?.WindowTitle,
                                        WasStreaming = true,
                                        WasCancelled = true,
                                        WasCommandMode = isCommandMode,
                                        DeadAirSeconds = _deadAir.SignalLossSeconds,
                                        DeadAirRunCount = _deadAir.SignalLossRunCount
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to record cancelled transaction");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error stopping audio capture during cancel");
                }
            }
            finally
            {
                try
                {
                    if (streamingCoordinator != null)
                    {
                        await streamingCoordinator.DisposeAsync().AsTask().ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to dispose streaming coordinator during cancel");
                }

                // A cleanup that outlived the watchdog leaves a newer session's state alone.
                if (_currentState == PipelineState.Cancelled)
                {
                    TransitionState(PipelineState.Idle);
                }
                _logger.LogInformation("Recording cancelled");
            }
        });

        _cancelCleanupTask = cleanupTask;
        // The continuation clears the field only if it still holds this task, so it does not erase
        // a newer cancel's cleanup task.
        cleanupTask.ContinueWith(t =>
        {
            if (_cancelCleanupTask == t)
            {
                _cancelCleanupTask = null;
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        // If cleanup is still running after CancelCleanupWatchdogTimeout, the state is forced to
        // Idle. The cleanup's own Idle transition is then skipped, because the state is no longer
        // Cancelled.
        _ = Task.Run(async () =>
        {
            await Task.Delay(CancelCleanupWatchdogTimeout).ConfigureAwait(false);
            if (cleanupTask.IsCompleted)
            {
                return;
            }

            _logger.LogError("Cancel cleanup task did not complete within {Timeout}s; forcing pipeline to Idle (native teardown still in flight)",
                CancelCleanupWatchdogTimeout.TotalSeconds);
            if (_currentState != PipelineState.Idle)
            {
                TransitionState(PipelineState.Idle);
            }
        });
    }

    private bool IsStartupRecoveryRequired()
    {
        // Returns true when a startup token exists, a recovery task is pending, or capture is
        // running or starting. With none of these, only an active wake-word pipeline subscription
        // makes it true.
        if (_startupCts == null && _startupRecoveryTask == null && !_audioCaptureService.IsCapturing && !_audioCaptureService.IsStarting)
        {
            return _wakeWordService?.HasActivePipelineSubscription ?? false;
        }
        return true;
    }

    /// <summary>
    /// Does the same teardown as CancelRecording for a startup that has not reached Listening. It
    /// first cancels the startup token, so the pending StartRecordingAsync throws at its next
    /// check. Unlike the cancel cleanup, it ends in Idle whatever the state is.
    /// </summary>
    private void BeginStartupRecovery()
    {
        lock (_startupRecoveryLock)
        {
            if (_startupRecoveryTask != null)
            {
                return;
            }

            // Taking the source out of the field lets the recovery task dispose it.
            // StartRecordingAsync's finally then finds the field changed and does not clear it.
            var startupCts = Interlocked.Exchange(ref _startupCts, null);
            startupCts?.Cancel();

            StopTimeoutTimers();
            _durationTimer.Stop();
            _overlayService.HideImmediate();

            if (_audioDuckingService != null || _soundEffectsEnabled)
            {
                _ = Task.Run(() =>
                {
                    _audioDuckingService?.Unduck();
                    if (_soundEffectsEnabled)
                    {
                        _soundEffectService?.PlayCancel();
                    }
                });
            }

            var processingCts = Interlocked.Exchange(ref _processingCts, null);
            processingCts?.Cancel();
            processingCts?.Dispose();

            // Copied before the fields are reset, for the same reason as in CancelRecording.
            var streamingCoordinator = _streamingCoordinator;
            bool hadSharedStreamSubscription = _wakeWordService?.HasActivePipelineSubscription ?? false;
            bool hadHubBorrow = _startedHubSubscription;

            if (_segmentReadyHandler != null)
            {
                _accumulator.SegmentReady -= _segmentReadyHandler;
            }
            _segmentReadyHandler = null;
            _streamingSessionAudio = null;
            _streamingCoordinator = null;
            _capturedAppContext = null;
            _accumulator.Clear();
            _vadService?.Reset();
            _isSpeechActive = _vadService == null;
            _isCommandMode = false;
            _capturedSelectedText = null;

            var recoveryTask = Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        if (hadSharedStreamSubscription)
                        {
                            try
                            {
                                _wakeWordService?.EndPipelineSubscription();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to end shared-stream subscription during startup cancel");
                            }
                        }
                        else if (hadHubBorrow)
                        {
                            try
                            {
                                EndHubSubscriptionIfStarted();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to end meeting-hub subscription during startup cancel");
                            }
                        }
                        else
                        {
                            await Task.Run(() => _audioCaptureService.AbortCaptureAsync()).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error aborting startup capture");
                    }
                }
                finally
                {
                    // Disposes the startup source taken from the field, after the capture abort.
                    startupCts?.Dispose();
                    try
                    {
                        if (streamingCoordinator != null)
                        {
                            await streamingCoordinator.DisposeAsync().AsTask().ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to dispose streaming coordinator during startup cancel");
                    }

                    // Reports Idle after any subscription or capture is released, which ends the
                    // wait in StartRecordingAsync's cancellation handler.
                    TransitionState(PipelineState.Idle);
                    _logger.LogInformation("Recording startup cancelled");
                }
            });

            // Set inside the lock, so a concurrent call sees the task and returns. The
            // continuation clears it only if it is still this task.
            _startupRecoveryTask = recoveryTask;
            recoveryTask.ContinueWith(t =>
            {
                if (_startupRecoveryTask == t)
                {
                    _startupRecoveryTask = null;
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task WaitForCancelCleanupAsync()
    {
        var cleanupTask = _cancelCleanupTask;
        if (cleanupTask == null)
        {
            return;
        }

        try
        {
            // Waits at most CancelCleanupWatchdogTimeout. A timeout or a cleanup failure is logged
            // and ignored, so a stuck native teardown does not block the next start.
            await cleanupTask.WaitAsync(CancelCleanupWatchdogTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Pending cancel cleanup still running after {Timeout}s; continuing", CancelCleanupWatchdogTimeout.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pending cancel cleanup failed");
        }
    }

    private async Task WaitForStartupRecoveryAsync()
    {
        var recoveryTask = _startupRecoveryTask;
        if (recoveryTask == null)
        {
            return;
        }

        try
        {
            // No time limit applies here, since the recovery task reports Idle in its finally
            // block and StartRecordingAsync needs that first.
            await recoveryTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pending startup recovery failed");
        }
    }

    private async Task StartAudioCaptureWithStartupCancellationAsync(string? deviceId, CancellationToken startupToken)
    {
        // The start runs with CancellationToken.None and continues even after startup is
        // cancelled. The recovery path aborts that capture.
        var startTask = Task.Run(async () =>
        {
            await _audioCaptureService.StartCaptureAsync(deviceId);
        }, CancellationToken.None);

        while (true)
        {
            // Each round waits for the start or a 100 ms delay tied to the startup token. A
            // cancelled token ends the delay at once, and ThrowIfCancellationRequested then
            // throws. An exception from the start itself comes out of the await.
            var completed = await Task.WhenAny(startTask, Task.Delay(StartupCaptureCancelPollInterval, startupToken)).ConfigureAwait(false);
            if (completed == startTask)
            {
                await startTask.ConfigureAwait(false);
                return;
            }
            startupToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Replaces any previous timers. The silence and max-duration timers exist only when their
    /// settings are positive. The audio watchdog is always created, and each closure keeps the
    /// settings object it was given.
    /// </summary>
    private void StartTimeoutTimers(AppSettings settings)
    {
        StopTimeoutTimers();

        if (settings.SilenceTimeoutSeconds > 0)
        {
            _silenceTimer = new SystemTimers.Timer(settings.SilenceTimeoutSeconds * 1000);
            _silenceTimer.AutoReset = false;
            _silenceTimer.Elapsed += (_, _) =>
            {
                // Cancels rather than processes. It fires only while Listening with no speech
                // active. OnVadStateChanged restarts it at each speech end, so it counts from the
                // last speech end or from the start.
                if (_currentState != PipelineState.Listening || _isSpeechActive)
                {
                    return;
                }
                _logger.LogInformation("Silence timeout ({Seconds}s) — cancelling (speechDetected={SpeechDetected})",
                    settings.SilenceTimeoutSeconds, _speechDetectedDuringSession);
                CancelRecording();
            };
            _silenceTimer.Start();
        }

        if (settings.MaxRecordingDurationSeconds > 0)
        {
            _maxDurationTimer = new SystemTimers.Timer(settings.MaxRecordingDurationSeconds * 1000);
            _maxDurationTimer.AutoReset = false;
            // Unlike the silence timeout, reaching the maximum duration stops the recording and
            // processes what was recorded.
            _maxDurationTimer.Elapsed += (_, _) =>
            {
                if (_currentState == PipelineState.Listening)
                {
                    _logger.LogInformation("Max recording duration ({Seconds}s) reached — auto-stopping", settings.MaxRecordingDurationSeconds);
                    _ = StopRecordingAndProcessAsync();
                }
            };
            _maxDurationTimer.Start();
        }

        _audioWatchdogTimer = new SystemTimers.Timer(AudioWatchdogIntervalMs);
        _audioWatchdogTimer.AutoReset = false;
        // Fires after three seconds with no frames while Listening. If speech was captured, the
        // recording is processed. Otherwise capture is restarted up to twice, and then the session
        // is cancelled.
        _audioWatchdogTimer.Elapsed += (_, _) =>
        {
            if (_currentState != PipelineState.Listening)
            {
                return;
            }

            _logger.LogWarning("Audio watchdog: no data received for {Ms}ms — device may be disconnected", AudioWatchdogIntervalMs);

            if (_speechDetectedDuringSession)
            {
                _logger.LogInformation("Audio watchdog: speech was captured — auto-processing");
                _ = StopRecordingAndProcessAsync();
                return;
            }

            if (_audioWatchdogRetryCount < AudioWatchdogMaxRetries)
            {
                _audioWatchdogRetryCount++;
                _logger.LogInformation("Audio watchdog: no speech — retrying audio capture (attempt {Attempt}/{Max})",
                    _audioWatchdogRetryCount, AudioWatchdogMaxRetries);
                _ = RetryAudioCaptureAsync();
                return;
            }

            _logger.LogInformation("Audio watchdog: no speech captured after {Max} retries — cancelling", AudioWatchdogMaxRetries);
            CancelRecording();
        };
        _audioWatchdogTimer.Start();
    }

    /// <summary>
    /// Stops, disposes and clears each timer, skipping those that are null. Start, cancel, startup
    /// recovery and Dispose all call it.
    /// </summary>
    private void StopTimeoutTimers()
    {
        _silenceTimer?.Stop();
        _silenceTimer?.Dispose();
        _silenceTimer = null;

        _maxDurationTimer?.Stop();
        _maxDurationTimer?.Dispose();
        _maxDurationTimer = null;

        _audioWatchdogTimer?.Stop();
        _audioWatchdogTimer?.Dispose();
        _audioWatchdogTimer = null;
    }

    /// <summary>
    /// Skipped when a shared stream owns the microphone. Otherwise it stops capture, waits 500 ms,
    /// reopens the cached device and restarts the watchdog, which gives the next attempt a full
    /// interval. Any failure cancels the recording.
    /// </summary>
    private async Task RetryAudioCaptureAsync()
    {
        try
        {
            if ((_wakeWordService?.HasActivePipelineSubscription ?? false) || _startedHubSubscription)
            {
                _logger.LogDebug("Audio watchdog retry skipped: shared-stream subscription owns the mic");
                return;
            }

            await _audioCaptureService.StopCaptureAsync();
            await Task.Delay(500);
            await _audioCaptureService.StartCaptureAsync(_cachedAudioDeviceId);
            _logger.LogInformation("Audio watchdog: capture restarted on device {Device}", _cachedAudioDeviceId);
            _audioWatchdogTimer?.Stop();
            _audioWatchdogTimer?.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Audio watchdog: retry failed — cancelling");
            CancelRecording();
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the one-shot timer for its full interval.
    /// </summary>
    private void ResetSilenceTimer()
    {
        if (_silenceTimer != null)
        {
            _silenceTimer.Stop();
            _silenceTimer.Start();
        }
    }

    /// <summary>
    /// Thresholds change only on the SileroVadService implementation: 0.3 in whisper mode and 0.45
    /// otherwise. The gain multiplier changes in both cases.
    /// </summary>
    private void ApplyWhisperMode(bool enabled)
    {
        if (enabled)
        {
            if (_vadService is SileroVadService whisperVad)
            {
                whisperVad.SetSpeechThreshold(0.3f);
            }
            _whisperModeGain = 3f;
            _logger.LogInformation("Whisper mode enabled: lowered VAD threshold, whisper gain={Gain:F1}x", _whisperModeGain);
            return;
        }

        if (_vadService is SileroVadService normalVad)
        {
            normalVad.SetSpeechThreshold(0.45f);
        }
        _whisperModeGain = 1f;
        _logger.LogInformation("Whisper mode disabled: normal VAD threshold, no whisper gain");
    }

    /// <summary>
    /// Returns null when there is no preferred-language service or loading fails. In both cases ASR
    /// gets no expected-language list.
    /// </summary>
    private async Task<IReadOnlyList<string>?> ResolveExpectedLanguagesAsync(string? overlayLanguage)
    {
        if (_preferredLanguageService == null)
        {
            return null;
        }

        try
        {
            var configured = await _preferredLanguageService.GetAllAsync();
            return SelectDeclaredLanguages(configured, overlayLanguage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load preferred languages for the ASR language list");
            return null;
        }
    }

    /// <summary>
    /// Codes are ordered by SortOrder, blanks are removed and duplicates are dropped ignoring case.
    /// For example, with en as default and de configured, an overlay of null or "EN" returns [en,
    /// de]. An overlay of "de", or a single configured code, returns null.
    /// </summary>
    internal static IReadOnlyList<string>? SelectDeclaredLanguages(IReadOnlyList<PreferredLanguage> configured, string? overlayLanguage)
    {
        var codes = configured
            .OrderBy(l => l.SortOrder)
            .Select(l => l.Code)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (codes.Count <= 1)
        {
            return null;
        }

        if (overlayLanguage != null)
        {
            string? defaultCode = configured.FirstOrDefault(l => l.IsDefault)?.Code;
            if (defaultCode == null || !string.Equals(overlayLanguage, defaultCode, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        return codes;
    }

    /// <summary>
    /// Resolves the ASR service for the session override and labels it, then transcribes through
    /// TranscribeCloudWithModelSwitchAsync. Network, timeout, model-not-found and model-retired
    /// errors from cloud ASR lead to one of three outcomes depending on tier and status: rethrow, a
    /// FreeTierUploadFailedException, or a single local Whisper attempt.
    /// </summary>
    private async Task<TranscriptionResult> TranscribeWithFallbackAsync(
        byte[] pcmAudio,
        int pcmLength,
        string? prompt,
        IReadOnlyList<string>? keywords,
        CancellationToken cancellationToken,
        int chunkIndex = -1,
        int totalChunks = 1)
    {
        _diag?.Mark("asr_start");
        string? language = _overlayService.SelectedLanguageOverride;
        var languages = await ResolveExpectedLanguagesAsync(language);
        var asrService = await _asrServiceFactory.GetServiceAsync(_overrideAsrModelId);
        _resolvedAsrBackend = _asrServiceFactory.LastResolvedBackend;
        _resolvedAsrDisplayName = _asrServiceFactory.LastResolvedDisplayName;

        // Example: a backend of "Cloud/abc" adds " (publicId=abc)" to the label. Only the second
        // slash-separated part is shown.
        string backendLabel = _resolvedAsrDisplayName ?? (asrService is CloudAsrService ? "Cloud ASR" : "Local Whisper");
        if (_resolvedAsrBackend != null && _resolvedAsrBackend.Contains('/'))
        {
            var backendParts = _resolvedAsrBackend.Split('/');
            if (backendParts.Length > 1)
            {
                backendLabel = backendLabel + " (publicId=" + backendParts[1] + ")";
            }
        }

        _logger.LogInformation("ASR transcription using {Backend}, language={Language}, vocabulary prompt ({Length} chars)",
            backendLabel, language ?? "auto", prompt?.Length ?? 0);

        if (asrService is CloudAsrService cloudAsrService)
        {
            // With several chunks, the id becomes "<transaction>:<index>", so each chunk's cloud
            // request is tagged separately.
            cloudAsrService.TransactionId = totalChunks > 1 ? $"{_currentTransactionId}:{chunkIndex}" : _currentTransactionId.ToString();
        }

        var audioMemory = new ReadOnlyMemory<byte>(pcmAudio, 0, pcmLength);
        try
        {
            return await TranscribeCloudWithModelSwitchAsync(asrService, audioMemory, prompt, language, keywords, languages, chunkIndex, totalChunks, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is ModelNotFoundException || ex is ModelRetiredException)
        {
            // A cancelled session token rethrows as OperationCanceledException instead of falling
            // back.
            cancellationToken.ThrowIfCancellationRequested();

            // Errors from a non-cloud service are rethrown unchanged.
            if (asrService is not CloudAsrService)
            {
                throw;
            }

            // 401, 402, 403 and 429 count as user limits and never fall back to local.
            bool isUserLimit = ex is HttpRequestException
            {
                StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests
            };

            if (isUserLimit)
            {
                // trial_expired marks the session as expired. Any other quota code records the
                // reset time for the next start's pre-check; for example, RetryAfterSeconds of
                // 3600 blocks starts for an hour.
                if (ex is PlatformQuotaExceededException quotaEx)
                {
                    if (quotaEx.ErrorCode == "trial_expired")
                    {
                        _trialExpiredDuringSession = true;
                    }
                    else
                    {
                        _asrQuotaResetsAt = DateTime.UtcNow.AddSeconds(quotaEx.RetryAfterSeconds);
                    }
                }

                // isUserLimit is true only for an HttpRequestException, so this cast cannot fail.
                _logger.LogWarning(ex, "Cloud ASR rejected (status {Status}); not falling back to local — {Reason}",
                    ((HttpRequestException)ex).StatusCode, _trialExpiredDuringSession ? "trial expired" : "user quota/tier limit");
                _eventAggregator?.Publish(new ModelErrorEvent(ModelErrorKind.Asr, _resolvedAsrDisplayName ?? _resolvedAsrBackend ?? "Speech model", _overrideAsrModelId.HasValue, _resolvedWorkspaceId));
                throw;
            }

            // Free-tier users get no local fallback. A 504 becomes upload_timeout, and every other
            // error becomes client_network.
            string tierSource = (await _settingsService.LoadAsync()).PlatformAccount?.TierSource ?? "free";
            if (tierSource == "free")
            {
                string errorCode = ex is HttpRequestException { StatusCode: HttpStatusCode.GatewayTimeout }
                    ? "upload_timeout"
                    : "client_network";
                _logger.LogWarning(ex, "Cloud ASR failed but user tier ({TierSource}) is not entitled to local fallback — persisting FailedUpload (code={Code})",
                    tierSource, errorCode);
                _eventAggregator?.Publish(new ModelErrorEvent(ModelErrorKind.Asr, _resolvedAsrDisplayName ?? _resolvedAsrBackend ?? "Speech model", _overrideAsrModelId.HasValue, _resolvedWorkspaceId));
                throw new FreeTierUploadFailedException(errorCode, ex.Message, ex);
            }

            _logger.LogWarning(ex, "Cloud ASR failed; falling back to local Whisper");
            _eventAggregator?.Publish(new ModelErrorEvent(ModelErrorKind.Asr, _resolvedAsrDisplayName ?? _resolvedAsrBackend ?? "Speech model", _overrideAsrModelId.HasValue, _resolvedWorkspaceId));

            // Local fallback is tried once with the same audio and options. If it also fails, both
            // exceptions are wrapped in one AggregateException.
            try
            {
                var localService = await _asrServiceFactory.GetLocalFallbackServiceAsync();
                return await localService.TranscribeAsync(audioMemory, prompt, language, keywords, languages, cancellationToken);
            }
            catch (Exception localEx)
            {
                _logger.LogError(localEx, "Local ASR fallback also failed");
                _eventAggregator?.Publish(new ModelErrorEvent(ModelErrorKind.Asr, _resolvedAsrDisplayName ?? _resolvedAsrBackend ?? "Speech model", _overrideAsrModelId.HasValue, _resolvedWorkspaceId));
                throw new AggregateException("Both cloud and local ASR failed", ex, localEx);
            }
        }
    }

    /// <summary>
    /// Retries the call at most once for a 404 by moving to another enabled provider, and at most
    /// once for a 410 by moving to the replacement model. Both retries apply only to cloud ASR with
    /// a provider service. After a switch, the cloud service is invalidated and resolved again, and
    /// the transaction tag is set on the new instance.
    /// </summary>
    private async Task<TranscriptionResult> TranscribeCloudWithModelSwitchAsync(
        IAsrService asrService,
        ReadOnlyMemory<byte> audioMemory,
        string? prompt,
        string? language,
        IReadOnlyList<string>? keywords,
        IReadOnlyList<string>? languages,
        int chunkIndex,
        int totalChunks,
        CancellationToken cancellationToken)
    {
        bool modelNotFoundRetried = false;
        bool modelRetiredRetried = false;

        while (true)
        {
            ModelNotFoundException? modelNotFoundEx = null;
            ModelRetiredException? modelRetiredEx = null;
            try
            {
                return await asrService.TranscribeAsync(audioMemory, prompt, language, keywords, languages, cancellationToken);
            }
            catch (ModelNotFoundException ex) when (!modelNotFoundRetried && asrService is CloudAsrService && _aiProviderService != null)
            {
                modelNotFoundEx = ex;
            }
            catch (ModelRetiredException ex) when (!modelRetiredRetried && asrService is CloudAsrService && _aiProviderService != null)
            {
                modelRetiredEx = ex;
            }

            if (modelNotFoundEx != null)
            {
                // With no other enabled provider, the 404 is rethrown, and
                // TranscribeWithFallbackAsync then handles the fallback.
                string? newProvider = await _aiProviderService!.FindEnabledProviderForModelAsync(modelNotFoundEx.ModelId, cancellationToken);
                if (newProvider == null)
                {
                    _logger.LogWarning("Cloud ASR 404 for model '{ModelId}': no alternative enabled provider found; will fall through to local fallback",
                        modelNotFoundEx.ModelId);
                    throw modelNotFoundEx;
                }

                // The active model is updated only when the catalog has the model. The provider
                // switch and the retry happen even without it.
                var model = await _aiProviderService.FindModelByPublicIdAsync(modelNotFoundEx.ModelId, cancellationToken);
                if (model != null)
                {
                    string oldProvider = modelNotFoundEx.RequestedProvider ?? _resolvedAsrBackend ?? "unknown";
                    await _aiProviderService.UpdateActiveAsrModelAsync(model.Id, newProvider, cancellationToken);
                    _logger.LogInformation("Auto-switched provider {OldProvider} → {NewProvider} for model '{ModelId}' after 404",
                        oldProvider, newProvider, modelNotFoundEx.ModelId);
                    // From and to carry the same model id, because only the provider changed.
                    ModelAutoSwitched?.Invoke(this, new ModelAutoSwitchEvent(modelNotFoundEx.ModelId, modelNotFoundEx.ModelId, null, AutoSwitchReason.ModelNotFound));
                }
                else
                {
                    _logger.LogWarning("Cloud ASR 404: could not find local AiModel row for '{ModelId}'; skipping UpdateActiveAsrModelAsync",
                        modelNotFoundEx.ModelId);
                }

                _asrServiceFactory.InvalidateCloudService();
                asrService = await _asrServiceFactory.GetServiceAsync(_overrideAsrModelId);
                _resolvedAsrBackend = _asrServiceFactory.LastResolvedBackend;
                _resolvedAsrDisplayName = _asrServiceFactory.LastResolvedDisplayName;
                if (asrService is CloudAsrService switchedCloudAsr)
                {
                    switchedCloudAsr.TransactionId = totalChunks > 1 ? $"{_currentTransactionId}:{chunkIndex}" : _currentTransactionId.ToString();
                }
                modelNotFoundRetried = true;
            }
            else
            {
                if (modelRetiredEx == null)
                {
                    break;
                }

                _logger.LogInformation("Cloud ASR returned 410 for model '{Model}'; replacement='{Replacement}'",
                    modelRetiredEx.RetiredModelId, modelRetiredEx.ReplacementModelId ?? "<none>");

                // A 410 without a replacement id, with a replacement missing from the catalog, or
                // with a replacement that no enabled provider hosts is rethrown unchanged.
                if (string.IsNullOrWhiteSpace(modelRetiredEx.ReplacementModelId))
                {
                    throw modelRetiredEx;
                }

                string? replacementProvider = await _aiProviderService!.FindEnabledProviderForModelAsync(modelRetiredEx.ReplacementModelId, cancellationToken);
                var replacementModel = await _aiProviderService.FindModelByPublicIdAsync(modelRetiredEx.ReplacementModelId, cancellationToken);
                if (replacementModel == null)
                {
                    _logger.LogWarning("Replacement model '{Replacement}' not found in local catalog; cannot auto-switch", modelRetiredEx.ReplacementModelId);
                    throw modelRetiredEx;
                }
                if (replacementProvider == null)
                {
                    _logger.LogWarning("No enabled provider hosts replacement model '{Replacement}'; surfacing error", modelRetiredEx.ReplacementModelId);
                    throw modelRetiredEx;
                }

                // The active ASR model is updated before the retry, so later sessions also use the
                // replacement.
                await _aiProviderService.UpdateActiveAsrModelAsync(replacementModel.Id, replacementProvider, cancellationToken);
                _logger.LogInformation("Auto-switched model '{From}' → '{To}' (retired)", modelRetiredEx.RetiredModelId, modelRetiredEx.ReplacementModelId);
                ModelAutoSwitched?.Invoke(this, new ModelAutoSwitchEvent(modelRetiredEx.RetiredModelId, modelRetiredEx.ReplacementModelId, modelRetiredEx.ReplacementDisplayName, AutoSwitchReason.ModelRetired));

                _asrServiceFactory.InvalidateCloudService();
                asrService = await _asrServiceFactory.GetServiceAsync(_overrideAsrModelId);
                _resolvedAsrBackend = _asrServiceFactory.LastResolvedBackend;
                _resolvedAsrDisplayName = _asrServiceFactory.LastResolvedDisplayName;
                if (asrService is CloudAsrService replacementCloudAsr)
                {
                    replacementCloudAsr.TransactionId = totalChunks > 1 ? $"{_currentTransactionId}:{chunkIndex}" : _currentTransactionId.ToString();
                }
                modelRetiredRetried = true;
            }
        }

        throw new InvalidOperationException("Unreachable");
    }

    /// <summary>
    /// Checks the workspace override first and falls back to the active speech-recognition model. A
    /// missing provider service, a model that cannot be resolved, or any error gives false.
    /// </summary>
    private async Task<bool> ResolvedAsrSupportsAudioRefineAsync(Guid? overrideModelId)
    {
        if (_aiProviderService == null)
        {
            return false;
        }

        try
        {
            ResolvedModelConfig? resolved = null;
            if (overrideModelId is Guid modelId)
            {
                resolved = await _aiProviderService.ResolveModelAsync(modelId);
            }
            if (resolved == null)
            {
                resolved = await _aiProviderService.ResolveActiveModelAsync(ModelCapability.SpeechRecognition);
            }
            return resolved != null && resolved.Capabilities.HasFlag(ModelCapability.AudioRefine);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not resolve ASR model capability; omitting audio-refine context");
            return false;
        }
    }

    private static int GetAppendedContextLength(string? vocabularyPrompt, string? promptWithContext)
    {
        if (string.Equals(vocabularyPrompt, promptWithContext, StringComparison.Ordinal) || string.IsNullOrEmpty(promptWithContext))
        {
            return 0;
        }
        // Subtracts one character between the vocabulary prompt and the added context when a
        // vocabulary prompt exists. For example, 40 and 141 characters give 100. Identical or
        // empty prompts give 0.
        return promptWithContext.Length - (vocabularyPrompt?.Length ?? 0) - (vocabularyPrompt != null ? 1 : 0);
    }

    /// <summary>
    /// Priority order: an active pinned workspace gives "pinned", an active overlay selection gives
    /// "manual", a smart match on window, app or process gives "auto", and the default active
    /// workspace gives "default". Inactive or missing choices fall through to the next option, and
    /// any error returns (null, null).
    /// </summary>
    private async Task<(Abstractions.Workspaces.Workspace? Workspace, string? Source)> ResolveActiveWorkspaceAsync(AppContext? appContext, AppSettings settings)
    {
        if (_workspaceService == null)
        {
            _logger.LogWarning("Workspace resolution skipped: IWorkspaceService not available");
            return (null, null);
        }

        try
        {
            _logger.LogInformation("Workspace resolution started — window='{Window}', pinned={PinnedId}, overlay={OverrideId}, smartEnabled={Smart}",
                appContext?.WindowTitle, settings.Workspaces.PinnedWorkspaceId, _overlayService.SelectedWorkspaceIdOverride, settings.Workspaces.SmartInjectionEnabled);

            if (settings.Workspaces.PinnedWorkspaceId is Guid pinnedId)
            {
                var pinned = await _workspaceService.GetWorkspaceAsync(pinnedId);
                if (pinned != null && pinned.Status == WorkspaceStatus.Active)
                {
                    _logger.LogInformation("Workspace resolved via PINNED: '{Name}' (id: {Id})", pinned.Name, pinned.Id);
                    return (pinned, "pinned");
                }
                _logger.LogWarning("Pinned workspace {Id} not found or inactive — falling through to next priority", pinnedId);
            }

            if (_overlayService.SelectedWorkspaceIdOverride is Guid overrideId)
            {
                var overridden = await _workspaceService.GetWorkspaceAsync(overrideId);
                if (overridden != null && overridden.Status == WorkspaceStatus.Active)
                {
                    _logger.LogInformation("Workspace resolved via OVERLAY_OVERRIDE: '{Name}' (id: {Id})", overridden.Name, overridden.Id);
                    return (overridden, "manual");
                }
                _logger.LogWarning("Overlay-selected workspace {Id} not found or inactive — falling through", overrideId);
            }

            if (settings.Workspaces.SmartInjectionEnabled)
            {
                var matched = await _workspaceService.FindMatchingWorkspaceAsync(appContext?.WindowTitle, appContext?.ActiveAppName, appContext?.BundleIdOrProcessName);
                if (matched != null)
                {
                    _logger.LogInformation("Workspace resolved via SMART_MATCH: '{Name}' (id: {Id}) matched window '{Window}'",
                        matched.Name, matched.Id, appContext?.WindowTitle);
                    return (matched, "auto");
                }
                _logger.LogInformation("No workspace matched window '{Window}' — check that Workspace tags contain a substring of this window title",
                    appContext?.WindowTitle);
            }

            var activeWorkspaces = await _workspaceService.GetActiveWorkspacesAsync();
            var defaultWorkspace = activeWorkspaces?.FirstOrDefault(w => w.IsDefault);
            if (defaultWorkspace != null)
            {
                _logger.LogInformation("Workspace resolved via DEFAULT: '{Name}' (id: {Id})", defaultWorkspace.Name, defaultWorkspace.Id);
                return (defaultWorkspace, "default");
            }

            _logger.LogInformation("No workspace resolved: no pinned/overlay/smart match and no default workspace set");
            return (null, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Workspace resolution failed; proceeding without workspace data");
            return (null, null);
        }
    }

    /// <summary>
    /// Order matters. The watchdog is restarted before the cue-suppression drop, so suppressed
    /// frames still count as live audio. Then come dead-air and cadence tracking, VAD, fallback
    /// calibration, speech state, gain, a one-time retroactive correction, accumulation, and a
    /// throttled overlay duration update.
    /// </summary>
    private void OnAudioDataAvailable(object? sender, AudioDataEventArgs e)
    {
        if (!_diagFirstFrameMarked && (_diag?.IsArmed ?? false))
        {
            _diagFirstFrameMarked = true;
            _diag!.Mark("first_audio_frame");
        }

        // During ring replay, the suppression window does not apply.
        bool cueSuppressed = !_drainingSharedRing && IsWithinCueSuppressionWindow();

        // The wake-word service receives every frame while it has no pipeline subscription, in any
        // pipeline state.
        if (_wakeWordService?.HasActivePipelineSubscription != true)
        {
            _wakeWordService?.FeedAudio(e.PcmData);
        }

        // Outside Listening, frames are not accumulated and the watchdog is not touched.
        if (_currentState != PipelineState.Listening)
        {
            return;
        }

        _audioWatchdogTimer?.Stop();
        _audioWatchdogTimer?.Start();

        if (cueSuppressed)
        {
            return;
        }

        _deadAir.Add(e.PcmData.Span);
        _cadence.Add(e.PcmData.Length);

        // The float buffer is shared by VAD, calibration and gain, and ApplyUniformGain overwrites
        // it in place.
        float[] floatSamples = ConvertPcm16ToFloat(e.PcmData.Span, out int sampleCount);
        _vadService?.ProcessAudioFrame(new ReadOnlySpan<float>(floatSamples, 0, sampleCount));

        // Fallback calibration runs only while VAD is uncalibrated, either until the fallback is
        // calibrated or during its post-adaptation phase.
        if ((!_fallbackCalibrated || _fallbackNeedsPostAdaptation) && !(_vadService?.IsCalibrated ?? false))
        {
            RunFallbackCalibration(floatSamples, sampleCount);
        }

        // Until VAD finishes calibrating, every frame counts as speech, so early words are
        // buffered.
        if (_vadService is { IsCalibrated: false })
        {
            _isSpeechActive = true;
        }

        _accumulator.SetSpeechState(_isSpeechActive);

        var gainedPcm = ApplyUniformGain(floatSamples, e.PcmData);

        // Runs once, on the first frame after either calibration completes, and only if a
        // pre-calibration gain was recorded. For example, 3x before and 6x after gives a ratio of
        // 2, which rescales the buffered audio. A ratio at or below 1.01 leaves it unchanged.
        if (!_retroactiveGainApplied && _preCalibrationGainUsed > 0f
            && ((_vadService?.IsCalibrated ?? false) || _fallbackCalibrated))
        {
            _retroactiveGainApplied = true;
            float calibratedGain = ComputeCurrentGain();
            float ratio = calibratedGain / _preCalibrationGainUsed;
            if (ratio > 1.01f)
            {
                _accumulator.RetroactivelyApplyGain(ratio, SoftLimit);
                _logger.LogInformation("Retroactive gain correction: {Ratio:F2}x applied to buffered audio (pre-cal={Pre:F1}x → calibrated={Cal:F1}x)",
                    ratio, _preCalibrationGainUsed, calibratedGain);
            }

            // The preview energy gate is set to the calibrated noise RMS times the gain in effect.
            if (_streamingCoordinator != null && _vadService is { IsCalibrated: true } && _vadService.CalibratedNoiseRms > 0f)
            {
                float gatedNoiseRms = _vadService.CalibratedNoiseRms * calibratedGain;
                _streamingCoordinator.SetPreviewEnergyGate(gatedNoiseRms);
            }
        }

        _accumulator.AddBuffer(gainedPcm);
        // Receives the length of the unprocessed input, not of the gained PCM.
        _accumulator.TrackRawInput(e.PcmData.Length);

        // Uses wall-clock DateTime ticks, separate from _timeProvider.
        long nowTicks = DateTime.UtcNow.Ticks;
        if (nowTicks - Interlocked.Read(ref _lastOverlayUpdateTicks) >= OverlayUpdateIntervalTicks)
        {
            Interlocked.Exchange(ref _lastOverlayUpdateTicks, nowTicks);
            _overlayService.UpdateDurationAsync(_durationTimer.Elapsed);
        }
    }

    /// <summary>
    /// Order of precedence: calibrated VAD gain, then fallback gain, then 3x with DeepFilter, then
    /// 1x. The whisper multiplier is applied next, and the result is capped at MaxAsrGain. For
    /// example, a 4x fallback with whisper mode gives 12x.
    /// </summary>
    private float ComputeCurrentGain()
    {
        float gain;
        if (_vadService is { IsCalibrated: true })
        {
            gain = _vadService.CalibratedGain;
        }
        else if (_fallbackCalibrated)
        {
            gain = _fallbackGain;
        }
        else if (_deepFilterActive)
        {
            gain = 3f;
        }
        else
        {
            gain = 1f;
        }

        gain *= _whisperModeGain;
        return Math.Min(gain, MaxAsrGain);
    }

    private ReadOnlyMemory<byte> ApplyUniformGain(float[] floatSamples, ReadOnlyMemory<byte> originalPcm)
    {
        float gain = ComputeCurrentGain();

        // While neither calibration has finished, every frame records the gain it received, so the
        // last pre-calibration value is the one the retroactive ratio uses.
        if (!_retroactiveGainApplied && !(_vadService?.IsCalibrated ?? false) && !_fallbackCalibrated)
        {
            _preCalibrationGainUsed = gain;
        }

        // A gain within 0.01 of 1 returns the original frame untouched, which skips conversion.
        if (Math.Abs(gain - 1f) < 0.01f)
        {
            return originalPcm;
        }

        int sampleCount = originalPcm.Length / 2;
        for (int i = 0; i < sampleCount; i++)
        {
            floatSamples[i] = SoftLimit(floatSamples[i] * gain);
        }

        return ConvertFloatToPcm16(floatSamples, sampleCount);
    }

    /// <summary>
    /// Samples strictly between -0.5 and 0.5 pass through unchanged. Above that, the excess is
    /// compressed with tanh toward ±1: 0.75 becomes about 0.731 and 1.5 about 0.982.
    /// </summary>
    internal static float SoftLimit(float sample)
    {
        if (sample > -0.5f && sample < 0.5f)
        {
            return sample;
        }

        int sign = MathF.Sign(sample);
        float magnitude = MathF.Abs(sample);
        return sign * (0.5f + 0.5f * MathF.Tanh((magnitude - 0.5f) / 0.5f));
    }

    /// <summary>
    /// For the first 30 frames it collects RMS values and the highest peak, then sets the gain
    /// once. If every peak stayed at or below FallbackMinPeak, later frames louder than that can
    /// only lower the gain toward FallbackTargetPeak, never below 1x, and this ends after 30 such
    /// frames.
    /// </summary>
    private void RunFallbackCalibration(float[] samples, int sampleCount)
    {
        double sumSquares = 0;
        for (int i = 0; i < sampleCount; i++)
        {
            sumSquares += samples[i] * samples[i];
            float abs = MathF.Abs(samples[i]);
            if (abs > _fallbackCalibrationMaxPeak)
            {
                _fallbackCalibrationMaxPeak = abs;
            }
        }

        float frameRms = (float)Math.Sqrt(sumSquares / sampleCount);
        if (!_fallbackCalibrated)
        {
            _fallbackCalibrationRmsValues.Add(frameRms);
        }

        // Example: the quietest 15 of 30 frames average an RMS of 0.005, giving rmsGain = 4. A max
        // peak of 0.35 gives peakSafe = 2, so the gain is 2 after clamping to the 1–12 range.
        if (!_fallbackCalibrated && _fallbackCalibrationRmsValues.Count >= FallbackCalibrationFrames)
        {
            _fallbackCalibrationRmsValues.Sort();
            int usedFrames = FallbackCalibrationFrames / 2;
            double trimmedNoiseRms = 0;
            for (int i = 0; i < usedFrames; i++)
            {
                trimmedNoiseRms += _fallbackCalibrationRmsValues[i];
            }
            trimmedNoiseRms /= usedFrames;

            float peakSafeGain = _fallbackCalibrationMaxPeak > FallbackMinPeak
                ? FallbackTargetPeak / _fallbackCalibrationMaxPeak
                : FallbackMaxGain;

            // Near-silent input gets 1x, or with DeepFilter the peak-safe gain clamped to the 1–12
            // range.
            if (trimmedNoiseRms > 1e-06)
            {
                float rmsGain = FallbackTargetRms / (float)trimmedNoiseRms;
                _fallbackGain = Math.Clamp(Math.Min(rmsGain, peakSafeGain), 1f, FallbackMaxGain);
            }
            else
            {
                _fallbackGain = _deepFilterActive ? Math.Clamp(peakSafeGain, 1f, FallbackMaxGain) : 1f;
            }

            _fallbackCalibrated = true;
            _fallbackNeedsPostAdaptation = _fallbackCalibrationMaxPeak <= FallbackMinPeak;
            _logger.LogInformation("Fallback gain calibrated: trimmedNoiseRms={Rms:F5}, gain={Gain:F1}x, peakSafe={PeakSafe:F1}x, maxPeak={MaxPeak:F4} (used lower {Used} of {Total} frames, postAdapt={PostAdapt})",
                trimmedNoiseRms, _fallbackGain, peakSafeGain, _fallbackCalibrationMaxPeak, usedFrames, FallbackCalibrationFrames, _fallbackNeedsPostAdaptation);
            return;
        }

        if (_fallbackCalibrated && _fallbackNeedsPostAdaptation)
        {
            float framePeak = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                float abs = MathF.Abs(samples[i]);
                if (abs > framePeak)
                {
                    framePeak = abs;
                }
            }

            if (framePeak > FallbackMinPeak)
            {
                if (framePeak > _fallbackPostAdaptMaxPeak)
                {
                    _fallbackPostAdaptMaxPeak = framePeak;
                }
                _fallbackPostAdaptFrameCount++;

                // Example: a post-adapt peak of 0.35 gives 2x, which replaces a larger gain but is
                // never set below 1x.
                float peakGain = FallbackTargetPeak / _fallbackPostAdaptMaxPeak;
                if (peakGain < _fallbackGain)
                {
                    _fallbackGain = Math.Max(peakGain, 1f);
                }

                if (_fallbackPostAdaptFrameCount >= FallbackPostAdaptFrames)
                {
                    _logger.LogInformation("Fallback post-adapt complete: gain={Gain:F1}x (maxPeak={Peak:F4}, frames={Frames})",
                        _fallbackGain, _fallbackPostAdaptMaxPeak, _fallbackPostAdaptFrameCount);
                    _fallbackNeedsPostAdaptation = false;
                }
            }
        }
    }

    /// <summary>
    /// Records the onset time only for the first run of the session. When a run ends, it marks the
    /// session as having speech if the run lasted at least MinSpeechDurationMs, and it restarts the
    /// silence timer at every speech end.
    /// </summary>
    private void OnVadStateChanged(object? sender, VadStateChangedEventArgs e)
    {
        _isSpeechActive = e.IsSpeechDetected;

        if (e.IsSpeechDetected)
        {
            if (!_speechDetectedDuringSession)
            {
                // CompareExchange keeps the earliest onset if start events repeat without a stop.
                Interlocked.CompareExchange(ref _speechOnsetTicks, DateTime.UtcNow.Ticks, 0L);
            }
        }
        else
        {
            if (!_speechDetectedDuringSession)
            {
                // Taking the onset out of the field means each run is measured only once.
                long onsetTicks = Interlocked.Exchange(ref _speechOnsetTicks, 0L);
                if (onsetTicks > 0 && TimeSpan.FromTicks(DateTime.UtcNow.Ticks - onsetTicks).TotalMilliseconds >= MinSpeechDurationMs)
                {
                    _speechDetectedDuringSession = true;
                }
            }
            ResetSilenceTimer();
        }

        _logger.LogTrace("VAD: speech {State} (probability: {Prob:F2})", e.IsSpeechDetected ? "started" : "stopped", e.Probability);
    }

    /// <summary>
    /// Unsubscribes, drops the session audio, then disposes the coordinator. After this, no segment
    /// can reach a disposed coordinator through the accumulator.
    /// </summary>
    private async Task CleanupStreamingCoordinatorAsync()
    {
        if (_segmentReadyHandler != null)
        {
            _accumulator.SegmentReady -= _segmentReadyHandler;
        }
        _segmentReadyHandler = null;
        _streamingSessionAudio = null;
        if (_streamingCoordinator != null)
        {
            await _streamingCoordinator.DisposeAsync();
            _streamingCoordinator = null;
        }
    }

    private void OnStreamingSegmentReady(byte[] segment)
    {
        lock (_sessionAudioLock)
        {
            _streamingSessionAudio?.Add(segment);
        }
        // The handler is unsubscribed before the coordinator field is cleared on the teardown
        // paths.
        _streamingCoordinator!.EnqueueSegment(segment);
    }

    /// <summary>
    /// Combines the process name with the part of the window title after the last em or en dash
    /// separator. For example, process "editor" with title "notes.txt — Editor" gives
    /// "editor|Editor". An empty title gives the process name alone.
    /// </summary>
    private static string GetMemoryKey(AppContext? ctx)
    {
        string processKey = ctx?.BundleIdOrProcessName ?? "";
        string? windowTitle = ctx?.WindowTitle;
        if (string.IsNullOrEmpty(windowTitle))
        {
            return processKey;
        }

        int separatorIndex = windowTitle.LastIndexOf(" — ", StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            separatorIndex = windowTitle.LastIndexOf(" – ", StringComparison.Ordinal);
        }
        string titleKey = separatorIndex >= 0 ? windowTitle.Substring(separatorIndex + 3) : windowTitle;
        return processKey + "|" + titleKey;
    }

    /// <summary>
    /// Returns the text unchanged when there is no previous character or it is whitespace or an
    /// opening quote or bracket. Otherwise it adds a space: after 'd', "hi" becomes " hi", while
    /// after '(' it stays "hi".
    /// </summary>
    internal static string PrependSpaceIfNeeded(string text, char? charBefore)
    {
        if (string.IsNullOrEmpty(text) || !charBefore.HasValue)
        {
            return text;
        }

        char before = charBefore.Value;
        if (char.IsWhiteSpace(before))
        {
            return text;
        }

        if (before is '"' or '\'' or '(' or '<' or '[' or '`' or '{')
        {
            return text;
        }

        return " " + text;
    }

    /// <summary>
    /// Recognizes a restricted grammar in the last 256000 bytes, which is 8 s at the 32000 bytes
    /// per second used below. It returns how many milliseconds to cut from the end: 0 when no stop
    /// or finish phrase is found, when no grammar recognizer exists, or on any error.
    /// </summary>
    private int ScanAudioTailForFinishPhrase(byte[] pcmAudio, WakeWordSettings wakeWord)
    {
        if (pcmAudio.Length == 0)
        {
            return 0;
        }

        int scanLength = Math.Min(pcmAudio.Length, 256000);
        int scanStart = pcmAudio.Length - scanLength;

        if (_wakeWordService is not IWakeWordGrammarRecognizer voskService)
        {
            return 0;
        }

        try
        {
            string finishKeyword = wakeWord.FinishKeyword.ToLowerInvariant();
            string cancelKeyword = wakeWord.CancelKeyword.ToLowerInvariant();
            string stopKeyword = wakeWord.GetEffectiveStopKeyword().ToLowerInvariant();
            // The grammar limits recognition to the three keywords plus [unk], so other speech
            // maps to the unknown token.
            string grammar = $"[\"{finishKeyword}\", \"{cancelKeyword}\", \"{stopKeyword}\", \"[unk]\"]";

            string? resultJson = voskService.RecognizeWithGrammar(pcmAudio, scanStart, scanLength, grammar);
            // When the service returns no result, a new Vosk model and recognizer are built from
            // the downloaded model and fed the tail in 4096-byte chunks at 16000 Hz.
            if (resultJson == null)
            {
                var modelManager = voskService.GetModelManager();
                if (modelManager == null || !modelManager.IsModelDownloaded())
                {
                    return 0;
                }

                Vosk.Vosk.SetLogLevel(-1);
                using var model = new Vosk.Model(modelManager.ModelPath);
                using var recognizer = new Vosk.VoskRecognizer(model, 16000f, grammar);
                recognizer.SetWords(true);
                for (int offset = scanStart; offset < pcmAudio.Length; offset += 4096)
                {
                    int count = Math.Min(4096, pcmAudio.Length - offset);
                    var chunk = new byte[count];
                    Buffer.BlockCopy(pcmAudio, offset, chunk, 0, count);
                    recognizer.AcceptWaveform(chunk, count);
                }
                resultJson = recognizer.FinalResult();
            }

            using var document = JsonDocument.Parse(resultJson);
            if (!document.RootElement.TryGetProperty("text", out var textElement))
            {
                return 0;
            }

            string recognizedText = textElement.GetString()?.Trim().ToLowerInvariant() ?? "";
            // When both phrases appear, the stop keyword wins. The cancel keyword is in the
            // grammar but never produces a truncation here.
            string? phrase = recognizedText.Contains(stopKeyword, StringComparison.Ordinal)
                ? stopKeyword
                : recognizedText.Contains(finishKeyword, StringComparison.Ordinal) ? finishKeyword : null;
            if (string.IsNullOrEmpty(phrase))
            {
                return 0;
            }

            if (document.RootElement.TryGetProperty("result", out var words))
            {
                string[] phraseWords = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                double scanDurationSeconds = scanLength / 32000d;
                double phraseStartSeconds = -1;
                // Keeps the start time of the last word matching the phrase's first word, so a
                // repeated word uses its final occurrence.
                foreach (var word in words.EnumerateArray())
                {
                    string wordText = word.GetProperty("word").GetString()?.ToLowerInvariant() ?? "";
                    if (phraseWords.Length != 0 && wordText == phraseWords[0] && word.TryGetProperty("start", out var startElement))
                    {
                        phraseStartSeconds = startElement.GetDouble();
                    }
                }

                if (phraseStartSeconds >= 0)
                {
                    // Example: an 8 s tail with the phrase starting at 6.5 s cuts (8 − 6.5 + 0.2)
                    // × 1000 = 1700 ms. The cut is at least 500 ms.
                    int truncateMs = (int)((scanDurationSeconds - phraseStartSeconds + 0.2) * 1000);
                    _logger.LogInformation("Post-scan found phrase \"{Phrase}\" at {Start:F2}s in {ScanDur:F1}s tail → truncate {Ms}ms",
                        phrase, phraseStartSeconds, scanDurationSeconds, truncateMs);
                    return Math.Max(truncateMs, 500);
                }
            }

            // Without word timings, the cut is estimated at 500 ms per phrase word plus 1000 ms;
            // two words give 2000 ms.
            return phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length * 500 + 1000;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Post-scan for finish phrase failed");
            return 0;
        }
    }

    /// <summary>
    /// Null reads "(none)". Longer strings keep their first max characters followed by "...".
    /// </summary>
    private static string Truncate(string? s, int max)
    {
        if (s == null)
        {
            return "(none)";
        }
        return s.Length > max ? s.Substring(0, max) + "..." : s;
    }

    /// <summary>
    /// Tries the one-off finish phrase first, then the stop, finish, cancel and wake keywords.
    /// Matching uses normalized text near the end, and the original text is cut at the first match.
    /// For example, "Send the report. Finish dictation." with a finish keyword of "finish
    /// dictation" becomes "Send the report".
    /// </summary>
    private string StripWakeWordPhrases(string text, WakeWordSettings wakeWord)
    {
        string? finishPhraseText = FinishPhraseTextToStrip;
        FinishPhraseTextToStrip = null;
        string stopKeyword = wakeWord.GetEffectiveStopKeyword();
        string?[] phrases = { finishPhraseText, stopKeyword, wakeWord.FinishKeyword, wakeWord.CancelKeyword, wakeWord.WakeKeyword };

        string normalizedText = NormalizeForPhraseMatch(text);
        foreach (var phrase in phrases)
        {
            if (string.IsNullOrEmpty(phrase))
            {
                continue;
            }

            string normalizedPhrase = NormalizeForPhraseMatch(phrase);
            // The search is limited to the last phrase length plus 30 normalized characters, so a
            // keyword spoken earlier in the dictation is not stripped.
            int searchStart = Math.Max(0, normalizedText.Length - normalizedPhrase.Length - 30);
            int index = normalizedText.IndexOf(normalizedPhrase, searchStart, StringComparison.Ordinal);
            // A match counts only when at most three normalized characters follow it.
            if (index >= 0 && normalizedText.Substring(index + normalizedPhrase.Length).Trim().Length <= 3)
            {
                int originalIndex = MapNormalizedIndexToOriginal(text, index);
                if (originalIndex >= 0)
                {
                    // Trailing spaces and punctuation left before the phrase are removed.
                    string stripped = text.Substring(0, originalIndex).TrimEnd(' ', ',', '.', '!', '?', ';', ':');
                    _logger.LogInformation("Stripped phrase \"{Phrase}\" from transcription: \"{Before}\" (was: \"{Full}\")", phrase, stripped, text);
                    return stripped;
                }
            }
        }

        return text;
    }

    /// <summary>
    /// Counts the characters that NormalizeForPhraseMatch keeps: letters and digits, plus one space
    /// after a kept character in place of each run of spaces. In "Send the report. Finish",
    /// normalized index 16 maps to 17, the 'F'. An index equal to the total count maps to the
    /// string length, and anything beyond gives -1.
    /// </summary>
    private static int MapNormalizedIndexToOriginal(string original, int normalizedIndex)
    {
        int normalizedPos = 0;
        bool lastWasSpace = false;
        for (int i = 0; i < original.Length; i++)
        {
            char ch = original[i];
            if (char.IsLetterOrDigit(ch))
            {
                lastWasSpace = false;
                if (normalizedPos == normalizedIndex)
                {
                    return i;
                }
                normalizedPos++;
            }
            else if (ch == ' ' && !lastWasSpace && normalizedPos > 0)
            {
                if (normalizedPos == normalizedIndex)
                {
                    return i;
                }
                normalizedPos++;
                lastWasSpace = true;
            }
        }

        return normalizedPos == normalizedIndex ? original.Length : -1;
    }

    /// <summary>
    /// Drops everything except letters, digits and spaces, lowercases, and collapses runs of
    /// spaces. For example, "Hello,  World!" becomes "hello world".
    /// </summary>
    internal static string NormalizeForPhraseMatch(string s)
    {
        var kept = s.Where(c => char.IsLetterOrDigit(c) || c == ' ').Select(char.ToLowerInvariant);
        return string.Join(' ', string.Concat(kept).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static float ComputeRmsEnergy(byte[] pcmBytes)
    {
        int sampleCount = pcmBytes.Length / 2;
        if (sampleCount == 0)
        {
            return 0f;
        }

        double sumSquares = 0;
        for (int i = 0; i < sampleCount; i++)
        {
            // Reads little-endian signed 16-bit samples scaled by 1/32768, so full scale gives an
            // RMS near 1. Empty input returns 0.
            double sample = (short)(pcmBytes[i * 2] | pcmBytes[i * 2 + 1] << 8) / 32768d;
            sumSquares += sample * sample;
        }
        return (float)Math.Sqrt(sumSquares / sampleCount);
    }

    /// <summary>
    /// Reads little-endian 16-bit samples and ignores an odd trailing byte. The shared buffer grows
    /// but never shrinks, so callers must use sampleCount rather than the array length.
    /// </summary>
    private float[] ConvertPcm16ToFloat(ReadOnlySpan<byte> pcmBytes, out int sampleCount)
    {
        sampleCount = pcmBytes.Length / 2;
        if (_floatConversionBuffer == null || _floatConversionBuffer.Length < sampleCount)
        {
            _floatConversionBuffer = new float[sampleCount];
        }

        for (int i = 0; i < sampleCount; i++)
        {
            short sample = (short)(pcmBytes[i * 2] | pcmBytes[i * 2 + 1] << 8);
            _floatConversionBuffer[i] = sample / 32768f;
        }
        return _floatConversionBuffer;
    }

    private ReadOnlyMemory<byte> ConvertFloatToPcm16(float[] samples, int sampleCount)
    {
        int byteCount = sampleCount * 2;
        if (_pcmConversionBuffer == null || _pcmConversionBuffer.Length < byteCount)
        {
            _pcmConversionBuffer = new byte[byteCount];
        }

        for (int i = 0; i < sampleCount; i++)
        {
            // Scales by 32767 and clamps, so 1.0 gives 32767 and -1.0 gives -32767. The low byte
            // is written first.
            short sample = (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f);
            _pcmConversionBuffer[i * 2] = (byte)(sample & 0xFF);
            _pcmConversionBuffer[i * 2 + 1] = (byte)(sample >> 8 & 0xFF);
        }
        return new ReadOnlyMemory<byte>(_pcmConversionBuffer, 0, byteCount);
    }

    /// <summary>
    /// Uses the same gain precedence as ComputeCurrentGain but without the MaxAsrGain cap. The
    /// result is clamped to 1, for example a level of 0.1 at 4x gives 0.4. The level is shown as
    /// zero while VAD is uncalibrated or not detecting speech.
    /// </summary>
    private void OnAudioLevelChanged(object? sender, AudioLevelEventArgs e)
    {
        if (_isWarmingUp)
        {
            return;
        }

        float gain = _vadService is { IsCalibrated: true }
            ? _vadService.CalibratedGain
            : _fallbackCalibrated ? _fallbackGain : _deepFilterActive ? 3f : 1f;
        gain *= _whisperModeGain;

        float level = Math.Clamp(e.Level * gain, 0f, 1f);
        if (_vadService != null && (!_vadService.IsCalibrated || !_isSpeechActive))
        {
            level = 0f;
        }

        AudioLevelChanged?.Invoke(this, level);
        _overlayService.UpdateAudioLevelAsync(level);
    }

    /// <summary>
    /// Returns a user-facing reason, or null to allow recording. No account, Pro entitlement or a
    /// failed model lookup all allow recording. Free-tier local ASR must use a free Whisper model.
    /// Non-trial users are checked for custom-provider and non-free cloud models.
    /// </summary>
    private async Task<string?> CheckModelTierGateAsync(AppSettings settings)
    {
        var account = settings.PlatformAccount;
        if (account == null)
        {
            return null;
        }

        string tierSource = account.TierSource ?? "free";
        if (TierEntitlements.IsProEntitled(account.Tier, account.TierSource))
        {
            return null;
        }

        if (tierSource == "free" && settings.AsrProvider.Mode == AsrProviderMode.Local && !WhisperModelManager.IsFreeTierModel(settings.WhisperModel))
        {
            return "On-device models require a Pro subscription or Perpetual license.";
        }

        if (_aiProviderService != null)
        {
            try
            {
                var builtInProvider = await _aiProviderService.GetBuiltInProviderAsync();
                Guid? builtInId = builtInProvider?.Id;
                // Only trial users may use non-free cloud models here.
                bool canUseProCloudModels = tierSource == "trial";
                // A free-tier account with any recorded trial audio gets the trial-ended wording.
                bool trialExhausted = tierSource == "free" && account.TrialAudioSecondsUsed > 0;

                if (settings.AsrProvider.Mode == AsrProviderMode.CloudApi && settings.ActiveSpeechRecognitionModelId is Guid asrModelId)
                {
                    var asrModel = await _aiProviderService.GetModelAsync(asrModelId);
                    if (asrModel != null)
                    {
                        if (tierSource == "free" && asrModel.ProviderId != builtInId)
                        {
                            return "Custom provider models require a Pro subscription or Perpetual license.";
                        }
                        if (!canUseProCloudModels && asrModel.Tier != null && asrModel.Tier != "free")
                        {
                            return trialExhausted
                                ? "Your Pro trial has ended. To keep using \"" + asrModel.DisplayName + "\", upgrade to Pro or switch to Small (244M)."
                                : "The \"" + asrModel.DisplayName + "\" model requires a Pro subscription or Perpetual license.";
                        }
                    }
                }

                // The built-in refinement model is exempt from the text-model checks.
                if (settings.AiRefinementEnabled && settings.ActiveTextProcessingModelId is Guid textModelId && textModelId != BuiltInRefinement.ModelId)
                {
                    var textModel = await _aiProviderService.GetModelAsync(textModelId);
                    if (textModel != null)
                    {
                        if (tierSource == "free" && textModel.ProviderId != builtInId)
                        {
                            return "Custom provider models require a Pro subscription or Perpetual license.";
                        }
                        if (!canUseProCloudModels && textModel.Tier != null && textModel.Tier != "free")
                        {
                            return trialExhausted
                                ? "Your Pro trial has ended. To keep using \"" + textModel.DisplayName + "\", upgrade to Pro, or turn off AI Refinement to use dictation only."
                                : "The \"" + textModel.DisplayName + "\" model requires a Pro subscription or Perpetual license.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Tier gate model check failed — allowing");
            }
        }

        return null;
    }

    /// <summary>
    /// Answers true when anything selected needs Pro: a non-free local Whisper model, or a cloud
    /// ASR or text model from a custom provider or with a non-free tier. A missing provider service
    /// or any error also gives true.
    /// </summary>
    private async Task<bool> IsUsingProTierModelsAsync(AppSettings settings)
    {
        if (_aiProviderService == null)
        {
            return true;
        }

        try
        {
            var builtInProvider = await _aiProviderService.GetBuiltInProviderAsync();
            Guid? builtInId = builtInProvider?.Id;

            if (settings.AsrProvider.Mode == AsrProviderMode.Local)
            {
                if (!WhisperModelManager.IsFreeTierModel(settings.WhisperModel))
                {
                    return true;
                }
            }
            else if (settings.ActiveSpeechRecognitionModelId is Guid asrModelId)
            {
                var asrModel = await _aiProviderService.GetModelAsync(asrModelId);
                if (asrModel != null)
                {
                    if (asrModel.ProviderId != builtInId)
                    {
                        return true;
                    }
                    if (asrModel.Tier != null && asrModel.Tier != "free")
                    {
                        return true;
                    }
                }
            }

            if (settings.AiRefinementEnabled && settings.ActiveTextProcessingModelId is Guid textModelId && textModelId != BuiltInRefinement.ModelId)
            {
                var textModel = await _aiProviderService.GetModelAsync(textModelId);
                if (textModel != null)
                {
                    if (textModel.ProviderId != builtInId)
                    {
                        return true;
                    }
                    if (textModel.Tier != null && textModel.Tier != "free")
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Pro-tier model check failed — assuming pro to be safe");
            return true;
        }
    }

    private void TransitionState(PipelineState newState, string? errorMessage = null)
    {
        var oldState = _currentState;
        _currentState = newState;

        // Idle and Error clear all shared-stream routing: passthrough, ring contents, cue window,
        // the hub subscription and the wake-word subscription.
        if (newState is PipelineState.Idle or PipelineState.Error)
        {
            _receiverPassthrough = false;
            _preListeningRing.Reset();
            Interlocked.Exchange(ref _cueSuppressDeadlineStamp, long.MinValue);
            EndHubSubscriptionIfStarted();
            _wakeWordService?.EndPipelineSubscription();
        }

        // The watchdog is told about the change before StateChanged is raised, and handlers run
        // synchronously on the thread that made the change.
        NotifyWatchdogTransition(oldState, newState);

        _logger.LogDebug("Pipeline state: {OldState} → {NewState}", oldState, newState);
        StateChanged?.Invoke(this, new PipelineStateChangedEventArgs
        {
            OldState = oldState,
            NewState = newState,
            ErrorMessage = errorMessage
        });
    }

    private void NotifyWatchdogTransition(PipelineState oldState, PipelineState newState)
    {
        if (_watchdog == null)
        {
            return;
        }

        switch (oldState)
        {
            case PipelineState.Processing:
                _watchdog.NotifyPhaseExited(WatchdogPhase.Processing);
                break;
            case PipelineState.Injecting:
                _watchdog.NotifyPhaseExited(WatchdogPhase.Injecting);
                break;
        }

        switch (newState)
        {
            case PipelineState.Processing:
                // The processing budget is the ASR and LLM timeouts plus 15 s, for example 30 + 30
                // + 15 = 75 s for cloud defaults.
                var processingBudget = TimeSpan.FromSeconds(_cachedAsrTimeoutSeconds + _cachedLlmTimeoutSeconds + 15);
                _watchdog.NotifyPhaseEntered(WatchdogPhase.Processing, processingBudget);
                break;
            case PipelineState.Injecting:
                _watchdog.NotifyPhaseEntered(WatchdogPhase.Injecting, null);
                break;
        }
    }

    /// <summary>
    /// Shared-stream sources call this to push audio captured before dictation started. Empty input
    /// is ignored.
    /// </summary>
    public void SeedAudio(ReadOnlySpan<byte> pcm)
    {
        if (pcm.IsEmpty)
        {
            return;
        }
        _preListeningRing.Write(pcm);
    }

    /// <summary>
    /// Order matters. Frames inside the cue window only update the level meter. In passthrough they
    /// go straight to the accumulator. Otherwise they are buffered, and a Sealed result means the
    /// ring was already drained, so the frame is routed directly.
    /// </summary>
    public void ReceiveAudio(ReadOnlySpan<byte> pcm)
    {
        if (pcm.IsEmpty)
        {
            return;
        }

        if (IsWithinCueSuppressionWindow())
        {
            OnAudioLevelChanged(this, new AudioLevelEventArgs { Level = ComputePeakLevelPcm16(pcm) });
            return;
        }

        if (_receiverPassthrough)
        {
            RouteDirectToAccumulator(pcm);
            return;
        }

        if (_preListeningRing.Write(pcm) == PreListeningRing.WriteResult.Sealed)
        {
            RouteDirectToAccumulator(pcm);
        }
    }

    private void RouteDirectToAccumulator(ReadOnlySpan<byte> pcm)
    {
        // Copied because the span is valid only for this call, while the event carries the PCM
        // data onward.
        byte[] copy = pcm.ToArray();
        OnAudioDataAvailable(this, new AudioDataEventArgs
        {
            PcmData = copy,
            Timestamp = _durationTimer.Elapsed
        });
        // The overlay level is computed from the raw frame peak, before any gain.
        float peakLevel = ComputePeakLevelPcm16(pcm);
        OnAudioLevelChanged(this, new AudioLevelEventArgs { Level = peakLevel });
    }

    private static float ComputePeakLevelPcm16(ReadOnlySpan<byte> pcmBytes)
    {
        float peak = 0f;
        // Reads little-endian 16-bit pairs and skips an odd trailing byte. The result is the
        // largest absolute sample divided by 32768.
        for (int i = 0; i + 1 < pcmBytes.Length; i += 2)
        {
            float abs = MathF.Abs((short)(pcmBytes[i] | pcmBytes[i + 1] << 8) / 32768f);
            if (abs > peak)
            {
                peak = abs;
            }
        }
        return peak;
    }

    /// <summary>
    /// Ends only passthrough. Later frames go to the ring again, and while the ring stays sealed
    /// they are still routed directly.
    /// </summary>
    public void EndSubscription()
    {
        _receiverPassthrough = false;
    }

    public void Dispose()
    {
        // Detaches the audio sources and timers first, so no frames or timer callbacks reach state
        // that is being torn down.
        EndHubSubscriptionIfStarted();
        _audioCaptureService.AudioDataAvailable -= OnAudioDataAvailable;
        _audioCaptureService.AudioLevelChanged -= OnAudioLevelChanged;
        if (_vadService != null)
        {
            _vadService.StateChanged -= OnVadStateChanged;
        }
        StopTimeoutTimers();

        var cancelCleanupTask = _cancelCleanupTask;
        var startupRecoveryTask = _startupRecoveryTask;

        // Each background teardown task gets up to five seconds. Failures and timeouts are logged,
        // and disposal continues.
        if (cancelCleanupTask != null)
        {
            try
            {
                cancelCleanupTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex)
            {
                _logger.LogWarning(ex.Flatten(), "Cancel cleanup failed during orchestrator disposal");
            }
            if (!cancelCleanupTask.IsCompleted)
            {
                _logger.LogWarning("Cancel cleanup did not finish within 5s during orchestrator disposal");
            }
        }

        if (startupRecoveryTask != null)
        {
            try
            {
                startupRecoveryTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex)
            {
                _logger.LogWarning(ex.Flatten(), "Startup recovery failed during orchestrator disposal");
            }
            if (!startupRecoveryTask.IsCompleted)
            {
                _logger.LogWarning("Startup recovery did not finish within 5s during orchestrator disposal");
            }
        }

        // The coordinator is disposed by blocking on its async disposal.
        _streamingSessionAudio = null;
        var streamingCoordinator = _streamingCoordinator;
        if (streamingCoordinator != null)
        {
            streamingCoordinator.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        _streamingCoordinator = null;

        // Outstanding processing and startup work is cancelled and its sources disposed before the
        // accumulator is cleared.
        _processingCts?.Cancel();
        _processingCts?.Dispose();
        _processingCts = null;

        _startupCts?.Cancel();
        _startupCts?.Dispose();
        _startupCts = null;

        _accumulator.Clear();
        _stopProcessLock.Dispose();
        _logger.LogInformation("PipelineOrchestrator disposed");
    }

    /// <summary>
    /// Null or empty names return false. Otherwise the name must exactly match an entry in
    /// RemoteDesktopBundles, ignoring case.
    /// </summary>
    private static bool IsRemoteDesktopApp(string? bundleIdOrProcessName)
    {
        if (string.IsNullOrEmpty(bundleIdOrProcessName))
        {
            return false;
        }
        return RemoteDesktopBundles.Contains(bundleIdOrProcessName);
    }

    /// <summary>
    /// Thrown when cloud ASR fails for a free-tier user. ErrorCode is "upload_timeout" for a 504
    /// and "client_network" for every other failure.
    /// </summary>
    internal sealed class FreeTierUploadFailedException : Exception
    {
        public string ErrorCode { get; }

        public FreeTierUploadFailedException(string errorCode, string message, Exception inner)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }
    }
}
