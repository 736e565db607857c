namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Thrown when a service requires audio input but no input device is available, and
/// no substitute capture source is in play (e.g. System Audio Only mode). Callers
/// like StreamingDictateModeCoordinator treat this as a fatal condition for the
/// active microphone stream and surface a degraded state rather than crashing.
/// </summary>
public sealed class NoAudioInputDeviceException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing catches of that type also catch this.
    /// </summary>
    public NoAudioInputDeviceException()
        : base("No audio input device found.")
    {
    }

    /// <summary>
    /// Custom message keeps the same exception type for callers that catch it specifically.
    /// </summary>
    public NoAudioInputDeviceException(string message)
        : base(message)
    {
    }
}
