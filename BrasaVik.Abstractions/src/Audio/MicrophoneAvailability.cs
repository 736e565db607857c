namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Whether the microphone can be used for capture, and if not, why.
/// </summary>
public enum MicrophoneAvailability
{
    Unknown,
    Ok,
    Muted,
    VolumeTooLow,
    MuteBlocked,
    LevelBlocked,
    CaptureUnusable,
    DeviceMissingOrUnresolvable,
    FixApplied
}
