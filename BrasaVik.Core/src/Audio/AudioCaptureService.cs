using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Captures audio from an input device via an <see cref="IAudioCaptureDriver"/> and raises
/// events with the captured data. When no driver is registered, it logs a warning and
/// produces no audio.
/// </summary>
public class AudioCaptureService : IAudioCaptureService
{
    private readonly ILogger<AudioCaptureService> _logger;
    private readonly IAudioCaptureDriver? _driver;
    private bool _isCapturing;
    private CancellationTokenSource? _captureCts;

    public bool IsCapturing => _isCapturing;

    public bool IsStarting => _driver?.IsStarting ?? false;

    public event EventHandler<AudioDataEventArgs>? AudioDataAvailable;
    public event EventHandler<AudioLevelEventArgs>? AudioLevelChanged;

    public AudioCaptureService(ILogger<AudioCaptureService> logger, IAudioCaptureDriver? driver = null)
    {
        _logger = logger;
        _driver = driver;
    }

    public Task<IReadOnlyList<AudioDevice>> GetAvailableDevicesAsync()
    {
        // Only a single default device is reported.
        var devices = new List<AudioDevice>
        {
            new("default", "Default Microphone", IsDefault: true)
        };
        return Task.FromResult<IReadOnlyList<AudioDevice>>(devices);
    }

    public async Task StartCaptureAsync(string? deviceId = null)
    {
        // IsStarting comes from the driver and can be true before this service's own flag is set.
        if (_isCapturing || IsStarting)
        {
            throw new InvalidOperationException("Audio capture is already in progress.");
        }

        var captureCts = new CancellationTokenSource();
        // The source is also kept in a local so that this call keeps the token it started with
        // after Stop or Abort clears the field.
        _captureCts = captureCts;
        var cancellationToken = captureCts.Token;
        // The flag is set before awaiting the driver so that a second start during the await is
        // refused.
        _isCapturing = true;

        if (_driver != null)
        {
            try
            {
                await _driver.StartAsync(deviceId, PushAudioData, PushAudioLevel, cancellationToken);

                // StopCaptureAsync can finish while the driver start call is still underway.
                // Do not let that late stop flip state back to capturing.
                cancellationToken.ThrowIfCancellationRequested();
                // Abort clears the flag without cancelling anything else first, so the flag is
                // checked separately from the token.
                if (!_isCapturing)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                _logger.LogInformation("Audio capture started on device: {DeviceId}", deviceId ?? "default");
            }
            catch (OperationCanceledException)
            {
                // Every failure path clears the flag so that a later start is not refused.
                _isCapturing = false;
                _logger.LogInformation("Audio capture start cancelled for device: {DeviceId}", deviceId ?? "default");
                throw;
            }
            catch (NoAudioInputDeviceException)
            {
                // A missing input device is an expected state: roll back and rethrow
                // without logging it as an error.
                _isCapturing = false;
                throw;
            }
            catch (Exception ex)
            {
                _isCapturing = false;
                _logger.LogError(ex, "Failed to start audio capture driver");
                throw;
            }
        }
        else
        {
            _logger.LogWarning("No audio capture driver registered; capture events will not fire");
        }
    }

    public async Task StopCaptureAsync()
    {
        // It still proceeds when only the driver reports capturing, so that a driver left running
        // is stopped.
        if (!_isCapturing && _driver?.IsCapturing != true)
        {
            return;
        }

        // Cancelling first makes any start still awaiting the driver see cancellation and roll
        // back.
        _captureCts?.Cancel();
        _captureCts?.Dispose();
        _captureCts = null;

        if (_driver != null)
        {
            try
            {
                await _driver.StopAsync();
            }
            catch (Exception ex)
            {
                // Stop errors are logged and swallowed so that the flag below is always cleared.
                _logger.LogError(ex, "Error stopping audio capture driver");
            }
        }

        _isCapturing = false;
        _logger.LogInformation("Audio capture stopped");
    }

    public async Task AbortCaptureAsync()
    {
        // Unlike stop, abort also acts while the driver is still starting.
        if (!_isCapturing && !IsStarting && _driver?.IsCapturing != true)
        {
            return;
        }

        // The flag is cleared before cancelling so that a start in flight fails the not-capturing
        // check.
        _isCapturing = false;
        _captureCts?.Cancel();
        _captureCts?.Dispose();
        _captureCts = null;

        if (_driver != null)
        {
            try
            {
                await _driver.AbortAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error aborting audio capture driver");
            }
        }

        _logger.LogInformation("Audio capture aborted");
    }

    /// <summary>
    /// Called by the audio driver to push captured audio data.
    /// </summary>
    public void PushAudioData(ReadOnlyMemory<byte> pcmData, TimeSpan timestamp)
    {
        AudioDataAvailable?.Invoke(this, new AudioDataEventArgs
        {
            PcmData = pcmData,
            Timestamp = timestamp
        });
    }

    /// <summary>
    /// Called by the audio driver to push computed audio level.
    /// </summary>
    public void PushAudioLevel(float level)
    {
        // Levels from the driver are clamped to the range 0 to 1 before listeners see them.
        AudioLevelChanged?.Invoke(this, new AudioLevelEventArgs
        {
            Level = Math.Clamp(level, 0f, 1f)
        });
    }

    public void Dispose()
    {
        // Dispose does not await the driver. It cancels and then hands cleanup to the driver's
        // Dispose.
        _captureCts?.Cancel();
        _captureCts?.Dispose();
        _isCapturing = false;
        _driver?.Dispose();
    }
}

/// <summary>
/// Helpers for resolving persisted device IDs against PortAudio's flattened device
/// list, where the same physical microphone can appear once per host API with no
/// shared stable key — just the display name, which MME truncates to 31 characters.
/// </summary>
internal static class AudioDeviceNaming
{
    /// <summary>
    /// Names longer than this limit are the ones MME reports truncated.
    /// </summary>
    private const int MmeNameLimit = 31;

    [DllImport("portaudio", EntryPoint = "Pa_GetHostApiInfo")]
    private static extern nint Pa_GetHostApiInfo(int hostApi);

    [DllImport("portaudio", EntryPoint = "Pa_GetDeviceInfo")]
    private static extern nint Pa_GetDeviceInfo(int device);

    /// <summary>
    /// Resolves a persisted device ID to a PortAudio device index.
    ///
    /// Accepts, in order:
    /// 1. A numeric index — used directly when it is still a usable input device.
    /// 2. An exact match against a grouped display name.
    /// 3. A truncation-aware prefix match against grouped display names.
    /// 4. A final substring match against raw device names.
    /// Returns -1 when nothing matches.
    /// </summary>
    public static int ResolveInputDeviceIndex(string? deviceId, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return -1;
        }

        var count = PortAudioSharp.PortAudio.DeviceCount;

        // (1) Numeric index, validated to still be an input device.
        if (int.TryParse(deviceId, out var numeric) &&
            numeric >= 0 && numeric < count &&
            TryGetDeviceInfo(numeric, out var numericInfo) &&
            numericInfo.maxInputChannels > 0 &&
            !IsExcludedInputHostApi(numericInfo.hostApi) &&
            !IsPseudoInputDevice(numericInfo.name))
        {
            // A numeric ID wins only if the index still points to a usable input. Otherwise the
            // string falls through to the name matching below.
            return numeric;
        }

        // Build the full input-device list (raw names), then group to find the
        // representative for each display name.
        var inputDevices = new List<(int Index, string Name, int HostApiRank)>();
        for (var i = 0; i < count; i++)
        {
            if (TryGetDeviceInfo(i, out var info) &&
                info.maxInputChannels > 0 &&
                !IsExcludedInputHostApi(info.hostApi) &&
                !IsPseudoInputDevice(info.name))
            {
                inputDevices.Add((i, info.name, HostApiPreferenceRank(info.hostApi)));
            }
        }

        // Grouping joins truncated and full names, so a device listed under several host APIs maps
        // to one preferred index.
        var groups = GroupInputDevices(inputDevices);

        // (2) Exact display-name match.
        foreach (var group in groups)
        {
            if (string.Equals(group.DisplayName, deviceId, StringComparison.Ordinal))
            {
                logger?.LogInformation(
                    "Resolved audio device by name: [{Index}] {Name}",
                    group.RepresentativeIndex, group.DisplayName);
                return group.RepresentativeIndex;
            }
        }

        // (3) Truncation-aware prefix match: treat either name as a match if one is a
        // prefix of the other, provided exactly one group matches.
        var stripped = StripHostApiSuffix(deviceId);
        var prefixMatches = groups
            .Where(g => g.DisplayName.StartsWith(stripped, StringComparison.Ordinal) ||
                        stripped.StartsWith(g.DisplayName, StringComparison.Ordinal))
            .ToList();

        // Zero or several matches are ambiguous and fall through to the substring search instead
        // of guessing.
        if (prefixMatches.Count == 1)
        {
            var match = prefixMatches[0];
            logger?.LogInformation(
                "Resolved audio device by truncation-aware match: [{Index}] {Name}",
                match.RepresentativeIndex, match.DisplayName);
            return match.RepresentativeIndex;
        }

        // (4) Last-resort substring match against raw device names.
        for (var i = 0; i < count; i++)
        {
            // The substring test ignores case and returns the first raw index in enumeration
            // order, not the representative of a group.
            if (TryGetDeviceInfo(i, out var info2) &&
                info2.maxInputChannels > 0 &&
                !IsExcludedInputHostApi(info2.hostApi) &&
                !IsPseudoInputDevice(info2.name) &&
                info2.name.Contains(deviceId, StringComparison.OrdinalIgnoreCase))
            {
                logger?.LogInformation("Resolved audio device by substring: [{Index}] {Name}", i, info2.name);
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Groups raw input devices (given as (index, raw name, host API rank)) by
    /// display name, preferring the lowest-ranked host API per display name.
    /// Tie-breaks by lowest index. Pure — takes data, not PortAudio state, so it
    /// can be unit-tested without a live audio stack.
    /// </summary>
    public static List<InputDeviceGroup> GroupInputDevices(IReadOnlyList<(int Index, string Name, int HostApiRank)> inputDevices)
    {
        var trueNames = BuildCanonicalNameMap(inputDevices.Select(d => d.Name));
        var groups = new Dictionary<string, (int Index, int Rank)>(StringComparer.Ordinal);
        foreach (var (index, name, rank) in inputDevices)
        {
            var displayName = trueNames[name];
            // Example: rank 0 at index 4 replaces rank 1 at index 2. At equal rank the lower index
            // is kept.
            if (!groups.TryGetValue(displayName, out var existing) ||
                rank < existing.Rank ||
                (rank == existing.Rank && index < existing.Index))
            {
                groups[displayName] = (index, rank);
            }
        }

        return groups
            .Select(kv => new InputDeviceGroup(RepresentativeIndex: kv.Value.Index, DisplayName: kv.Key))
            .OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps each distinct raw name to its canonical name: the single longest name that
    /// extends it, when there is exactly one; otherwise the name itself. This lets an
    /// MME-truncated name join the untruncated name reported by another host API.
    /// </summary>
    public static Dictionary<string, string> BuildCanonicalNameMap(IEnumerable<string> names)
    {
        var distinct = names.Distinct(StringComparer.Ordinal).ToList();

        // Names that no other distinct name strictly extends.
        var nonExtensions = distinct
            .Where(n => !distinct.Any(o => o.Length > n.Length && o.StartsWith(n, StringComparison.Ordinal)))
            .ToList();

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in distinct)
        {
            var candidates = nonExtensions
                .Where(m => m.Length >= name.Length && m.StartsWith(name, StringComparison.Ordinal))
                .ToList();

            // Example: "Mic (Real" with extensions "Mic (Realtek)" and "Mic (Realtek X)" has two
            // candidates, so it maps to itself. With only one candidate it maps to that name.
            result[name] = candidates.Count == 1 ? candidates[0] : name;
        }

        return result;
    }

    /// <summary>
    /// A key identifying an endpoint by name: on Windows the name is clipped to MME's
    /// 31-character limit; trailing whitespace is trimmed.
    /// </summary>
    public static string EndpointIdentityKey(string? rawName)
    {
        return EndpointIdentityKey(rawName, OperatingSystem.IsWindows());
    }

    internal static string EndpointIdentityKey(string? rawName, bool clipToMmeLimit)
    {
        if (string.IsNullOrEmpty(rawName))
        {
            // Null or empty input is returned unchanged.
            return rawName!;
        }

        return !clipToMmeLimit || rawName.Length <= MmeNameLimit
            ? rawName.TrimEnd()
            : rawName[..MmeNameLimit].TrimEnd();
    }

    private static string StripHostApiSuffix(string deviceId)
    {
        return BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.StripHostApiSuffix(deviceId);
    }

    /// <summary>
    /// Devices listed alongside real capture hardware that are not actually capture
    /// hardware; excluded both from listings and from device resolution.
    /// </summary>
    internal static bool IsPseudoInputDevice(string name)
    {
        return BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.IsPseudoInputDevice(name);
    }

    /// <summary>
    /// Relative preference of a device's host API when the same physical microphone
    /// appears once per host API; the lowest rank wins.
    /// </summary>
    public static int HostApiPreferenceRank(int hostApiIndex)
    {
        return BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.RankForHostApiType(GetHostApiType(hostApiIndex));
    }

    /// <summary>
    /// True when the device's host API is never offered as usable. See
    /// <see cref="BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.IsExcludedHostApiType"/>.
    /// </summary>
    public static bool IsExcludedInputHostApi(int hostApiIndex)
    {
        return BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.IsExcludedHostApiType(GetHostApiType(hostApiIndex));
    }

    /// <summary>
    /// The default input, if it is usable; otherwise the best usable device. Logs when it deviates.
    /// </summary>
    public static int ResolveUsableDefaultInputDeviceIndex(Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        var preferred = PortAudioSharp.PortAudio.DefaultInputDevice;
        var count = PortAudioSharp.PortAudio.DeviceCount;

        // Math.Max guards against a negative count, which would make the capacity argument throw.
        var candidates = new List<BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.InputDeviceCandidate>(Math.Max(count, 0));
        for (var i = 0; i < count; i++)
        {
            if (TryGetDeviceInfo(i, out var info))
            {
                candidates.Add(new BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.InputDeviceCandidate(
                    i, info.name, GetHostApiType(info.hostApi), info.maxInputChannels));
            }
        }

        var selected = BrasaVik.Abstractions.Audio.AudioDeviceNameMatching.SelectUsableInputDevice(candidates, preferred);

        if (selected >= 0 && selected != preferred)
        {
            if (logger != null)
            {
                logger.LogWarning(
                    "PortAudio's default input device [{Preferred}] is not usable (WDM-KS / no input channels / mapper) — using [{Selected}] instead",
                    preferred, selected);
            }
        }
        else if (selected < 0 && logger != null)
        {
            // Every device was rejected; say so rather than silently returning nothing.
            logger.LogWarning(
                "No usable input device among {Count} PortAudio device(s) — the audio stack has not finished re-enumerating (post-wake / RDP)",
                count);
        }

        return selected;
    }

    /// <summary>
    /// The <c>type</c> of the host API owning a device, read off its <c>hostApi</c> index. <c>-1</c> if it cannot be read.
    /// </summary>
    private static int GetHostApiType(int hostApiIndex)
    {
        // A negative host API index marks the type as unknown without calling into native code.
        if (hostApiIndex < 0)
        {
            return -1;
        }

        try
        {
            var infoPtr = Pa_GetHostApiInfo(hostApiIndex);
            // This reads only as much of the native struct as the fields declared below, which
            // must match its layout order.
            return infoPtr == IntPtr.Zero ? -1 : Marshal.PtrToStructure<PaHostApiInfo>(infoPtr).type;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Resolves a host API index to its name, for diagnostic logging of
    /// exactly which host API a device came from.
    /// </summary>
    internal static bool TryGetHostApiName(int hostApiIndex, out string name)
    {
        name = string.Empty;
        if (hostApiIndex < 0)
        {
            return false;
        }

        try
        {
            var infoPtr = Pa_GetHostApiInfo(hostApiIndex);
            if (infoPtr == IntPtr.Zero)
            {
                return false;
            }

            var info = Marshal.PtrToStructure<PaHostApiInfo>(infoPtr);
            if (info.name == IntPtr.Zero)
            {
                return false;
            }

            name = Marshal.PtrToStringUTF8(info.name) ?? string.Empty;
            return name.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A guarded wrapper around <c>PortAudioSharp.PortAudio.GetDeviceInfo</c>.
    /// Returns false, and leaves <paramref name="deviceInfo"/> at default, if
    /// <paramref name="device"/> is negative, if PortAudio reports no device at that
    /// index, or if reading the info throws for any reason.
    /// </summary>
    public static bool TryGetDeviceInfo(int device, out PortAudioSharp.DeviceInfo deviceInfo)
    {
        deviceInfo = default;
        if (device < 0)
        {
            return false;
        }

        try
        {
            // The native pointer is checked first so that a null entry returns false before the
            // managed wrapper reads it.
            if (Pa_GetDeviceInfo(device) == IntPtr.Zero)
            {
                return false;
            }

            deviceInfo = PortAudioSharp.PortAudio.GetDeviceInfo(device);
            return true;
        }
        catch
        {
            // Treat the device as unreadable rather than fail audio init.
            return false;
        }
    }

    public readonly record struct InputDeviceGroup(int RepresentativeIndex, string DisplayName);

    /// <summary>
    /// Field order and types mirror the native host API info struct for marshalling; reordering
    /// them breaks the reads.
    /// </summary>
    private struct PaHostApiInfo
    {
        public int structVersion;
        public int type;
        public nint name;
        public int deviceCount;
        public int defaultInputDevice;
        public int defaultOutputDevice;
    }
}
