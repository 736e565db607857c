using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Pure selection rules for which enumerated input device is "active". Kept
/// dependency-free so the rules are testable on their own.
/// </summary>
public static class AudioDeviceSelection
{
    /// <summary>
    /// Resolves which device is currently selected. Precedence, in order:
    /// (1) the persisted selection, if its ID matches a device enumerated this session;
    /// (2) the device reported as default;
    /// (3) the first available device.
    /// </summary>
    /// <returns>The active device, or <c>null</c> when <paramref name="devices"/> is empty.</returns>
    public static AudioDevice? ResolveActiveDevice(IReadOnlyList<AudioDevice> devices, string? selectedId)
    {
        // An empty list returns null even when a selected ID is given.
        if (devices.Count == 0)
        {
            return null;
        }

        // A saved ID that is not enumerated this session is ignored rather than failing, and
        // matching is exact and case-sensitive.
        var active = selectedId != null ? devices.FirstOrDefault(d => d.Id == selectedId) : null;
        // When several devices are flagged default, the first in list order wins.
        return active ?? devices.FirstOrDefault(d => d.IsDefault) ?? devices[0];
    }
}
