/*
 * Event-argument types carrying captured PCM bytes with a timestamp, a float level, and
 * speech-detected state with its probability. Every property is required and init-only, so each
 * must be set at construction.
 */
namespace BrasaVik.Abstractions.Audio;

public class AudioDataEventArgs : EventArgs
{
    public required ReadOnlyMemory<byte> PcmData { get; init; }
    public required TimeSpan Timestamp { get; init; }
}

public class AudioLevelEventArgs : EventArgs
{
    public required float Level { get; init; }
}

public class VadStateChangedEventArgs : EventArgs
{
    public required bool IsSpeechDetected { get; init; }
    public required float Probability { get; init; }
}

public sealed class SystemAudioDataEventArgs : EventArgs
{
    public required ReadOnlyMemory<byte> Pcm { get; init; }
    public required TimeSpan Timestamp { get; init; }
}
