namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Each Workspace value mirrors a base state, shown while a workspace adds context; the two lists
/// are kept in the same order.
/// </summary>
public enum TrayIconState
{
    Normal,
    Listening,
    Processing,
    Error,
    NormalWorkspace,
    ListeningWorkspace,
    ProcessingWorkspace,
    ErrorWorkspace
}

/// <summary>
/// Bitflag modifier set recognized by a <see cref="WakeWord.CommandMapping"/>.
/// </summary>
[Flags]
public enum VoiceModifiers
{
    None    = 0,        // no modifiers required
    Control = 1 << 0,   // 0x01
    Shift   = 1 << 1,   // 0x02
    Alt     = 1 << 2,   // 0x04
    /// <summary>
    /// Bit values differ from ModifierKeys, so converting between the two must map each flag, never
    /// cast the number.
    /// </summary>
    Command = 1 << 3,   // 0x08  — Windows Win key / macOS Command
}
