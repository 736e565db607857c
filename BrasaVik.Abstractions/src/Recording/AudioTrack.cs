namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// One PCM track. <paramref name="Pcm"/> holds the raw frames;
/// <paramref name="Label"/> is an optional diagnostics tag (e.g. <c>microphone</c>).
/// </summary>
public sealed record AudioTrack(byte[] Pcm, SpeakerOrigin Origin, string? Label);
