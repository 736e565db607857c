/*
 * Lists input devices and the default one, with cache refresh.
 */
using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Abstractions.Services;

public interface IAudioDeviceEnumerator
{
    Task<IReadOnlyList<AudioDevice>> GetInputDevicesAsync();
    Task<AudioDevice?> GetDefaultInputDeviceAsync();
    void RefreshDeviceCache();
    Task<bool> ForceRefreshDeviceCacheAsync();
    /// <summary>
    /// The default body forwards to GetInputDevicesAsync, so implementers may skip it.
    /// </summary>
    Task<IReadOnlyList<AudioDevice>> EnumerateDevicesAsync() => GetInputDevicesAsync();
}
