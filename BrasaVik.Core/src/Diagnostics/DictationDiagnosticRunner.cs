using System.Diagnostics;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Executes the diagnostic automation against the real pipeline. Per-step timeouts are
/// enforced with linked CancellationTokenSources; every event wait registers an explicit
/// token registration that is disposed alongside subscriber removal.
/// </summary>
public sealed class DictationDiagnosticRunner : IDictationDiagnosticRunner
{
    /// <summary>
    /// Pangram with broad character coverage for the ASR word-error-rate comparison.
    /// </summary>
    public const string FixedPhrase =
        "The quick brown fox jumps over the lazy dog while bright stars shine over the quiet harbor.";

    /// <summary>
    /// Word-error-rate above which the actual transcription is considered an unrelated
    /// utterance rather than this phrase's own attempt, and is redacted from the recorded accuracy.
    /// </summary>
    private const double RedactionWerThreshold = 0.3;

    /// <summary>Grace period after detection during which the UI should begin listening.</summary>
    private static readonly TimeSpan WakeHandoffWait = TimeSpan.FromSeconds(5);

    /// <summary>Poll cadence for engine-state verification (the interface has no state event).</summary>
    private static readonly TimeSpan EnginePollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Internal step failure: the wake word model is not downloaded.</summary>
    public sealed class ModelNotDownloadedException : Exception
    {
        public ModelNotDownloadedException() : base("The wake word model is not downloaded") { }
    }

    /// <summary>Internal step failure: the wake word engine reported a verification failure.</summary>
    public sealed class WakeWordVerificationFailedException : Exception
    {
        public WakeWordVerificationFailedException() : base("Wake word verification failed") { }
    }

    private readonly DictationDiagnosticSession _session;
    private readonly IPipelineOrchestrator _orchestrator;
    private readonly ISettingsService _settings;
    private readonly ILogger<DictationDiagnosticRunner> _logger;
    private readonly IWakeWordService? _wakeWord;
    private readonly DiagnosticRunnerBudgets _budgets;

    private CancellationTokenSource _abortCts = new();

    public DictationDiagnosticRunner(
        DictationDiagnosticSession session,
        IPipelineOrchestrator orchestrator,
        ISettingsService settings,
        ILogger<DictationDiagnosticRunner> logger,
        IWakeWordService? wakeWordService = null,
        DiagnosticRunnerBudgets? budgets = null)
    {
        _session = session;
        _orchestrator = orchestrator;
        _settings = settings;
        _logger = logger;
        _wakeWord = wakeWordService;
        _budgets = budgets ?? DiagnosticRunnerBudgets.Default;

        // A forced disarm (UI closed, new run begun) must unblock the in-flight step.
        _session.ForceDisarmed += () => _abortCts.Cancel();
    }

    /// <summary>Transcription of the last live-dictation attempt (process memory only).</summary>
    public string? LastLiveTranscription { get; private set; }

    /// <summary>Comparison result of the last live dictation (process memory only).</summary>
    public DictationAccuracy? LastAccuracy { get; private set; }

    /// <summary>True while a diagnostic run is armed and collecting.</summary>
    public bool IsTestActive => _session.IsArmed;

    /// <summary>
    /// Arm a fresh run and reset the abort source so a previous run's cancellation does not
    /// carry over.
    /// </summary>
    public bool TryBegin(string appVersion)
    {
        if (!_session.TryArm(appVersion, _orchestrator, _wakeWord))
        {
            return false;
        }

        // TryReset fails once the source has been cancelled (for example by Complete or a forced
        // disarm), so the old source is replaced; otherwise every later step would see a cancelled
        // token and record "interrupted" at once.
        if (!_abortCts.TryReset())
        {
            _abortCts.Dispose();
            _abortCts = new CancellationTokenSource();
        }

        LastLiveTranscription = null;
        LastAccuracy = null;
        return true;
    }

    public Task<DiagnosticStepResult> RunAutomatedReadinessAsync(CancellationToken ct = default)
    {
        return RunStepAsync("automated_readiness", _budgets.Readiness, ct, async token =>
        {
            // An active wake engine shares the microphone with the probe; pause it for the
            // probe's duration and resume afterwards.
            var pausedWakeWord = false;
            if (_wakeWord != null)
            {
                await _wakeWord.PauseAsync().ConfigureAwait(false);
                // PauseAsync may leave the engine in another state, so only a confirmed pause is
                // undone; resuming an engine that was never paused would start it as a side
                // effect.
                pausedWakeWord = _wakeWord.State == WakeWordState.Paused;
                if (pausedWakeWord)
                {
                    _session.Mark("wakeword_paused_for_probe");
                }
            }

            try
            {
                var sw = Stopwatch.StartNew();
                // The wait subscribes before StartRecordingAsync so a Listening transition raised
                // during the start call is not missed; creating it after the await could hang
                // until the budget expires.
                var listeningTask = WaitForStateAsync(PipelineState.Listening, token);
                _session.Mark("trigger_received", "automated");
                await _orchestrator.StartRecordingAsync().ConfigureAwait(false);

                try
                {
                    await listeningTask.ConfigureAwait(false);
                }
                finally
                {
                    // Drop the test recording immediately.
                    _orchestrator.CancelRecording();
                }

                // Elapsed time covers the start call and the Listening wait, so a 250 ms start
                // plus a 40 ms transition reports about 290 ms.
                return (double?)sw.Elapsed.TotalMilliseconds;
            }
            finally
            {
                if (pausedWakeWord)
                {
                    try
                    {
                        await _wakeWord!.ResumeAsync().ConfigureAwait(false);
                    }
                    catch (Exception resumeException)
                    {
                        // Shutdown/teardown can race the resume.
                        _logger.LogWarning(resumeException,
                            "Diagnostic: failed to resume wake word after readiness probe");
                    }
                }
            }
        });
    }

    public async Task<DiagnosticStepResult> RunWakeWordEngineCheckAsync(CancellationToken ct = default)
    {
        var wakeWordEnabled = SafeWakeWordEnabled();
        // Both a missing service and a disabled setting record "skipped" without entering
        // RunStepAsync, so no budget or abort token applies.
        if (_wakeWord == null || !wakeWordEnabled)
        {
            var skipped = new DiagnosticStepResult
            {
                Step = "wake_word_engine",
                Status = "skipped",
                SkipReason = "disabled",
            };
            _session.RecordStep(skipped);
            return skipped;
        }

        return await RunStepAsync("wake_word_engine", _budgets.WakeEngine, ct, async token =>
        {
            // The missing-model case is thrown inside the step so it is recorded as "failed" with
            // its type name, not as "skipped".
            if (!_wakeWord.IsModelDownloaded())
            {
                throw new ModelNotDownloadedException();
            }

            var sw = Stopwatch.StartNew();
            await _wakeWord.RestartAsync(null, token).ConfigureAwait(false);

            // The interface exposes no engine-ready event; poll until Active (cancelled by
            // the step timeout) and report how long activation took.
            while (_wakeWord.State != WakeWordState.Listening)
            {
                await Task.Delay(EnginePollInterval, token).ConfigureAwait(false);
            }

            return (double?)sw.Elapsed.TotalMilliseconds;
        }).ConfigureAwait(false);
    }

    public async Task<DiagnosticStepResult> RunLiveDictationAsync(CancellationToken ct = default)
    {
        // Suppression and expectation are set before the step starts and undone in finally, so an
        // interrupted, timed-out or failed run never leaves injection suppressed.
        _session.SetSuppressInjection(true);
        _session.BeginExpectTranscription();
        try
        {
            return await RunStepAsync("live_dictation", _budgets.LiveDictation, ct, async token =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    await WaitForTransactionAsync(token).ConfigureAwait(false);
                }
                catch
                {
                    // Step budget/abort must not leave the real recording running.
                    CancelActiveRecording();
                    throw;
                }

                // EndExpectTranscription is called here and again in finally; a null result means
                // no transcription was captured, and then no accuracy is recorded.
                var transcription = _session.EndExpectTranscription();
                if (transcription != null)
                {
                    var wer = WordErrorRate.Compute(FixedPhrase, transcription);
                    LastLiveTranscription = transcription;
                    LastAccuracy = new DictationAccuracy
                    {
                        ExpectedPhrase = FixedPhrase,
                        // A highly divergent transcription is almost certainly an
                        // unrelated utterance, not this phrase's own attempt.
                        ActualTranscription = wer > RedactionWerThreshold
                            ? "<low-match-redacted>"
                            : transcription,
                        WordErrorRate = wer,
                    };
                    _session.SetAccuracy(LastAccuracy);
                }

                return (double?)sw.Elapsed.TotalMilliseconds;
            }).ConfigureAwait(false);
        }
        finally
        {
            _session.SetSuppressInjection(false);
            _session.EndExpectTranscription();
        }
    }

    public Task<DiagnosticStepResult> RunLiveWakeWordAsync(CancellationToken ct = default)
    {
        return RunStepAsync("live_wake_word", _budgets.LiveWakeWord, ct, async token =>
        {
            if (_wakeWord == null)
            {
                throw new InvalidOperationException("Wake word service unavailable");
            }

            _session.Mark("live_wakeword_step_start");

            var sw = Stopwatch.StartNew();

            double detectMs;
            try
            {
                await WaitForWakeDetectionAsync(token).ConfigureAwait(false);
                // Detection time is taken before the handoff wait, so the grace window never
                // counts toward the reported duration.
                detectMs = sw.Elapsed.TotalMilliseconds;
            }
            catch
            {
                CancelActiveRecording();
                throw;
            }

            // Brief demonstration of the detect->dictate handoff; a non-start within the
            // grace window is logged, not a failure.
            using var handoffCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            handoffCts.CancelAfter(WakeHandoffWait);
            try
            {
                await WaitForStateAsync(PipelineState.Listening, handoffCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Diagnostic: wake word detected but dictation handoff did not reach Listening within {Wait}s",
                    WakeHandoffWait.TotalSeconds);
            }

            // The recording started by the handoff is dropped, and the step reports detection
            // time, not handoff time.
            _orchestrator.CancelRecording();
            return (double?)detectMs;
        });
    }

    public void RecordUserSkipped(string stepName)
    {
        _session.RecordStep(new DiagnosticStepResult
        {
            Step = stepName,
            Status = "skipped",
            SkipReason = "user_skipped",
        });
    }

    public DictationTestResult Complete(bool anyLiveStepRan, bool anyStepFailed)
    {
        // Stop any still-running step (e.g. a wake-state poll) before disarming.
        _abortCts.Cancel();

        // A failure outranks everything; with no failure, a run in which no live step ran counts
        // as partial.
        var disposition = anyStepFailed ? "failed"
            : anyLiveStepRan ? "completed"
            : "partial_user_skipped";

        return _session.Disarm(disposition);
    }

    private async Task<DiagnosticStepResult> RunStepAsync(
        string step,
        TimeSpan budget,
        CancellationToken ct,
        Func<CancellationToken, Task<double?>> body)
    {
        try
        {
            // Linking the caller token and the abort token means either source, or the budget
            // timer, cancels the body through a single token.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _abortCts.Token);
            timeoutCts.CancelAfter(budget);

            double? durationMs = await body(timeoutCts.Token).ConfigureAwait(false);
            var result = new DiagnosticStepResult
            {
                Step = step,
                Status = "passed",
                DurationMs = durationMs,
            };
            _session.RecordStep(result);
            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !_abortCts.IsCancellationRequested)
        {
            var result = new DiagnosticStepResult
            {
                Step = step,
                Status = "timed_out",
                DurationMs = budget.TotalMilliseconds,
            };
            _session.RecordStep(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            var result = new DiagnosticStepResult { Step = step, Status = "interrupted" };
            _session.RecordStep(result);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Diagnostic step {Step} failed", step);
            var result = new DiagnosticStepResult
            {
                Step = step,
                Status = "failed",
                ErrorType = ex.GetType().Name,
                ErrorMessage = DiagnosticTextSanitizer.Scrub(ex.Message),
            };
            _session.RecordStep(result);
            return result;
        }
    }

    private void CancelActiveRecording()
    {
        try
        {
            var state = _orchestrator.CurrentState;
            // Cancelling is attempted only while a recording is in progress; errors are logged so
            // cleanup never masks the original exception being rethrown.
            if (state is PipelineState.Listening or PipelineState.Processing)
            {
                _orchestrator.CancelRecording();
            }
        }
        catch (Exception cancelException)
        {
            _logger.LogWarning(cancelException, "Diagnostic: failed to cancel the probe recording");
        }
    }

    private bool SafeWakeWordEnabled()
    {
        try
        {
            // Any settings load failure is treated as disabled, so the engine check is skipped
            // rather than failed.
            return _settings.LoadSync().WakeWord.Enabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Completes when the pipeline reaches the target state; faults fast if it errors instead,
    /// so a diagnostic step fails immediately rather than waiting out its full timeout.
    /// The state subscription is disposed on every exit path.
    /// </summary>
    private async Task WaitForStateAsync(PipelineState target, CancellationToken token)
    {
        // Continuations run asynchronously so completing the source inside the orchestrator's
        // event handler does not run the awaiting step on the event thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnStateChanged(object? sender, PipelineStateChangedEventArgs e)
        {
            if (e.NewState == target)
            {
                tcs.TrySetResult();
            }
            else if (e.NewState == PipelineState.Error)
            {
                tcs.TrySetException(new InvalidOperationException(
                    $"Pipeline entered Error state: {e.ErrorMessage ?? "unknown"}"));
            }
        }

        _orchestrator.StateChanged += OnStateChanged;
        try
        {
            // The state is checked after subscribing so a transition in between is caught either
            // by this check or by the handler.
            if (_orchestrator.CurrentState == target)
            {
                return;
            }

            // The registration is disposed before the handler is removed, so a late cancel can
            // only hit an already completed source, and TrySet ignores it.
            using var registration = token.Register(() => tcs.TrySetCanceled(token));
            await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _orchestrator.StateChanged -= OnStateChanged;
        }
    }

    /// <summary>
    /// Completes when a dictation transaction completes. Faults fast if the pipeline errors
    /// or is cancelled instead, so an aborted recording never silently "passes".
    /// </summary>
    private async Task WaitForTransactionAsync(CancellationToken token)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnTransactionCompleted(object? sender, TransactionCompletedEventArgs e) => tcs.TrySetResult();

        void OnStateChanged(object? sender, PipelineStateChangedEventArgs e)
        {
            // Cancelled faults the wait as well, so a user-cancelled recording ends the step as
            // failed rather than waiting out the budget.
            if (e.NewState is PipelineState.Error or PipelineState.Cancelled)
            {
                tcs.TrySetException(new InvalidOperationException(
                    $"Dictation ended in {e.NewState} without a transaction"));
            }
        }

        _orchestrator.TransactionCompleted += OnTransactionCompleted;
        _orchestrator.StateChanged += OnStateChanged;
        try
        {
            using var registration = token.Register(() => tcs.TrySetCanceled(token));
            await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _orchestrator.TransactionCompleted -= OnTransactionCompleted;
            _orchestrator.StateChanged -= OnStateChanged;
        }
    }

    /// <summary>
    /// Completes on the first genuine wake detection. A verification failure faults fast.
    /// Subscriptions are disposed on every exit path.
    /// </summary>
    private async Task WaitForWakeDetectionAsync(CancellationToken token)
    {
        var wakeWord = _wakeWord!;
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnDetected(object? sender, WakeWordDetectedEventArgs e)
        {
            // Only real detections count; other trigger types are ignored so the wait keeps
            // running.
            if (e.TriggerType == WakeWordTriggerType.Wake)
            {
                tcs.TrySetResult();
            }
        }

        void OnVerificationFailed(object? sender, EventArgs e)
            => tcs.TrySetException(new WakeWordVerificationFailedException());

        wakeWord.WakeWordDetected += OnDetected;
        wakeWord.WakeWordVerificationFailed += OnVerificationFailed;
        try
        {
            using var registration = token.Register(() => tcs.TrySetCanceled(token));
            await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            wakeWord.WakeWordDetected -= OnDetected;
            wakeWord.WakeWordVerificationFailed -= OnVerificationFailed;
        }
    }
}
