/*
 * Counts open streams process-wide with an atomic counter. Each RegisterOpenStream call needs a
 * matching UnregisterOpenStream, or HasOpenStreams stays true. SyncRoot is a shared lock object.
 */
namespace BrasaVik.Abstractions.Audio;

public static class PortAudioInterop
{
    public static readonly object SyncRoot = new();

    private static int _openStreamCount = 0;

    public static bool HasOpenStreams => Volatile.Read(ref _openStreamCount) > 0;

    public static void RegisterOpenStream() => Interlocked.Increment(ref _openStreamCount);
    public static void UnregisterOpenStream() => Interlocked.Decrement(ref _openStreamCount);
}
