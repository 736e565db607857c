/*
 * Immutable description of one audio device; strings default to empty and the sample-rate list to
 * an empty array, so an unset instance holds no nulls.
 */
using System;
using System.Collections.Generic;

namespace BrasaVik.Abstractions.Diagnostics;

public sealed record AudioDeviceInfo
{
    public string Name { get; init; } = string.Empty;

    public string HostApi { get; init; } = string.Empty;

    public int Index { get; init; }

    public bool IsDefault { get; init; }

    public IReadOnlyList<int> SampleRates { get; init; } = Array.Empty<int>();

    public int InputChannels { get; init; }

    public int OutputChannels { get; init; }
}
