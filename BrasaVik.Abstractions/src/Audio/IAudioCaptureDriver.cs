namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Low-level microphone driver behind the capture service: delivers 16 kHz mono PCM16 and RMS levels.
/// </summary>
public interface IAudioCaptureDriver : IDisposable
{
    bool IsCapturing { get; }
    bool IsStarting { get; }
    Task StartAsync(string? deviceId, Action<ReadOnlyMemory<byte>, TimeSpan> onData, Action<float> onLevel, CancellationToken cancellationToken);
    Task StopAsync();
    Task AbortAsync();
}
