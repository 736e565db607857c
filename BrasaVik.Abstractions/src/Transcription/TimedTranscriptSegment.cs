namespace BrasaVik.Abstractions.Transcription;

/// <summary>One transcribed segment with its time window.</summary>
public sealed record TimedTranscriptSegment(double StartMs, double EndMs, string Text, float Probability, string? Language = null, float NoSpeechProbability = 0);
