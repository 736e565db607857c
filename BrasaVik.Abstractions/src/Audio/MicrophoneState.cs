namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// T205 second-pass: WASAPI-measured microphone state shared by Scribe and LSN's quickset preflight surfaces.
/// </summary>
public readonly record struct MicrophoneState(
    MicrophoneAvailability Availability,
    float Volume,
    bool CanAutoFix);
