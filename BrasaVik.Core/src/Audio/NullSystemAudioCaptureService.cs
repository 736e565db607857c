using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Core.Audio;

/// <summary>
/// No-op <see cref="ISystemAudioCaptureService"/> for platforms where system-audio (loopback)
/// capture is not implemented.
///
/// <para>
/// Behaviour: <see cref="IsAvailable"/> is <c>false</c>, <see cref="StartAsync"/> returns
/// <c>false</c> immediately, <see cref="StopAsync"/> is a no-op,
/// <see cref="AudioDataAvailable"/> is never raised. Caller is expected to gate UI affordances
/// on <see cref="IsAvailable"/>.
/// </para>
/// </summary>
public sealed class NullSystemAudioCaptureService : ISystemAudioCaptureService
{
    /// <summary>
    /// Always false, so callers checking it never reach StartAsync expecting audio.
    /// </summary>
    public bool IsAvailable => false;

    /// <inheritdoc />
    public Task<bool> StartAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <inheritdoc />
    public Task StopAsync() => Task.CompletedTask;

    /// <inheritdoc />
    public event EventHandler<SystemAudioDataEventArgs>? AudioDataAvailable
    {
        // Handlers are discarded instead of stored, so subscribing holds no reference to the
        // subscriber and the event can never fire.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
