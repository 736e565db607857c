/*
 * Collects a snapshot of audio devices and PortAudio state for diagnostics.
 * PortAudioRawDeviceSource reads device data from PortAudio under the shared PortAudio lock. It
 * turns failures into an empty or partial list, a null version or index -1 instead of throwing.
 * AudioDiagnosticsProvider combines those raw records with the lock-contention counters and last
 * error from PortAudioDiagnostics. It also works out whether the selected input device id resolves
 * to one of the enumerated devices.
 */
using BrasaVik.Abstractions.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Flat copy of the PortAudio device fields the diagnostics report, with the host API already
/// turned into a name.
/// </summary>
internal readonly record struct RawDeviceInfo(
    string Name,
    string HostApi,
    int Index,
    bool IsDefault,
    int SampleRate,
    int InputChannels,
    int OutputChannels);

internal sealed class PortAudioRawDeviceSource(ILogger<PortAudioRawDeviceSource> logger) : IRawAudioDeviceSource
{
    /// <summary>
    /// Null when reading the version text throws.
    /// </summary>
    public string? PortAudioVersion
    {
        get
        {
            try { return PortAudioSharp.PortAudio.VersionInfo.versionText; }
            catch { return null; }
        }
    }

    public IReadOnlyList<RawDeviceInfo> GetDevices()
    {
        var list = new List<RawDeviceInfo>();
        try
        {
            PortAudioLock.ExecuteWithLock(() =>
            {
                int count;
                // If the device count can't be read, the lambda returns before adding anything, so
                // the result is an empty list.
                try { count = PortAudioSharp.PortAudio.DeviceCount; }
                catch { return; }
                // A failed read gives -1, which never equals a loop index, so no device is marked
                // default from that side.
                var defaultInput = SafeRead(() => PortAudioSharp.PortAudio.DefaultInputDevice);
                var defaultOutput = SafeRead(() => PortAudioSharp.PortAudio.DefaultOutputDevice);
                for (var i = 0; i < count; i++)
                {
                    // Devices whose info can't be read are skipped, so Index keeps the PortAudio
                    // index rather than the position in the list.
                    if (!AudioDeviceNaming.TryGetDeviceInfo(i, out var info)) continue;
                    AudioDeviceNaming.TryGetHostApiName(info.hostApi, out var hostApiName);
                    // IsDefault is true for either the default input or the default output;
                    // SampleRate truncates the reported default, e.g. 44100.0 becomes 44100.
                    list.Add(new RawDeviceInfo(
                        Name: info.name ?? string.Empty,
                        HostApi: hostApiName,
                        Index: i,
                        IsDefault: i == defaultInput || i == defaultOutput,
                        SampleRate: (int)info.defaultSampleRate,
                        InputChannels: info.maxInputChannels,
                        OutputChannels: info.maxOutputChannels));
                }
            });
        }
        catch (Exception ex)
        {
            // Devices added before the failure are still returned.
            logger.LogDebug(ex, "Audio diagnostics device enumeration failed");
        }
        return list;
    }

    /// <summary>
    /// Resolution runs under the PortAudio lock; -1 means not resolved, including when resolution
    /// throws.
    /// </summary>
    public int ResolveInputDeviceIndex(string selectedId)
    {
        try
        {
            var resolved = -1;
            PortAudioLock.ExecuteWithLock(() =>
            {
                resolved = AudioDeviceNaming.ResolveInputDeviceIndex(selectedId);
            });
            return resolved;
        }
        catch { return -1; }
    }

    private static int SafeRead(Func<int> read)
    {
        try { return read(); }
        catch { return -1; }
    }
}

internal sealed class AudioDiagnosticsProvider(IRawAudioDeviceSource source) : IAudioDiagnosticsProvider
{
    public AudioDiagnostics Collect(string? selectedDeviceId)
    {
        // The contention figures are read before enumeration, so they describe the state before
        // this call takes the PortAudio lock.
        var contentionCount = PortAudioDiagnostics.ContentionCount;
        var lastContention = PortAudioDiagnostics.LastContentionUtc;

        var raw = source.GetDevices();
        var devices = raw.Select(ToAudioDeviceInfo).ToList();

        string? selectedName = null;
        string? selectedHostApi = null;
        bool selectedFound;

        // No selection means the default device is in use, which counts as found and leaves name
        // and host API null.
        if (string.IsNullOrEmpty(selectedDeviceId))
        {
            selectedFound = true;
        }
        else
        {
            var idx = source.ResolveInputDeviceIndex(selectedDeviceId);
            // The index must both resolve and appear among the enumerated devices; otherwise the
            // raw id is reported as the name, the host API stays null and found is false.
            if (idx >= 0 && raw.Any(d => d.Index == idx))
            {
                var match = raw.First(d => d.Index == idx);
                selectedName = match.Name;
                selectedHostApi = match.HostApi;
                selectedFound = true;
            }
            else
            {
                selectedName = selectedDeviceId;
                selectedFound = false;
            }
        }

        // LastTsUtc uses the round-trip "O" format and is null when no contention time has been
        // recorded.
        return new AudioDiagnostics
        {
            Devices = devices,
            SelectedInputDeviceName = selectedName,
            SelectedInputHostApi = selectedHostApi,
            SelectedDeviceFoundInEnumeration = selectedFound,
            PortAudio = new PortAudioState
            {
                VersionText = source.PortAudioVersion,
                LastError = PortAudioDiagnostics.LastError,
                LockContention = new LockContentionInfo
                {
                    Count = contentionCount,
                    LastTsUtc = lastContention?.ToString("O"),
                },
            },
        };
    }

    /// <summary>
    /// A non-positive sample rate yields an empty SampleRates array instead of a zero entry.
    /// </summary>
    private static AudioDeviceInfo ToAudioDeviceInfo(RawDeviceInfo d) => new()
    {
        Name = d.Name,
        HostApi = d.HostApi,
        Index = d.Index,
        IsDefault = d.IsDefault,
        SampleRates = d.SampleRate > 0 ? new[] { d.SampleRate } : Array.Empty<int>(),
        InputChannels = d.InputChannels,
        OutputChannels = d.OutputChannels,
    };
}
