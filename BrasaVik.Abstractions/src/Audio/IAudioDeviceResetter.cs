namespace BrasaVik.Abstractions.Audio;

public interface IAudioDeviceResetter
{
    /// <summary>
    /// Keyed by device name. PortAudioCaptureDriver calls it when capture stalls, between closing
    /// and reopening the stream.
    /// </summary>
    bool TryResetDevice(string deviceName);
    DateTime? LastResetUtc { get; }
    string? LastResetDeviceId { get; }
    bool? LastResetSuccess { get; }
}
