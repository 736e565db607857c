namespace BrasaVik.Abstractions.Audio;

public interface IAudioInputVolumeService
{
    /// <summary>
    /// Follows the Try pattern: false reports that the volume was not set.
    /// </summary>
    bool TrySetInputVolume(string deviceName, float volume);
}
