namespace BrasaVik.Abstractions.Audio;

public interface IAudioCaptureService : IDisposable
{
    bool IsCapturing { get; }
    /// <summary>
    /// Kept apart from IsCapturing so callers can tell that a start is still opening the device.
    /// </summary>
    bool IsStarting { get; }
    event EventHandler<AudioDataEventArgs>? AudioDataAvailable;
    event EventHandler<AudioLevelEventArgs>? AudioLevelChanged;
    Task<IReadOnlyList<AudioDevice>> GetAvailableDevicesAsync();
    /// <summary>
    /// A null deviceId leaves the choice of device to the implementation.
    /// </summary>
    Task StartCaptureAsync(string? deviceId = null);
    Task StopCaptureAsync();
    Task AbortCaptureAsync();
}
