namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Settings for the pre-STT audio processing applied to the captured audio before transcription.
/// </summary>
public class AudioProcessingSettings
{
    /// <summary>
    /// Whether the low-pass filter step runs.
    /// </summary>
    public bool LowpassFilterEnabled { get; set; } = true;

    /// <summary>Whether the DeepFilterNet noise-suppression step runs.</summary>
    public bool DeepFilterEnabled { get; set; } = true;

    /// <summary>
    /// DeepFilterNet's suppression strength 0–1 (default 0.75). Lower = gentler suppression,
    /// preserving more of the original signal; higher = harsher suppression, more aggressive cleanup.
    /// </summary>
    public float DeepFilterStrength { get; set; } = 0.75f;
}
