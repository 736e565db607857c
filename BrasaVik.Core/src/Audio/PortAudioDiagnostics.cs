using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Static aggregator for PortAudio failures: <see cref="RecordError"/> keeps the
/// last error, <see cref="RecordContention"/> is fed by
/// <see cref="PortAudioLock"/>. Atomic int + lock.
/// </summary>
internal static class PortAudioDiagnostics
{
    private static readonly object Gate = new();
    private static PortAudioLastError? _lastError;
    private static int _contentionCount;
    private static DateTime? _lastContentionUtc;

    /// <summary>
    /// Records are replaced whole under Gate, so readers never see a half-written error.
    /// </summary>
    internal static PortAudioLastError? LastError { get { lock (Gate) return _lastError; } }
    /// <summary>
    /// The counter is only written with Interlocked or Volatile, so reads need no lock.
    /// </summary>
    internal static int ContentionCount => Volatile.Read(ref _contentionCount);
    internal static DateTime? LastContentionUtc { get { lock (Gate) return _lastContentionUtc; } }

    internal static void RecordError(int code, int hostApiType, string? message)
    {
        var last = new PortAudioLastError
        {
            Code = code,
            HostApiType = hostApiType,
            Message = message,
            TsUtc = DateTime.UtcNow.ToString("O")
        };
        lock (Gate) _lastError = last;
    }

    internal static void RecordContention()
    {
        // The count and timestamp are updated separately, so a reader may briefly see a new count
        // with the previous timestamp.
        Interlocked.Increment(ref _contentionCount);
        lock (Gate) _lastContentionUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Test-only reset: the aggregator is static, so tests that record errors
    /// or contention must clear it in their teardown.
    /// </summary>
    internal static void ResetForTests()
    {
        Volatile.Write(ref _contentionCount, 0);
        lock (Gate)
        {
            _lastError = null;
            _lastContentionUtc = null;
        }
    }
}
