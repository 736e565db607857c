namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// The outcome of one ASR call. AverageLogProbability holds the engine's confidence when it has one.
/// </summary>
public class TranscriptionResult(string text, string? language, TimeSpan duration, float? confidence = null)
{
    public string Text { get; } = text;
    public string? Language { get; } = language;
    public TimeSpan Duration { get; } = duration;
    public float? AverageLogProbability { get; } = confidence;
}
