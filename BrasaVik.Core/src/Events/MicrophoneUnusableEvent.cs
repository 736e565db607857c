using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Core.Events;

/// <summary>
/// Fired when a recording or live-preview attempt is aborted because the microphone can't capture audio.
/// </summary>
public sealed record MicrophoneUnusableEvent(
    MicrophoneAvailability Availability,
    string? DeviceName,
    AudioInputUnavailableSource Source,
    bool CanAutoFix);
