namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Payload of <see cref="GlobalHookSupervisor.HookStopped"/>: the fault that stopped the hook's run loop
/// (null when it returned without one) together with <see cref="WillRestart"/> — whether the supervisor
/// will start a fresh listener on its own.
/// </summary>
public sealed record HookStoppedInfo(Exception Fault, bool WillRestart);

/// <summary>
/// The application's policy for keeping the global keyboard listener ALIVE.
///
/// Whenever the listener's run loop stops — by a fault or by a return — the supervisor disposes it and
/// starts a fresh one, but only a bounded number of times in a row: past <see cref="MaxConsecutiveRestarts"/>
/// listening stops for this session. A run that lasted at least <see cref="HealthyRunMs"/> counts as genuine
/// recovery and resets the budget, so a fault days later is not punished for an earlier one. The count is
/// per supervisor; <see cref="Restart"/> clears it.
/// </summary>
public sealed class GlobalHookSupervisor : IDisposable
{
    /// <summary>The consecutive-restart bound; see the class doc. Past it, listening stops for this session.</summary>
    public const int MaxConsecutiveRestarts = 3;

    /// <summary>A run at least this long counts as the restart having worked, and resets the budget.</summary>
    public const int HealthyRunMs = 5000;

    /// <summary>Default bounded wait for a retired listener's run loop to exit on <see cref="Restart"/>.</summary>
    public const int TeardownWaitMs = 5000;

    private readonly Func<ISupervisedHook> _hookFactory;
    private readonly object _lock = new();
    /// <summary>
    /// This gate serializes starters (EnsureRunning, Restart, and the restart a completion
    /// triggers) while _lock guards state only, so the factory and RunAsync run without holding
    /// _lock.
    /// </summary>
    private readonly object _startGate = new();
    private readonly Func<long> _monotonicMs;
    private readonly int _teardownWaitMs;
    private ISupervisedHook? _hook;
    private Task? _hookRun;
    private int _consecutiveFailures;
    private bool _disposed;

    /// <summary>Raised when a listener's run loop stopped, with whether it will be restarted.</summary>
    public event Action<HookStoppedInfo>? HookStopped;

    /// <summary>Raised when disposing a listener failed or its run loop did not exit in time.</summary>
    public event Action<Exception>? HookTeardownFailed;

    public GlobalHookSupervisor(Func<ISupervisedHook> hookFactory, Func<long>? monotonicMs = null, int teardownWaitMs = TeardownWaitMs)
    {
        _hookFactory = hookFactory;
        _monotonicMs = monotonicMs ?? (static () => Environment.TickCount64);
        _teardownWaitMs = teardownWaitMs;
    }

    /// <summary>
    /// Starts a listener if none is running and the supervisor has not been disposed.
    /// </summary>
    public void EnsureRunning()
    {
        lock (_startGate)
        {
            EnsureRunningCore();
        }
    }

    private void EnsureRunningCore()
    {
        while (true)
        {
            ISupervisedHook hook;
            lock (_lock)
            {
                if (_disposed || _hook != null)
                {
                    return;
                }
                // The new hook is claimed inside the lock before it runs, so a second starter sees
                // _hook set and returns instead of creating a duplicate.
                hook = _hookFactory();
                _hook = hook;
            }
            var startedAtMs = _monotonicMs();
            Task run;
            try
            {
                // A synchronous throw from RunAsync counts as a stop like any fault and uses the
                // same budget, so a factory whose hooks always throw loops at most
                // MaxConsecutiveRestarts + 1 times before giving up.
                run = hook.RunAsync();
            }
            catch (Exception ex)
            {
                if (!ReportStopped(hook, ex, startedAtMs))
                {
                    return;
                }
                continue;
            }

            lock (_lock)
            {
                // Between the two locks a Restart or Dispose may have replaced the hook, and a run
                // task that is no longer current must not be stored as if it were.
                if (ReferenceEquals(_hook, hook))
                {
                    _hookRun = run;
                }
            }
            // ExecuteSynchronously can run this on the completing thread; if the run already
            // finished, it runs inline here. EnsureRunning then blocks on _startGate until this
            // call returns and releases it.
            _ = run.ContinueWith(
                t =>
                {
                    if (ReportStopped(hook, t.Exception?.GetBaseException(), startedAtMs))
                    {
                        // This takes _startGate again, so a restart from a completion waits for
                        // any Restart in progress, and that Restart's guard then makes it a no-op.
                        EnsureRunning();
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return;
        }
    }

    /// <summary>
    /// Re-Enroll: disposes the listener, waits (bounded) for its run loop to exit, clears the fault budget
    /// (a user-driven restart starts fresh), and starts a fresh listener. Returns whether a listener is
    /// running afterwards; false also when the supervisor was disposed.
    /// </summary>
    public bool Restart()
    {
        lock (_startGate)
        {
            ISupervisedHook? hook;
            Task? run;
            lock (_lock)
            {
                if (_disposed)
                {
                    return false;
                }
                hook = _hook;
                run = _hookRun;
                _hook = null;
                _hookRun = null;
                // Restart gives the user a full budget, unlike the automatic path, which resets
                // only after a healthy run.
                _consecutiveFailures = 0;
            }
            DisposeHook(hook);
            // The old loop gets up to _teardownWaitMs to exit before a new hook starts, so two
            // listeners are not left running; on timeout the new one starts anyway and
            // HookTeardownFailed reports it.
            WaitForRunLoopExit(run);
            EnsureRunningCore();
            lock (_lock)
            {
                return _hook != null;
            }
        }
    }

    public void Dispose()
    {
        ISupervisedHook? hook;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // Once this is set, no path starts a hook again: EnsureRunningCore, Restart and
            // ReportStopped all check it under _lock.
            _disposed = true;
            hook = _hook;
            _hook = null;
            _hookRun = null;
        }
        DisposeHook(hook);
    }

    private bool ReportStopped(ISupervisedHook hook, Exception? fault, long startedAtMs)
    {
        bool restart;
        lock (_lock)
        {
            // The same guard the start path uses: a completion that lost the race to a Re-Enroll or
            // Dispose may not start a hook over the one now current.
            if (_disposed || !ReferenceEquals(_hook, hook))
            {
                return false;
            }
            _hook = null;
            _hookRun = null;
            // A run of 5000 ms or more resets the count before the check. For example, three quick
            // failures use up the budget, so a fourth quick one stops listening, but a run that
            // lasts 6 s earns three fresh restarts.
            if (_monotonicMs() - startedAtMs >= HealthyRunMs)
            {
                _consecutiveFailures = 0;
            }
            restart = _consecutiveFailures < MaxConsecutiveRestarts;
            if (restart)
            {
                _consecutiveFailures++;
            }
        }
        DisposeHook(hook);
        // Subscribers are called outside the lock and after disposal, so a handler may call back
        // into the supervisor without deadlocking on _lock.
        Raise(HookStopped, new HookStoppedInfo(fault, restart));
        return restart;
    }

    private void WaitForRunLoopExit(Task? run)
    {
        if (run == null)
        {
            return;
        }
        try
        {
            // Wait throws AggregateException when the run faulted; the catch below treats that as
            // a finished loop.
            if (!run.Wait(_teardownWaitMs))
            {
                Raise(HookTeardownFailed, new TimeoutException($"The retired keyboard hook's run loop did not exit within {_teardownWaitMs} ms."));
            }
        }
        catch (Exception)
        {
            // The run loop has exited; how it ended does not matter here.
        }
    }

    private void DisposeHook(ISupervisedHook? hook)
    {
        if (hook == null)
        {
            return;
        }
        try
        {
            hook.Dispose();
        }
        catch (Exception ex)
        {
            Raise(HookTeardownFailed, ex);
        }
    }

    private static void Raise<T>(Action<T>? handler, T arg)
    {
        if (handler == null)
        {
            return;
        }
        try
        {
            // The exception is swallowed on purpose, because a throwing subscriber would otherwise
            // abort a restart in progress.
            handler(arg);
        }
        catch
        {
            // The supervision mechanism must survive a faulting subscriber.
        }
    }
}
