namespace BrasaVik.Abstractions.Audio;

public interface IAudioDeviceChangeNotifier
{
    /// <summary>
    /// Carries no device details, so listeners re-query the devices themselves.
    /// </summary>
    event EventHandler? DevicesChanged;
    int ChangeCount { get; }
    DateTime? LastChangeUtc { get; }
}
