namespace BrasaVik.Abstractions.Transcription;

/// <summary>
/// Raw PCM bytes; SampleRate and Channels are needed to interpret them.
/// </summary>
public sealed record DecodedAudio(byte[] Pcm, int SampleRate, int Channels);

/// <summary>What <c>ffprobe</c> learned about a piece of media.</summary>
public sealed record MediaProbeResult(bool HasAudio, TimeSpan Duration, string FormatName);
