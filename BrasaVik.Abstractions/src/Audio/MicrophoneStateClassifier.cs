namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// T205 second-pass: pure thresholds and classification for microphone WASAPI reads (testable without Windows interop in
/// Abstractions). T213 reuses the same for the LSN and Scribe quickset checklists.
/// </summary>
public static class MicrophoneStateClassifier
{
    /// <summary>
    /// Below this combined volume (OS slider times software level, linear 0–1), the check shows an amber ⚠.
    /// </summary>
    public const float MinUsableVolume = 0.05f;

    /// <summary>
    /// Combined RMS on the endpoint meter above this counts as "signal present" for T213 inference.
    /// Calmer than VAD speech thresholds so Auto-raise volume can rescue a quiet mic without an immediate hard fail.
    /// </summary>
    public const float InferenceSilenceRms = 0.005f;

    /// <summary>
    /// T213: re-verifications on the same check row while RMS stays below the silence threshold; the other checks keep running.
    /// </summary>
    public const int InferenceStrikes = 2;

    /// <summary>
    /// Mute takes priority over volume. A negative volume means the read failed. Example: (false,
    /// 0.02) gives VolumeTooLow, (null, 0.5) gives Unknown, (null, 0.02) still gives VolumeTooLow.
    /// </summary>
    public static MicrophoneAvailability Classify(bool? muted, float volume)
    {
        if (muted == true)
            return MicrophoneAvailability.Muted;

        // Zero counts as a valid reading, so 0 volume classifies as VolumeTooLow, not Unknown.
        var volumeAvailable = volume >= 0f;
        if (volumeAvailable && volume < MinUsableVolume)
            return MicrophoneAvailability.VolumeTooLow;

        // Reached only when not muted and volume is usable or unreadable; any missing reading
        // blocks Ok.
        if (muted == null || !volumeAvailable)
            return MicrophoneAvailability.Unknown;

        return MicrophoneAvailability.Ok;
    }
}
