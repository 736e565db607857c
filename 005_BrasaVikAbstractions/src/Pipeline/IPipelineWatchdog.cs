namespace BrasaVik.Abstractions.Pipeline;

/// <summary>
/// Pipeline phases the watchdog tracks for deadlines.
/// </summary>
public enum WatchdogPhase
{
    Startup,
    Processing,
    Injecting,
    OverlayOrphan
}

/// <summary>
/// Every NotifyPhaseEntered should be paired with NotifyPhaseExited for the same phase;
/// RecoveryTriggered fires otherwise.
/// </summary>
public interface IPipelineWatchdog : IDisposable
{
    void NotifyPhaseEntered(WatchdogPhase phase, TimeSpan? deadlineOverride = null);
    void NotifyPhaseExited(WatchdogPhase phase);
    event EventHandler<WatchdogRecoveryEventArgs> RecoveryTriggered;
}
