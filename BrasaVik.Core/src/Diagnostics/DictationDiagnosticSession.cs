using System.Diagnostics;
using System.Text.Json;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// One armed dictation self-test: an in-memory timeline of marks, pipeline events and step results,
/// mirrored to an append-only journal so a run cut short by a crash can be recovered.
/// Also the app's <see cref="IDiagnosticTimeline"/>; marks made while disarmed are dropped.
/// </summary>
public sealed class DictationDiagnosticSession : IDiagnosticTimeline
{
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _journalDirectory;
    private readonly ILogger<DictationDiagnosticSession> _logger;
    private readonly object _gate = new();
    private readonly List<TimelineEvent> _timeline = new();
    private readonly List<DiagnosticStepResult> _steps = new();
    private readonly Stopwatch _clock = new();
    private DiagnosticSessionJournal.Writer? _journal;
    private IPipelineOrchestrator? _orchestrator;
    private IWakeWordService? _wakeWord;
    private DictationAccuracy? _accuracy;
    private string _sessionId = string.Empty;
    private string _startedAtUtc = string.Empty;
    private bool _expectTranscription;
    private string? _captured;
    /// <summary>
    /// Volatile so Add can check it without the gate. A stale read is caught by the re-check under
    /// the lock.
    /// </summary>
    private volatile bool _armed;

    public DictationDiagnosticSession(IStoragePathResolver storagePaths, ILogger<DictationDiagnosticSession> logger)
    {
        _journalDirectory = JournalDirectory(storagePaths);
        _logger = logger;
    }

    public static string JournalDirectory(IStoragePathResolver storagePaths) =>
        Path.Combine(storagePaths.AppDataDirectory, "diagnostics", "journal");

    public bool IsArmed => _armed;

    /// <summary>True while the runner wants the test transcription kept out of the focused app.</summary>
    public bool SuppressInjection { get; private set; }

    /// <summary>Raised when a run is ended by a new run arming over it.</summary>
    public event Action? ForceDisarmed;

    /// <summary>Arms a new run; refuses while a dictation is in progress. A run still armed is ended first.</summary>
    public bool TryArm(string appVersion, IPipelineOrchestrator orchestrator, IWakeWordService? wakeWord)
    {
        // Arming refuses mid-dictation so a run's timeline never starts partway through a
        // transaction.
        if (orchestrator.CurrentState is PipelineState.Listening or PipelineState.Processing or PipelineState.Injecting)
            return false;
        // Disarm takes the gate itself, so the old run is ended before this method locks.
        // ForceDisarmed fires after the old run is fully torn down.
        if (_armed)
        {
            Disarm("interrupted_superseded");
            ForceDisarmed?.Invoke();
        }

        lock (_gate)
        {
            _timeline.Clear();
            _steps.Clear();
            _accuracy = null;
            _captured = null;
            // A fresh id per run also names this run's journal file.
            _sessionId = Guid.NewGuid().ToString("N");
            _startedAtUtc = DateTime.UtcNow.ToString("O");
            try
            {
                _journal = DiagnosticSessionJournal.Create(_journalDirectory, _sessionId);
                _journal.Append(new JournalRecord("header", _sessionId, appVersion, 0,
                    JsonSerializer.Serialize(new { startedAtUtc = _startedAtUtc, appVersion })));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The run still works in memory; only crash recovery is lost.
                _logger.LogWarning(ex, "Diagnostic journal could not be created");
                // With no journal, Journal() becomes a no-op through the null-conditional call.
                _journal = null;
            }
            // The clock restarts before the handlers are subscribed, so every event time is
            // measured from arming.
            _clock.Restart();
            _orchestrator = orchestrator;
            _wakeWord = wakeWord;
            orchestrator.StateChanged += OnStateChanged;
            orchestrator.TransactionCompleted += OnTransactionCompleted;
            if (wakeWord != null) wakeWord.WakeWordDetected += OnWakeWordDetected;
            // Set last, inside the gate, so an Add that is waiting on the lock sees a fully
            // initialised run.
            _armed = true;
        }
        return true;
    }

    public void Mark(string name, string? detail = null) => Add("mark", name, detail);

    public void RecordStep(DiagnosticStepResult step)
    {
        lock (_gate)
        {
            if (!_armed) return;
            _steps.Add(step);
            Journal(new JournalRecord("step", step.Step, step.Status, _clock.Elapsed.TotalMilliseconds,
                JsonSerializer.Serialize(step, JsonOpts)));
        }
    }

    /// <summary>
    /// This is not under the gate. It is a plain flag that Disarm also resets.
    /// </summary>
    public void SetSuppressInjection(bool suppress) => SuppressInjection = suppress;

    public void BeginExpectTranscription()
    {
        // Clearing _captured here means a transcription from before Begin is never returned by
        // End.
        lock (_gate) { _expectTranscription = true; _captured = null; }
    }

    /// <summary>Stops capturing and returns the transcription captured since Begin, if any.</summary>
    public string? EndExpectTranscription()
    {
        lock (_gate)
        {
            _expectTranscription = false;
            var text = _captured;
            _captured = null;
            return text;
        }
    }

    public void SetAccuracy(DictationAccuracy accuracy)
    {
        lock (_gate)
        {
            if (!_armed) return;
            _accuracy = accuracy;
            Journal(new JournalRecord("accuracy", null, null, _clock.Elapsed.TotalMilliseconds,
                JsonSerializer.Serialize(accuracy, JsonOpts)));
        }
    }

    /// <summary>Ends the run, deletes its journal (a clean end leaves nothing to recover) and returns the result.</summary>
    public DictationTestResult Disarm(string disposition)
    {
        lock (_gate)
        {
            // Cleared first, so a handler that fires during teardown drops its mark.
            _armed = false;
            SuppressInjection = false;
            _expectTranscription = false;
            if (_orchestrator != null)
            {
                _orchestrator.StateChanged -= OnStateChanged;
                _orchestrator.TransactionCompleted -= OnTransactionCompleted;
            }
            if (_wakeWord != null) _wakeWord.WakeWordDetected -= OnWakeWordDetected;
            _orchestrator = null;
            _wakeWord = null;
            if (_journal != null)
            {
                // The writer is disposed before the delete so the file is closed. A failed delete
                // is only logged.
                _journal.Dispose();
                try { File.Delete(_journal.Path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogDebug(ex, "Could not delete diagnostic journal");
                }
                _journal = null;
            }

            // Copies are taken because the next TryArm clears these lists.
            var timeline = _timeline.ToList();
            return new DictationTestResult
            {
                SessionId = _sessionId,
                StartedAtUtc = _startedAtUtc,
                Outcome = disposition,
                Steps = _steps.ToList(),
                Timeline = timeline,
                Metrics = DictationTestMetricsCalculator.Compute(timeline),
                Accuracy = _accuracy ?? new DictationAccuracy(),
            };
        }
    }

    private void Add(string kind, string name, string? detail)
    {
        // This is a cheap unlocked check. Disarm may run between it and the lock, hence the
        // re-check.
        if (!_armed) return;
        lock (_gate)
        {
            if (!_armed) return;
            var t = _clock.Elapsed.TotalMilliseconds;
            _timeline.Add(new TimelineEvent(name, detail, t));
            Journal(new JournalRecord(kind, name, detail, t, null));
        }
    }

    private void Journal(JournalRecord record)
    {
        // A failed journal write is logged and dropped; the in-memory timeline stays complete.
        try { _journal?.Append(record); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _logger.LogDebug(ex, "Diagnostic journal write failed");
        }
    }

    /// <summary>
    /// This produces names such as "state_listening", which the metrics calculator looks for.
    /// </summary>
    private void OnStateChanged(object? sender, PipelineStateChangedEventArgs e) =>
        Add("event", "state_" + e.NewState.ToString().ToLowerInvariant(), e.ErrorMessage);

    private void OnTransactionCompleted(object? sender, TransactionCompletedEventArgs e)
    {
        lock (_gate)
        {
            // The capture is done under the gate. Add takes the gate again separately afterwards.
            if (_expectTranscription) _captured = e.Record.RawTranscription;
        }
        Add("event", "transaction_completed", null);
    }

    private void OnWakeWordDetected(object? sender, WakeWordDetectedEventArgs e) =>
        Add("event", "wakeword_detected", e.TriggerType.ToString());
}
