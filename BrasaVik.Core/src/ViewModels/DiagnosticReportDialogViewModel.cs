using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Core.Diagnostics;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// ViewModel for the "Report a Problem" dictation diagnostic dialog. The flow:
/// automated readiness checks → an optional voice test (one live dictation
/// step, plus an optional live wake word step) → a confirmation screen showing
/// exactly what will be sent → submit (or cancel).
///
/// The hosting view closes the dialog when <see cref="RequestClose"/> is raised
/// by the Cancel or Close commands.
/// </summary>
public partial class DiagnosticReportDialogViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every preview refresh: camelCase names and enums, nulls omitted, so the raw JSON
    /// shown matches what the serializer produces for this payload.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly IDiagnosticReportCollector _collector;
    private readonly IDiagnosticReportSender _sender;
    private readonly IDictationDiagnosticRunner _runner;
    private readonly bool _wakeWordEnabled;
    private DiagnosticReportPayload? _payload;
    private bool _testActive;
    private bool _anyLiveStepRan;
    private bool _anyStepFailed;

    // Dialog-lifetime safety: the dialog handler awaits StartAsync, so once
    // the user cancels or closes the dialog, StartAsync must stop driving the
    // flow — it checks this flag after every await and bails out.
    private bool _isClosed;

    // The running live step, with its cancellation source. Cancel/close cancels
    // the source and waits (in the background) for the step to settle
    // before the test result is completed.
    private CancellationTokenSource? _liveStepCts;
    /// <summary>
    /// Non-null only while a live step is being awaited; Shutdown uses it to decide whether
    /// completion must wait.
    /// </summary>
    private Task? _liveStepTask;

    [ObservableProperty]
    private DiagnosticDialogState _state;

    [ObservableProperty]
    private string _referenceId;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _justCopied;

    [ObservableProperty]
    private bool _isLiveStepRunning;

    [ObservableProperty]
    private bool _isWhatsIncludedExpanded;

    /// <summary>The fixed passage that must appear exactly in the dictation test.</summary>
    public string FixedPhrase => "The quick brown fox jumps over the lazy dog while bright stars shine over the quiet harbor.";

    /// <summary>Whether the dialog should show the optional wake-word step.</summary>
    public bool ShowWakeWordStep => _wakeWordEnabled;

    /// <summary>Clipboard hook, wired by the hosting view to Window.Clipboard.</summary>
    public Func<string, Task>? CopyToClipboard { get; set; }

    /// <summary>Fired by the ViewModel to request a close; the hosting view is
    /// responsible for the Close() / DialogResult dance.</summary>
    public Action? RequestClose { get; set; }

    public ObservableCollection<string> CheckProgress { get; } = new();

    [ObservableProperty]
    private string _whatsIncluded = string.Empty;

    [ObservableProperty]
    private string _rawJson = string.Empty;

    [ObservableProperty]
    private string _liveInjectionText = string.Empty;

    public bool IsRunningChecks => State == DiagnosticDialogState.RunningChecks;
    public bool IsVoiceTest => State == DiagnosticDialogState.VoiceTest;
    public bool IsWakeWordTest => State == DiagnosticDialogState.WakeWordTest;
    public bool IsConfirmation => State == DiagnosticDialogState.Confirmation;
    public bool IsSending => State == DiagnosticDialogState.Sending;
    public bool IsSuccess => State == DiagnosticDialogState.Success;
    public bool IsError => State == DiagnosticDialogState.Error;

    public DiagnosticReportDialogViewModel(
        IDiagnosticReportCollector collector,
        IDiagnosticReportSender sender,
        IDictationDiagnosticRunner runner,
        bool wakeWordEnabled)
    {
        _collector = collector;
        _sender = sender;
        _runner = runner;
        _wakeWordEnabled = wakeWordEnabled;
    }

    /// <summary>
    /// Collects a snapshot, claims the test, and runs the automated readiness
    /// checks (including the wake-word engine diagnostic). The live steps are
    /// user-triggered afterwards.
    /// </summary>
    [RelayCommand]
    private async Task StartAsync()
    {
        try
        {
            CheckProgress.Add("Collecting system snapshot…");
            DiagnosticReportPayload snapshot;
            try
            {
                snapshot = await _collector.CollectAsync();
                CheckProgress[^1] = "✓ System snapshot collected";
            }
            catch (Exception ex)
            {
                // Snapshot failure is the one allowed minimal-report case: keep
                // the checks running so the user still gets a report.
                snapshot = new DiagnosticReportPayload();
                CheckProgress[^1] = $"✗ Snapshot collection failed ({ex.GetType().Name}) — continuing with a minimal report";
            }

            if (_isClosed)
                return;

            // The payload is set and previewed before the claim, so even the "dictation in
            // progress" error path has a report to show.
            _payload = snapshot;
            RefreshPreview();

            // Claim the report so a background wake word engine identity swap
            // is refused until the report has been collected and sent.
            if (!_runner.TryBegin(snapshot.System.AppVersion))
            {
                ErrorMessage = "A dictation is in progress — finish or cancel it, then try again.";
                State = DiagnosticDialogState.Error;
                return;
            }
            // From here on, exactly one of FinishTestAsync, FinishTestIfActive or
            // HandleExpiredTest flips this back and calls Complete, so Complete runs at most once
            // per claim.
            _testActive = true;

            CheckProgress.Add("Testing dictation readiness…");
            var readiness = await _runner.RunAutomatedReadinessAsync();
            // Closed during the await: StartAsync can no longer await cleanly, so teardown uses
            // the synchronous completion.
            if (_isClosed)
            {
                FinishTestIfActive();
                return;
            }

            Track(readiness);
            CheckProgress[^1] = Describe("Readiness check", readiness);

            CheckProgress.Add("Checking wake word engine…");
            var wakeWord = await _runner.RunWakeWordEngineCheckAsync();
            if (_isClosed)
            {
                FinishTestIfActive();
                return;
            }

            Track(wakeWord);
            CheckProgress[^1] = Describe("Wake word engine", wakeWord);

            // Deliberately no automatic "all passed" state: a green checklist
            // can be misleading when the engine is loaded but a real injection
            // into the target app fails later. The voice test always runs.
            State = DiagnosticDialogState.VoiceTest;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"The diagnostic checks failed unexpectedly ({ex.GetType().Name}).";
            // Completes any claimed test before showing the error so the runner is not left
            // holding the claim.
            await FinishTestAsync(toConfirmation: false);
            State = DiagnosticDialogState.Error;
        }
    }

    /// <summary>
    /// Expires a test that outlived its inactivity window: completes the captured
    /// result and routes to the error state, so the report always reflects what
    /// the test actually did.
    /// </summary>
    private bool HandleExpiredTest()
    {
        // Expiry is detected by comparing our claim with the runner's: we still think a test is
        // active but the runner has dropped it. When _testActive is false there is nothing to
        // expire.
        if (!_testActive || _runner.IsTestActive)
            return false;

        _testActive = false;
        // The runner still hands back the partial result, so the report shows what ran before
        // expiry.
        var result = _runner.Complete(_anyLiveStepRan, _anyStepFailed);
        AttachTestResult(result);
        ErrorMessage = "The diagnostic test expired after a few minutes of inactivity. You can still send the partial results, or close and run the test again.";
        State = DiagnosticDialogState.Error;
        return true;
    }

    [RelayCommand]
    private async Task RunVoiceTestAsync()
    {
        if (HandleExpiredTest())
            return;

        IsLiveStepRunning = true;
        _liveStepCts = new CancellationTokenSource();
        var stepTask = _runner.RunLiveDictationAsync(_liveStepCts.Token);
        _liveStepTask = stepTask;
        try
        {
            var step = await stepTask;
            // After close, Shutdown owns completion; touching state here would race the teardown
            // continuation.
            if (_isClosed)
                return;

            Track(step);
            // Set even when the step itself failed or timed out; it records that a live step was
            // attempted.
            _anyLiveStepRan = true;
            // A timeout with no transcription gets its own wording; any other missing
            // transcription falls back to the generic text.
            LiveInjectionText = _runner.LastLiveTranscription
                ?? (step.Status == "timed_out" ? "(no speech detected — the step timed out)" : "(no transcription captured)");
        }
        catch (Exception)
        {
            // The runner already records a failed step; never let it crash the UI.
            if (_isClosed)
                return;
            LiveInjectionText = "(the voice test failed — details are in the report)";
        }
        finally
        {
            IsLiveStepRunning = false;
            // Cleared in finally so a later Shutdown completes the test immediately instead of
            // waiting on a finished step.
            _liveStepTask = null;
        }

        // Reached after success or a non-close exception, so a failed voice test still moves the
        // flow forward.
        await AdvanceAsync();
    }

    [RelayCommand]
    private async Task SkipVoiceTestAsync()
    {
        if (HandleExpiredTest())
            return;

        _runner.RecordUserSkipped("live_dictation");
        await AdvanceAsync();
    }

    [RelayCommand]
    private async Task RunWakeWordTestAsync()
    {
        if (HandleExpiredTest())
            return;

        IsLiveStepRunning = true;
        _liveStepCts = new CancellationTokenSource();
        var stepTask = _runner.RunLiveWakeWordAsync(_liveStepCts.Token);
        _liveStepTask = stepTask;
        try
        {
            var step = await stepTask;
            if (_isClosed)
                return;

            Track(step);
            _anyLiveStepRan = true;
        }
        catch (Exception)
        {
            if (_isClosed)
                return;
            // Recorded by the runner; fall through to the confirmation screen.
        }
        finally
        {
            IsLiveStepRunning = false;
            _liveStepTask = null;
        }

        // A wake word step can only run after the voice test, so it always ends the test and goes
        // to confirmation.
        await FinishTestAsync(toConfirmation: true);
    }

    [RelayCommand]
    private async Task SkipWakeWordTestAsync()
    {
        if (HandleExpiredTest())
            return;

        _runner.RecordUserSkipped("live_wake_word");
        await FinishTestAsync(toConfirmation: true);
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // Read once into a local so the payload sent is the one checked for null, even if a
        // completion replaces _payload meanwhile.
        var payload = _payload;
        // Null only before the snapshot step has set it; Send is then a no-op.
        if (payload is null)
            return;

        State = DiagnosticDialogState.Sending;
        var result = await _sender.SendAsync(payload);
        if (result.Ok)
        {
            ReferenceId = result.ReferenceId;
            State = DiagnosticDialogState.Success;
        }
        else
        {
            // A failed send keeps _payload, so the error state still holds the report.
            ErrorMessage = result.ErrorMessage ?? "The report could not be sent.";
            State = DiagnosticDialogState.Error;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Shutdown();
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Close()
    {
        Shutdown();
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Idempotent teardown for any dialog exit (title-bar close, Esc, or the
    /// Cancel/Close commands): stop waiting for diagnostic input, cancel a live
    /// step, and complete the claimed test result. Safe to invoke after Cancel —
    /// Shutdown no-ops the second time.
    /// </summary>
    public void OnDialogClosed()
    {
        Shutdown();
    }

    private void Shutdown()
    {
        // Set before anything else so every awaiting command sees it at its next check and stops
        // driving state.
        _isClosed = true;
        // Cancelling first bounds the settle wait below; _liveStepCts is never disposed or
        // cleared, so a second Shutdown cancels an already-cancelled source, which is harmless.
        _liveStepCts?.Cancel();

        // Close while a step is still running (or settling): complete the test
        // only once the step has settled. The settle wait is bounded by the
        // step's own cancellation.
        var settling = _liveStepTask;
        if (settling is null || settling.IsCompleted)
        {
            FinishTestIfActive();
            return;
        }

        // Completion waits for the live step to settle so the runner never completes a test while
        // a step is still writing into it; the continuation runs on the thread pool, so
        // FinishTestIfActive may run off the UI thread.
        _ = settling.ContinueWith(_ => FinishTestIfActive(), TaskScheduler.Default);
    }

    [RelayCommand]
    private async Task CopyRawJsonAsync()
    {
        if (CopyToClipboard is null)
            return;
        await CopyToClipboard(RawJson);
        JustCopied = true;
    }

    /// <summary>
    /// Moves past the voice test: to the wake-word step when one was offered,
    /// otherwise straight to confirmation.
    /// </summary>
    private async Task AdvanceAsync()
    {
        // Only the voice test advances to the wake word step; called from any other state it goes
        // straight to confirmation.
        if (State == DiagnosticDialogState.VoiceTest && _wakeWordEnabled)
        {
            State = DiagnosticDialogState.WakeWordTest;
            return;
        }
        await FinishTestAsync(toConfirmation: true);
    }

    /// <summary>
    /// Completes the captured test result (refreshing the preview) and,
    /// optionally, moves to the confirmation screen. Completed off the UI
    /// thread so it does not block the dispatcher.
    /// </summary>
    private async Task FinishTestAsync(bool toConfirmation)
    {
        if (_testActive)
        {
            _testActive = false;
            // Complete runs on the thread pool; the await resumes on the caller's context before
            // AttachTestResult raises property changes.
            var result = await Task.Run(() => _runner.Complete(_anyLiveStepRan, _anyStepFailed));
            AttachTestResult(result);
        }

        if (toConfirmation)
            State = DiagnosticDialogState.Confirmation;
    }

    /// <summary>
    /// Synchronous completion for teardown paths that cannot await.
    /// </summary>
    private void FinishTestIfActive()
    {
        // Guards the double call from Cancel followed by OnDialogClosed, and a continuation racing
        // an earlier completion.
        if (!_testActive)
            return;
        _testActive = false;
        AttachTestResult(_runner.Complete(_anyLiveStepRan, _anyStepFailed));
    }

    private void AttachTestResult(DictationTestResult testResult)
    {
        var payload = _payload;
        if (payload is not null)
        {
            // The heuristics are recomputed against the final test result so the
            // "Possible issues" section reflects the completed test.
            var withTest = payload with { DictationTest = testResult };
            // Two with-expressions because the hints must be computed from a payload that already
            // carries the test result.
            _payload = withTest with { Hints = DiagnosticHeuristics.Compute(withTest) };
        }
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        var payload = _payload;
        if (payload is null)
            return;
        WhatsIncluded = payload.ToDisplayText();
        RawJson = JsonSerializer.Serialize(payload, IndentedJson);
    }

    private void Track(DiagnosticStepResult step)
    {
        // Only "failed" sets the flag; timed out, skipped and interrupted steps do not count as
        // failures.
        if (step.Status == "failed")
            _anyStepFailed = true;
    }

    /// <summary>
    /// Any unrecognised status falls into the failed branch. For example a passed step with
    /// DurationMs 1234.6 shows "✓ Readiness check — 1235 ms".
    /// </summary>
    private static string Describe(string label, DiagnosticStepResult step) => step.Status switch
    {
        "passed" => $"✓ {label}" + (step.DurationMs is { } ms ? $" — {ms:F0} ms" : ""),
        "skipped" => $"— {label} skipped ({step.SkipReason})",
        "timed_out" => $"✗ {label} timed out",
        "interrupted" => $"— {label} interrupted",
        _ => $"✗ {label} failed" + (step.ErrorType is null ? "" : $" ({step.ErrorType})"),
    };

    /// <summary>
    /// The Is* flags are derived from State and have no backing fields, so each one must be raised
    /// here or bound views stay stale.
    /// </summary>
    partial void OnStateChanged(DiagnosticDialogState value)
    {
        OnPropertyChanged(nameof(IsRunningChecks));
        OnPropertyChanged(nameof(IsVoiceTest));
        OnPropertyChanged(nameof(IsWakeWordTest));
        OnPropertyChanged(nameof(IsConfirmation));
        OnPropertyChanged(nameof(IsSending));
        OnPropertyChanged(nameof(IsSuccess));
        OnPropertyChanged(nameof(IsError));
    }
}
