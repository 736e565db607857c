namespace BrasaVik.Abstractions.WakeWord;

public enum WakeWordTriggerType
{
    Wake,
    Finish,
    Cancel,
    /// <summary>
    /// The trigger values that use CommandText are marked below; for the others it is not read.
    /// </summary>
    StopCutoff,
    /// <summary>
    /// A voice command matched. The CommandText property holds the resolved command.
    /// </summary>
    Command,
    /// <summary>
    /// Activates single-command mode.
    /// </summary>
    CommandModeActivate,
    /// <summary>
    /// A low-confidence verification result needs user confirmation.
    /// Carries the candidate phrase in <see cref="WakeWordDetectedEventArgs.CommandText"/>.
    /// </summary>
    QuickConfirm,
    /// <summary>
    /// A command phrase fired during an injection and was refused.
    /// Carries the suppressed phrase in <see cref="WakeWordDetectedEventArgs.CommandText"/>.
    /// </summary>
    InjectionStopped
}
