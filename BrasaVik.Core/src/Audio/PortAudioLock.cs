using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Process-wide PortAudio serialization lock — aliases
/// <see cref="PortAudioInterop.SyncRoot"/>, so every PortAudio user shares
/// the same monitor.
/// </summary>
internal static class PortAudioLock
{
    /// <summary>
    /// The same object as PortAudioInterop.SyncRoot, so code that locks either one excludes the
    /// other.
    /// </summary>
    internal static readonly object Instance = PortAudioInterop.SyncRoot;

    /// <summary>
    /// The most recently started PortAudio teardown, if any.
    /// </summary>
    internal static volatile Task? PendingTeardown;

    internal static void ExecuteWithLock(Action action)
    {
        var acquired = false;
        try
        {
            // Fast path: uncontended.
            if (Monitor.TryEnter(Instance))
            {
                acquired = true;
            }
            else
            {
                // Contention — record before blocking so a hang in the lock-holder is
                // visible from a diag snapshot of the WAITING side.
                PortAudioDiagnostics.RecordContention();
                // The ref overload sets acquired only once the monitor is held, so finally never
                // exits a monitor it does not own.
                Monitor.Enter(Instance, ref acquired);
            }
            action();
        }
        finally
        {
            if (acquired)
                Monitor.Exit(Instance);
        }
    }
}
