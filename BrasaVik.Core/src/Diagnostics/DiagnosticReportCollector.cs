/*
 * Builds a diagnostic snapshot by querying settings, audio, system info, logs, workspaces,
 * permissions, voice-activity and model managers, wake word, capture and crash history one after
 * another, all under a single two-second budget linked to the caller's token. Each query goes
 * through Budgeted, BudgetedAsync or Safe, which turn any exception or timeout into a fallback
 * value, so one bad source degrades its own fields instead of aborting collection. Settings load
 * first because the audio device id, service states and feature flags read from them. Crash fields
 * and the wake-word error pass through DiagnosticTextSanitizer, and the finished payload is handed
 * to DiagnosticHeuristics for hints.
 */
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Asr;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Assembles a point-in-time <see cref="DiagnosticReportPayload"/>. Every
/// section runs under one shared time budget: a slow/failed subsystem yields
/// its own null/empty/false value rather than aborting the whole snapshot.
/// All gathering is read-only — no state mutation.
/// </summary>
public sealed class DiagnosticReportCollector : IDiagnosticReportCollector
{
    // Overall cap shared by all sections of one collection.
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Caps passed straight to the log reader and crash provider; they bound payload size, not
    /// time.
    /// </summary>
    private const int MaxLogLines = 500;
    private const int MaxWatchdogLines = 50;
    private const int MaxCrashEvents = 10;
    // Crash history older than this is noise — it can't explain the current session.
    private static readonly TimeSpan CrashWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// The three nullable dependencies below are optional; when absent, their sections report
    /// defaults (zero change count, null timestamps, no crashes) rather than failing.
    /// </summary>
    private readonly IAudioDiagnosticsProvider _audioDiag;
    private readonly ISystemInfoProvider _systemInfo;
    private readonly IDiagnosticLogReader _logReader;
    private readonly ISettingsService _settings;
    private readonly IWorkspaceService _workspaces;
    private readonly IPermissionCheckService _permissions;
    private readonly IVadService _vad;
    private readonly IVadModelManager _vadModels;
    private readonly IDeepFilterModelManager _deepFilterModels;
    private readonly IWakeWordService _wakeWord;
    private readonly IAudioCaptureService _capture;
    private readonly IAudioDeviceChangeNotifier? _deviceChange;
    private readonly IAudioDeviceResetter? _deviceReset;
    private readonly ICrashEventProvider? _crashEvents;
    private readonly ILogger<DiagnosticReportCollector> _logger;

    /// <summary>
    /// Optional services come last with null defaults, so hosts lacking device-change, device-reset
    /// or crash sources can still construct the collector.
    /// </summary>
    public DiagnosticReportCollector(
        IAudioDiagnosticsProvider audioDiag,
        ISystemInfoProvider systemInfo,
        IDiagnosticLogReader logReader,
        ISettingsService settings,
        IWorkspaceService workspaces,
        IPermissionCheckService permissions,
        IVadService vad,
        IVadModelManager vadModels,
        IDeepFilterModelManager deepFilterModels,
        IWakeWordService wakeWord,
        IAudioCaptureService capture,
        ILogger<DiagnosticReportCollector> logger,
        IAudioDeviceChangeNotifier? deviceChange = null,
        IAudioDeviceResetter? deviceReset = null,
        ICrashEventProvider? crashEvents = null)
    {
        _audioDiag = audioDiag;
        _systemInfo = systemInfo;
        _logReader = logReader;
        _settings = settings;
        _workspaces = workspaces;
        _permissions = permissions;
        _vad = vad;
        _vadModels = vadModels;
        _deepFilterModels = deepFilterModels;
        _wakeWord = wakeWord;
        _capture = capture;
        _logger = logger;
        _deviceChange = deviceChange;
        _deviceReset = deviceReset;
        _crashEvents = crashEvents;
    }

    public async Task<DiagnosticReportPayload> CollectAsync(CancellationToken ct = default)
    {
        // Linking means either the caller's token or the two-second timer ends the wait; neither
        // case throws out of this method, because every budgeted helper catches cancellation and
        // returns its fallback.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer starts here and is never reset, so time spent by early sections shrinks what
        // later ones get; once it fires, each remaining budgeted call falls back immediately.
        linked.CancelAfter(Budget);
        var token = linked.Token;

        // Sections run one after another, each guarded by the shared token.
        var settings = await Budgeted(() => _settings.LoadSync(), null, token);
        // If the audio provider fails, an empty AudioDiagnostics is used so the Services section
        // can still be attached; service states get their own budgeted call and fall back to an
        // empty ServiceStates.
        var audio = ((await Budgeted(() => _audioDiag.Collect(settings?.SelectedAudioDeviceId), null, token)) ?? new AudioDiagnostics()) with
        {
            Services = await Budgeted(() => BuildServiceStates(settings), new ServiceStates(), token),
        };
        // The GPU flag is read through Safe, outside the budget, because it is a plain property
        // read that is expected to return quickly.
        var system = (await BudgetedAsync(() => _systemInfo.CollectAsync(token), null, token)) ?? new SystemDiagnostics() with { };
        // WhisperEngine's flag is the ASR GPU signal.
        system = system with { GpuInferenceActive = Safe(() => WhisperEngine.IsGpuActive, false) };
        // A null result from a failed or timed-out read becomes an empty list, so RecentLogs is
        // never null.
        var logs = (await Budgeted(() => _logReader.ReadRecent(MaxLogLines, false), null, token)) ?? [];
        // Separate tail, separate purpose: the watchdog's own trail is read on
        // its own so normal log volume can't crowd it out.
        var watchdog = await Budgeted(() => _logReader.ReadWatchdogEvents(MaxWatchdogLines), null, token) ?? [];

        // Each awaited property below is budgeted separately: a failed workspace query reports 0
        // and a failed permission query reports Unknown, leaving the other fields intact.
        var appState = new AppStateDiagnostics
        {
            WorkspaceCount = await BudgetedAsync(async () =>
                (await _workspaces.GetAllWorkspacesAsync()).Count, 0, token),
            MicPermission = await BudgetedAsync(
                () => _permissions.GetMicrophonePermissionStatusAsync(), PermissionStatus.Unknown, token),
            AccessibilityPermission = await BudgetedAsync(
                () => _permissions.GetAccessibilityPermissionStatusAsync(), PermissionStatus.Unknown, token),
            Features = BuildFeatureFlags(settings),
            RecentLogs = logs,
            WatchdogEvents = watchdog.Count > 0 ? watchdog : null,
        };

        // Without a crash provider the list is empty without touching the budget; with one, a
        // failure or timeout also yields an empty list.
        IReadOnlyList<CrashEventInfo> crashes = _crashEvents == null
            ? Array.Empty<CrashEventInfo>()
            : await Budgeted(() => _crashEvents.GetRecentCrashes(MaxCrashEvents, CrashWindow), null, token)
                ?? Array.Empty<CrashEventInfo>();

        // The timestamp uses the round-trip "O" format, and each crash record is scrubbed before
        // it enters the payload.
        var payload = new DiagnosticReportPayload
        {
            CollectedAtUtc = DateTime.UtcNow.ToString("O"),
            Audio = audio,
            System = system,
            AppState = appState,
            CrashEvents = [.. crashes.Select(ScrubCrash)],
        };
        // Follow-ups derived from already-collected values — no second pass
        // over the subsystems needed.
        return payload with { Hints = DiagnosticHeuristics.Compute(payload) };
    }

    // ── Section builders ─────────────────────────────────────────────────────

    private ServiceStates BuildServiceStates(AppSettings? settings) => new()
    {
        WakeWord = new WakeWordStateInfo
        {
            Enabled = settings?.WakeWord.Enabled ?? false,
            State = Safe(() => _wakeWord.State.ToString(), null),
            ModelStatus = Safe(() => _wakeWord.ModelStatus.ToString(), null),
            ModelLoaded = Safe(() => _wakeWord.IsModelDownloaded(), false),
            IsStreamOpen = Safe(() => _wakeWord.IsStreamOpen, false),
            // Redact the raw error: an exception message can embed local paths
            // or device identifiers.
            LastError = Safe(
                () => _wakeWord.LastError is { } err ? DiagnosticTextSanitizer.Scrub(err) : null,
                null),
        },
        Capture = new CaptureStateInfo
        {
            IsCapturing = Safe(() => _capture.IsCapturing, false),
            IsStarting = Safe(() => _capture.IsStarting, false),
        },
        DeviceChange = new DeviceChangeInfo
        {
            LastChangeUtc = Safe(
                () => _deviceChange?.LastChangeUtc is { } t ? t.ToString("O") : null, null),
            ChangeCount = Safe(() => _deviceChange?.ChangeCount ?? 0, 0),
        },
        DeviceReset = new DeviceResetInfo
        {
            LastResetUtc = Safe(
                () => _deviceReset?.LastResetUtc is { } t ? t.ToString("O") : null, null),
            LastDeviceId = Safe(() => _deviceReset?.LastResetDeviceId, null),
            LastSuccess = Safe(() => _deviceReset?.LastResetSuccess, (bool?)null),
        },
        Vad = new VadStateInfo
        {
            IsCalibrated = Safe(() => _vad.IsCalibrated, false),
            IsModelLoaded = Safe(() => _vad.IsModelLoaded, false),
            ModelPresent = Safe(() => _vadModels.IsModelDownloaded(), false),
        },
        DeepFilterNet = new DeepFilterInfo
        {
            ModelPresent = Safe(() => _deepFilterModels.IsModelDownloaded(), false),
        },
    };

    /// <summary>
    /// Boolean app-settings flags only. CloudModelName is derived from the
    /// provider MODE only — the configured model name is free-text the user
    /// typed, so it is never reported.
    /// </summary>
    private static FeatureFlags BuildFeatureFlags(AppSettings? s) => new()
    {
        WakeWordEnabled = s?.WakeWord.Enabled ?? false,
        AiRefinementEnabled = s?.AiRefinementEnabled ?? false,
        NoiseFilterEnabled = s?.AudioProcessing.DeepFilterEnabled ?? false,
        // Only the MODE, never the user-entered model name.
        CloudModelName = s?.AsrProvider.Mode == AsrProviderMode.CloudApi
            ? "(cloud ASR)" : null,
    };
    /// <summary>
    /// The with-expression keeps every other field of the record and replaces only these six
    /// strings with sanitized copies.
    /// </summary>
    private static CrashEventInfo ScrubCrash(CrashEventInfo c) => c with
    {
        FaultingModule = Scrub(c.FaultingModule),
        FaultingModuleVersion = Scrub(c.FaultingModuleVersion),
        ExceptionCode = Scrub(c.ExceptionCode),
        FaultOffset = Scrub(c.FaultOffset),
        ManagedExceptionType = Scrub(c.ManagedExceptionType),
        TerminationReason = Scrub(c.TerminationReason),
    };

    /// <summary>
    /// Null passes through unchanged, so the sanitizer is only ever called with a real string.
    /// </summary>
    private static string? Scrub(string? s) => s is null ? null : DiagnosticTextSanitizer.Scrub(s);

    // ── Budgeting primitives ─────────────────────────────────────────────────

    // A diagnostic section is best-effort by contract: a failed or slow section
    // must degrade to its fallback, never abort the whole report.
    private T? Safe<T>(Func<T?> read, T? fallback)
    {
        // Runs the read synchronously on the current thread with no time limit; inside
        // BuildServiceStates it is bounded only by the outer Budgeted wait around that whole
        // builder.
        try { return read(); }
        catch (Exception ex)
        {
            // Logged at debug level only, because a missing section is an expected outcome here,
            // not an error.
            _logger.LogDebug(ex, "Diagnostic collection section failed (non-critical)");
            return fallback;
        }
    }

    /// <summary>
    /// Used for synchronous reads that might block, so they can be raced against the shared token.
    /// </summary>
    private async Task<T?> Budgeted<T>(Func<T?> read, T? fallback, CancellationToken token)
    {
        try
        {
            // Task.Run moves the read to the thread pool, and WaitAsync stops waiting when the
            // token fires, throwing a cancellation exception that the catch below turns into the
            // fallback. The read itself is not cancelled; its eventual result is simply discarded.
            return await Task.Run(read).WaitAsync(token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catches timeouts, caller cancellation and failures of the read itself alike, so
            // callers never see an exception from this helper.
            _logger.LogDebug(ex, "Diagnostic collection section failed or timed out (non-critical)");
            return fallback;
        }
    }

    /// <summary>
    /// Async variant of Budgeted for reads that already return a Task.
    /// </summary>
    private async Task<T?> BudgetedAsync<T>(Func<Task<T?>> read, T? fallback, CancellationToken token)
    {
        try
        {
            // This Task.Run overload unwraps the inner task, so the awaited value is the read's
            // own result rather than a nested task, and the timeout applies to the whole
            // asynchronous read.
            return await Task.Run(read).WaitAsync(token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // As in Budgeted, every exception, including a timeout, ends in the fallback, so a
            // hung permission or workspace call costs at most the remaining budget.
            _logger.LogDebug(ex, "Diagnostic collection section failed or timed out (non-critical)");
            return fallback;
        }
    }
}
