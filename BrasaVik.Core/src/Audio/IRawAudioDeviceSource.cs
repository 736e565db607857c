/*
 * Lists raw audio devices and maps a selected id to an input device index.
 */
namespace BrasaVik.Core.Audio;

internal interface IRawAudioDeviceSource
{
    string? PortAudioVersion { get; }
    IReadOnlyList<RawDeviceInfo> GetDevices();
    int ResolveInputDeviceIndex(string? selectedId);
}
