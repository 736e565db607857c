namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Exposes system power-state notifications so services like the global hotkey can
/// recover input registration after the user round-trips through suspend/resume.
/// </summary>
public interface ISleepWakeNotifier
{
    /// <summary>Raised once after the system resumes.</summary>
    event EventHandler? SystemWoke;

    /// <summary>
    /// Raised before the system goes to sleep — last opportunity to flush/persist state.
    /// </summary>
    event EventHandler? SystemWillSleep;

    /// <summary>
    /// Raised on screen lock.
    /// </summary>
    event EventHandler? ScreenLocked;

    /// <summary>
    /// Raised on screen unlock. Consumers should re-register input observation here.
    /// </summary>
    event EventHandler? ScreenUnlocked;
}
