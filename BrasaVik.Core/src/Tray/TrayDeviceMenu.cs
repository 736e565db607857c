using BrasaVik.Abstractions.Audio;
using BrasaVik.Core.Audio;

namespace BrasaVik.Core.Tray;

/// <summary>One row in the tray’s input-device submenu (display + selection id).</summary>
public readonly record struct TrayDeviceEntry(string Id, string Name, bool IsActive);

/// <summary>Snapshot of the device submenu contents and current selection.</summary>
public sealed class TrayDeviceMenuModel
{
    public required IReadOnlyList<TrayDeviceEntry> Entries { get; init; }
    public string? ActiveDeviceId { get; init; }
    public string? ActiveDeviceName { get; init; }
    public bool HasDevices => Entries.Count > 0;
}

/// <summary>Builds tray submenu models from <see cref="AudioDevice"/> lists without WinRT types.</summary>
public static class TrayDeviceMenu
{
    public static TrayDeviceMenuModel Build(
        IReadOnlyList<AudioDevice> devices,
        string? selectedDeviceId)
    {
        ArgumentNullException.ThrowIfNull(devices);

        // With no devices, ActiveDeviceId and ActiveDeviceName stay null and HasDevices is false.
        if (devices.Count == 0)
        {
            return new TrayDeviceMenuModel
            {
                Entries = [],
            };
        }

        var active = AudioDeviceSelection.ResolveActiveDevice(devices, selectedDeviceId);
        var activeId = active?.Id;

        var entries = new List<TrayDeviceEntry>(devices.Count);
        foreach (var device in devices)
            entries.Add(new TrayDeviceEntry(device.Id, device.Name, device.Id == activeId));

        return new TrayDeviceMenuModel
        {
            Entries = entries,
            ActiveDeviceId = activeId,
            ActiveDeviceName = active?.Name,
        };
    }
}
