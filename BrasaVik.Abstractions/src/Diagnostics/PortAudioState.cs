/*
 * Groups PortAudio version text with nested last-error and lock-contention records, each
 * defaulting to a new instance.
 */
namespace BrasaVik.Abstractions.Diagnostics;

public sealed record PortAudioState
{
    public string VersionText { get; init; } = string.Empty;

    public PortAudioLastError LastError { get; init; } = new();

    public LockContentionInfo LockContention { get; init; } = new();
}
