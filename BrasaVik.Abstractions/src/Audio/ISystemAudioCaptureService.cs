namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Capture of the system's output audio (the other side of a meeting), where the platform offers it.
/// </summary>
public interface ISystemAudioCaptureService : IDisposable
{
    bool IsAvailable { get; }
    event EventHandler<SystemAudioDataEventArgs>? AudioDataAvailable;
    Task<bool> StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
}
