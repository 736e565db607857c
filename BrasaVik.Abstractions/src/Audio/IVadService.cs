namespace BrasaVik.Abstractions.Audio;

public interface IVadService : IDisposable
{
    void ProcessAudioFrame(ReadOnlySpan<float> samples);
    void Reset();

    /// <summary>
    /// T718: clear speech-detection state without resetting the
    /// breath-cluster noise tracker. Between-speech calls use this so the
    /// tracker keeps its accumulated samples instead of being stranded at
    /// the default noise floor — the mechanism that left drag-capture
    /// tails untrimmed (T699) and end-of-press tails not capped (T718).
    /// No-op for services without a tracker.
    /// </summary>
    void ResetDetectionState() => Reset();

    event EventHandler<VadStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Calibration values are only meaningful once IsCalibrated is true.
    /// </summary>
    float CalibratedGain { get; }
    float CalibratedNoiseRms { get; }
    bool IsCalibrated { get; }
    bool IsModelLoaded { get; }
    bool BypassGain { get; set; }
    /// <summary>
    /// Null means no override of the gain ceiling.
    /// </summary>
    float? MaxGainOverride { get; set; }
    int CalibrationDelayFrames { get; set; }
}
