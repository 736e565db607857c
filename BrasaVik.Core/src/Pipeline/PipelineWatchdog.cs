using BrasaVik.Abstractions.Pipeline;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Pipeline;

/// <summary>
///Backlog 6001006 — per-phase stuck-state watchdog. Tracks entry into a
///pipeline phase + cancels its timer on exit. If the timer fires, raises
///<see cref="IPipelineWatchdog.RecoveryTriggered"/>; <c>HomeViewModel</c>
///resets the overlay to Initializing + surfaces a retry banner. The
///STT-warming bug (warm-up stalls on lock-contended PUT) recurred several
///times before the silent-state watchdog landed — this is the
///root-cause-level belt-and-braces for the same failure class.
///</summary>
public sealed class PipelineWatchdog : IPipelineWatchdog, IDisposable
{
    /// <summary>Default deadlines per phase; phases not listed here fall back to 30 s.</summary>
    private static readonly Dictionary<WatchdogPhase, TimeSpan> DefaultDeadlines = new()
    {
        [WatchdogPhase.OverlayInitializing] = TimeSpan.FromSeconds(8),
        [WatchdogPhase.ModelWarming] = TimeSpan.FromSeconds(90),
        [WatchdogPhase.Refining] = TimeSpan.FromSeconds(10),
        [WatchdogPhase.Cleanup] = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Deadlines come from the per-phase table unless the caller passes an override; a phase
    /// missing from the table gets 30 s, e.g. entering ModelWarming waits 90 s.
    /// </summary>
    private readonly ILogger<PipelineWatchdog> _logger;
    /// <summary>
    /// Holds at most one live timer per phase, and every read or change happens under _lock.
    /// </summary>
    private readonly Dictionary<WatchdogPhase, PhaseState> _activePhases = new();
    private readonly object _lock = new();
    private bool _disposed;

    public event EventHandler<WatchdogRecoveryEventArgs>? RecoveryTriggered;

    public PipelineWatchdog(ILogger<PipelineWatchdog> logger)
    {
        _logger = logger;
    }

    public void NotifyPhaseEntered(WatchdogPhase phase, TimeSpan? deadlineOverride = null)
    {
        // Checked outside the lock, so a call racing with Dispose can still add a phase after the
        // clear.
        if (_disposed)
            return;

        var deadline = deadlineOverride
                       ?? (DefaultDeadlines.GetValueOrDefault(phase, TimeSpan.FromSeconds(30)));

        lock (_lock)
        {
            // If the phase is already active (nested re-entry), cancel the old timer first.
            if (_activePhases.TryGetValue(phase, out var old))
            {
                // Re-entering a phase restarts its deadline from now instead of keeping the older,
                // earlier deadline.
                old.Cts.Cancel();
                old.Cts.Dispose();
                _activePhases.Remove(phase);
            }

            var cts = new CancellationTokenSource();
            var startedAt = DateTime.UtcNow;
            _activePhases[phase] = new PhaseState(cts, startedAt);

            _logger.LogDebug("Watchdog: {Phase} phase entered (deadline={Deadline}s)",
                             phase,
                             deadline.TotalSeconds);

            // Fire-and-forget the deadline timer. If it fires → raise recovery event.
            _ = RunDeadlineAsync(phase, deadline, cts.Token, startedAt);
        }
    }

    public void NotifyPhaseExited(WatchdogPhase phase)
    {
        lock (_lock)
        {
            // An exit for a phase that was never entered, or that already timed out, is ignored.
            if (!_activePhases.TryGetValue(phase, out var state))
                return;

            state.Cts.Cancel();
            state.Cts.Dispose();
            _activePhases.Remove(phase);
            _logger.LogDebug("Watchdog: {Phase} phase exited normally ({Elapsed}ms)",
                             phase,
                             (DateTime.UtcNow - state.StartedAt).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Pending timers are cancelled and their delays end quietly; no recovery event is raised after
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        lock (_lock)
        {
            foreach (var (_, state) in _activePhases)
            {
                state.Cts.Cancel();
                state.Cts.Dispose();
            }
            _activePhases.Clear();
        }
    }

    private async Task RunDeadlineAsync(
        WatchdogPhase  phase,
        TimeSpan       deadline,
        CancellationToken ct,
        DateTime       startedAt)
    {
        try
        {
            await Task.Delay(deadline, ct);
        }
        catch (OperationCanceledException)
        {
            return;             // NotifyPhaseExited racing against timer — safe.
        }

        // Elapsed is measured from phase entry, so it can be a little over the deadline because of
        // scheduling delay.
        var elapsed = DateTime.UtcNow - startedAt;
        _logger.LogWarning("Watchdog: {Phase} phase exceeded deadline ({Deadline}s, actual={Elapsed}s) — triggering recovery",
                           phase,
                           deadline.TotalSeconds,
                           elapsed.TotalSeconds);

        bool removed;
        lock (_lock)
        {
            // Remove succeeds only when this timer still owns the phase; an exit or a re-entry
            // that came in first has already taken the entry out.
            removed = _activePhases.Remove(phase, out var state);
            state?.Cts.Dispose();
        }

        if (!removed)
            return;             // Race: phase exited while we were raising.

        try
        {
            // The handler is invoked outside the lock on a thread-pool thread, so a handler can
            // call Notify methods without deadlocking.
            RecoveryTriggered?.Invoke(this,
                                      new WatchdogRecoveryEventArgs
                                      {
                                          Phase = phase,
                                          Elapsed = elapsed
                                      });
        }
        catch (Exception ex)
        {
            // Handler exceptions are caught and logged, because on a fire-and-forget task they
            // would otherwise go unobserved.
            _logger.LogError(ex, "Watchdog: recovery handler threw for {Phase}", phase);
        }
    }

    private sealed record PhaseState(CancellationTokenSource Cts, DateTime StartedAt);
}
