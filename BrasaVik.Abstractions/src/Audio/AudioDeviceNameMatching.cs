namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Pure helper logic for matching saved audio device names against the current
/// enumeration across host APIs (MME / DirectSound / WASAPI / WDM-KS). Hoisting
/// this into Abstractions so the cross-host-API matching contract is
/// deterministic and unit-testable without spinning up PortAudio.
/// </summary>
/// <remarks>
/// PortAudio exposes the same physical microphone through several host APIs.
/// Each gets its own entry in <c>Pa_GetDeviceInfo</c> with the host API name
/// appended to the device name (e.g. "Microphone (Realtek)", "Microphone
/// (Realtek) (MME)", "Microphone (Realtek) (WASAPI)"). Matches need to be
/// fuzzy: a saved name "Microphone (Realtek)" has to bind to whichever entry
/// is currently enumerated, regardless of host API. Ranking matches MME &gt;
/// DirectSound &gt; WASAPI; WDM-KS is excluded by default because WDM-KS rejects
/// the arbitrary sample rates that SileroVAD-UI / Scribe / QuickMic need.
/// </remarks>
public static class AudioDeviceNameMatching
{
    /// <summary>PaHostApiTypeId — DirectSound.</summary>
    public const int PaHostApiTypeDirectSound = 1;

    /// <summary>PaHostApiTypeId — MME.</summary>
    public const int PaHostApiTypeMme = 2;

    /// <summary>PaHostApiTypeId — WDM Kernel Streaming.</summary>
    public const int PaHostApiTypeWdmks = 11;

    /// <summary>PaHostApiTypeId — WASAPI.</summary>
    public const int PaHostApiTypeWasapi = 13;

    /// <summary>
    /// Older builds appended these host-API names to device names when
    /// enumerating across MME / DirectSound / WASAPI. T738 replaces the display
    /// contract with primary name + badge; stripping remains for saved settings
    /// and legacy tests.
    /// </summary>
    private static readonly string[] LegacyHostApiSuffixes =
        [" (MME)", " (WASAPI)", " (DirectSound)"];

    /// <summary>
    /// T734: legacy mapper / capture-driver endpoints that do not correspond to a
    /// real capture device. Mark those entries as pseudo so the
    /// dropdown hides them and <see cref="SelectUsableInputDevice"/> skips
    /// them entirely.
    /// </summary>
    private static readonly string[] PseudoInputDeviceNames =
    [
        "Microsoft Sound Mapper - Input",
        "Primary Sound Capture Driver",
    ];

    /// <summary>
    /// Strips a known host-API suffix from a PortAudio device name. Returns the
    /// input unchanged for unknown names so the contract is idempotent.
    /// </summary>
    public static string StripHostApiSuffix(string name)
    {
        // Only the first matching suffix is removed, so a name carrying two suffixes keeps the
        // inner one; the list order decides which.
        foreach (var suffix in LegacyHostApiSuffixes)
        {
            // Ordinal and case-sensitive: " (mme)" is not stripped.
            if (name.EndsWith(suffix, StringComparison.Ordinal))
                return name[..^suffix.Length];
        }
        return name;
    }

    /// <summary>
    /// Returns true if the device name is one of the legacy capture-driver
    /// placeholders ("Microsoft Sound Mapper - Input", "Primary Sound Capture
    /// Driver") that exist for backward compatibility with the old WinMM API
    /// and route through whatever the OS picks.
    /// </summary>
    public static bool IsPseudoInputDevice(string name)
    {
        // Exact ordinal match, so a placeholder name with a host-API suffix or different casing is
        // not treated as pseudo.
        return Array.Exists(PseudoInputDeviceNames, p => string.Equals(p, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when <paramref name="hostApiType"/> is one of the host APIs we
    /// refuse to bind to. WDM-KS is rejected by default because it locks the
    /// driver to a fixed sample-rate set and rejects the arbitrary 48kHz /
    /// 44.1kHz / mono configurations the downstream pipeline requires.
    /// </summary>
    public static bool IsExcludedHostApiType(int hostApiType)
    {
        // Only WDM-KS is excluded; unknown host API types stay eligible and just rank last.
        return hostApiType == PaHostApiTypeWdmks;
    }

    /// <summary>
    /// Ranks an input host API for default/fallback selection. Lower is better:
    /// MME is preferred, then DirectSound, then WASAPI; everything else ranks last.
    /// </summary>
    public static int RankForHostApiType(int hostApiType)
    {
        return hostApiType switch
        {
            PaHostApiTypeMme => 0,
            PaHostApiTypeDirectSound => 1,
            PaHostApiTypeWasapi => 2,
            _ => 3, // WDM-KS and unknown — last resort, callers should exclude entirely
        };
    }

    /// <summary>
    /// T099: True when the device is a usable PortAudio capture endpoint that
    /// should be eligible for default/fallback selection.
    /// </summary>
    public static bool IsUsableInputDevice(in InputDeviceCandidate device)
    {
        // A device must pass all three tests; output-only endpoints (zero input channels) fail the
        // first.
        return device.MaxInputChannels > 0
            && !IsExcludedHostApiType(device.HostApiType)
            && !IsPseudoInputDevice(device.Name);
    }

    /// <summary>
    /// Picks the index of a usable capture device for default/fallback selection.
    /// If <paramref name="preferredIndex"/> matches a usable entry, it wins;
    /// otherwise the lowest-ranked usable capture device is selected. Returns
    /// <c>-1</c> when no capture device is usable.
    /// </summary>
    public static int SelectUsableInputDevice(
        IReadOnlyList<InputDeviceCandidate> devices,
        int preferredIndex)
    {
        // -1 doubles as the "nothing chosen yet" marker and the "no usable device" result.
        var bestIndex = -1;
        var bestRank = int.MaxValue;

        foreach (var d in devices)
        {
            // The preferred index is honoured only if that entry is itself usable; an unusable
            // preferred device falls through to ranking.
            if (!IsUsableInputDevice(in d))
                continue;

            // Returns at once, even if a better-ranked device appears later in the list.
            if (d.Index == preferredIndex)
                return d.Index;

            var rank = RankForHostApiType(d.HostApiType);
            // Ties on rank go to the lower index, so the result does not depend on list order.
            // Example: MME at 7 and MME at 3 picks 3; DirectSound at 1 still loses to MME at 7.
            if (bestIndex < 0 || rank < bestRank || (rank == bestRank && d.Index < bestIndex))
            {
                bestIndex = d.Index;
                bestRank = rank;
            }
        }

        // Empty or all-unusable input yields -1.
        return bestIndex;
    }

    /// <summary>Minimal PortAudio device row for host-agnostic fallback selection.</summary>
    public readonly record struct InputDeviceCandidate(
        int Index,
        string Name,
        int HostApiType,
        int MaxInputChannels);
}
