/*
 * Snapshot record bundling the enumerated devices, the selected input device and nested PortAudio
 * and service state, with every reference property defaulting to a non-null value.
 */
using System;
using System.Collections.Generic;

namespace BrasaVik.Abstractions.Diagnostics;

public sealed record AudioDiagnostics
{
    public IReadOnlyList<AudioDeviceInfo> Devices { get; init; } = Array.Empty<AudioDeviceInfo>();

    public string SelectedInputDeviceName { get; init; } = string.Empty;

    public string SelectedInputHostApi { get; init; } = string.Empty;

    /// <summary>
    /// Set on its own; nothing here checks it against Devices.
    /// </summary>
    public bool SelectedDeviceFoundInEnumeration { get; init; }

    public PortAudioState PortAudio { get; init; } = new();

    public ServiceStates Services { get; init; } = new();
}
