/*
 * Phases a watchdog can track. Callers report entering and leaving each phase, optionally with a
 * custom deadline, and recovery is announced through an event.
 */
namespace BrasaVik.Abstractions.Pipeline;

public enum WatchdogPhase
{
    Startup,
    Processing,
    Injecting,
    OverlayOrphan,
    OverlayInitializing,
    ModelWarming,
    Refining,
    Cleanup,
    Recording,
    Delivery,
    CopyMode,
    OverlayVisible
}

public interface IPipelineWatchdog : IDisposable
{
    void NotifyPhaseEntered(WatchdogPhase phase, TimeSpan? deadlineOverride = null);
    void NotifyPhaseExited(WatchdogPhase phase);
    event EventHandler<WatchdogRecoveryEventArgs> RecoveryTriggered;
}
