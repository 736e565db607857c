using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IAudioInputVolumeService"/> and
/// <see cref="IMicrophoneStateService"/> using CoreAudio's HAL. Enumerates audio devices and can set
/// input-scope volume (master + per-channel) and read/clear input mute — the same plumbing backs
/// the nudge and the preflight microphone-state check.
/// </summary>
/// <remarks>
/// <para>
/// Uses plain <c>[DllImport]</c> (not <c>[LibraryImport]</c> source-gen) because we need
/// to pass C structs and use sophisticated marshaling that LibraryImport doesn't
/// support well for CoreAudio's mixed struct/scalar signatures.
/// </para>
/// </remarks>
public sealed class MacOSAudioInputVolumeService : IAudioInputVolumeService, IMicrophoneStateService
{
    private readonly ILogger<MacOSAudioInputVolumeService> _logger;

    // ─── CoreAudio constants ────────────────────────────────

    /// <summary>
    /// A struct describing a HAL property address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioObjectPropertyAddress
    {
        /// <summary>
        /// Field order must stay selector, scope, element, because native calls read the struct by
        /// reference as three consecutive UInt32 values.
        /// </summary>
        public uint mSelector;
        public uint mScope;
        public uint mElement;
    }

    // System-level
    private const uint kAudioObjectSystemObject = 1;

    // Scope
    private const uint kAudioObjectPropertyScopeGlobal         = 0x676c6f62; // 'glob'
    private const uint kAudioObjectPropertyScopeInput          = 0x696e7074; // 'inpt'

    // Element
    private const uint kAudioObjectPropertyElementMain = 0; // main/master element

    // Selectors
    private const uint kAudioHardwarePropertyDevices             = 0x64657623; // 'dev#'
    private const uint kAudioHardwarePropertyDefaultInputDevice   = 0x64496e20; // 'dIn '
    private const uint kAudioObjectPropertyName                   = 0x6c6e616d; // 'lnam'
    private const uint kAudioDevicePropertyStreams                = 0x73746d23; // 'stm#'
    private const uint kAudioDevicePropertyVolumeScalar           = 0x766f6c6d; // 'volm'
    private const uint kAudioDevicePropertyMute                   = 0x6d757465; // 'mute'

    // CoreFoundation strings
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    // Framework library paths
    private const string CoreAudioLib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // ─── CoreAudio imports ───────────────────────────────────

    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyDataSize")]
    private static extern int AudioObjectGetPropertyDataSize(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        ref uint outDataSize);

    /// <summary>
    /// Several imports bind the same native entry point with different output types. The size
    /// passed in must match the type used.
    /// </summary>
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyData(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        ref uint ioDataSize,
        [Out] uint[] outData);

    /// <summary>
    /// Typed for properties whose value is a CFStringRef. The caller owns the returned string and
    /// must release it.
    /// </summary>
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataCFString(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        ref uint ioDataSize,
        out nint outData);

    /// <summary>
    /// A nonzero result means the property exists, so callers test against 0.
    /// </summary>
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectHasProperty")]
    private static extern int AudioObjectHasProperty(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress);

    /// <summary>
    /// The return value is a status code (0 = success). The settable flag comes back through the
    /// out parameter.
    /// </summary>
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectIsPropertySettable")]
    private static extern int AudioObjectIsPropertySettable(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        out int outIsSettable);

    // Overload for reading a single float (volume scalar)
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataFloat(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        ref uint ioDataSize,
        ref float ioData);

    // Overload for setting a single float (volume scalar)
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectSetPropertyData")]
    private static extern int AudioObjectSetPropertyDataFloat(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        uint inDataSize,
        ref float inData);

    // Overload for reading a single uint32 (mute property)
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataUInt(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        ref uint ioDataSize,
        out uint outData);

    // Overload for setting a single uint32 (mute property)
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectSetPropertyData")]
    private static extern int AudioObjectSetPropertyDataUInt(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        nint inQualifierData,
        uint inDataSize,
        ref uint inData);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetCStringPtr")]
    private static extern nint CFStringGetCStringPtr(nint theString, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetLength")]
    private static extern int CFStringGetLength(nint theString);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint theString, [Out] byte[] buffer, int bufferSize, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    public MacOSAudioInputVolumeService(ILogger<MacOSAudioInputVolumeService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Sets the volume of an input audio device by name. Uses the main (master) input
    /// element if available, falling back to per-channel volume writes.
    /// </summary>
    public bool TrySetInputVolume(string deviceName, float volume)
    {
        // Out-of-range requests are clamped, so 1.5 writes 1.0 and -0.2 writes 0.
        volume = Math.Clamp(volume, 0f, 1.0f);

        try
        {
            var deviceId = FindInputDevice(deviceName);
            if (deviceId == 0)
            {
                _logger.LogDebug("AudioInputVolume: device '{Name}' not found", deviceName);
                return false;
            }

            // Try main element first (writes all channels on most devices)
            if (TrySetChannelVolume(deviceId, kAudioObjectPropertyElementMain, volume))
            {
                _logger.LogInformation("AudioInputVolume: set '{Name}' master input to {Vol:P0}", deviceName, volume);
                return true;
            }

            // Fallback: try writing each channel element
            var anySet = false;
            // Walks channels 1..8 and stops at the first one that cannot be written. A stereo
            // device writes 1 and 2, then stops at 3. Success means at least channel 1 took the
            // value.
            for (uint channel = 1; channel <= 8; channel++)
            {
                if (!TrySetChannelVolume(deviceId, channel, volume))
                    break;
                anySet = true;
            }

            if (anySet)
                _logger.LogInformation("AudioInputVolume: set '{Name}' per-channel input to {Vol:P0}", deviceName, volume);
            else
                _logger.LogWarning("AudioInputVolume: '{Name}' does not expose a settable input volume property", deviceName);

            return anySet;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AudioInputVolume: failed to set volume for '{Name}'", deviceName);
            return false;
        }
    }

    /// <summary>Writes <c>kAudioDevicePropertyVolumeScalar</c> for one input element. Returns true on success.</summary>
    private bool TrySetChannelVolume(uint deviceId, uint channel, float volume)
    {
        var add = new AudioObjectPropertyAddress
        {
            mSelector = kAudioDevicePropertyVolumeScalar,
            mScope    = kAudioObjectPropertyScopeInput,
            mElement  = channel,
        };
        // Checking presence and settability first turns a device without a writable level into a
        // false return instead of a failed write.
        if (AudioObjectHasProperty(deviceId, ref add) == 0) return false;
        if (AudioObjectIsPropertySettable(deviceId, ref add, out var settable) != 0 || settable == 0) return false;

        var size = (uint)sizeof(float);
        return AudioObjectSetPropertyDataFloat(deviceId, ref add, 0, nint.Zero, size, ref volume) == 0;
    }

    // ─── Microphone availability: probe + restore ───

    /// <summary>
    /// Reads the input device's <c>kAudioDevicePropertyMute</c> and <c>kAudioDevicePropertyVolumeScalar</c>
    /// (both input scope) and classifies the device. Either property may be absent, in which case
    /// the corresponding read-back is unknown and classification falls through to the
    /// next property. Failures resolve to <see cref="MicrophoneAvailability.DeviceMissingOrUnresolvable"/>
    /// with volume <c>-1</c> — never throws into the preflight.
    /// </summary>
    public MicrophoneState Probe(string deviceName)
    {
        try
        {
            var deviceId = FindInputDevice(deviceName);
            if (deviceId == 0)
                return new MicrophoneState(MicrophoneAvailability.DeviceMissingOrUnresolvable, -1f, CanAutoFix: false);

            var muted = TryGetMute(deviceId);
            var volume = TryGetVolume(deviceId);
            var availability = MicrophoneStateClassifier.Classify(muted, volume);
            // Restorable only when the blocking property can actually be written. Every other
            // classification is never restorable.
            var restorable = (availability == MicrophoneAvailability.MuteBlocked && IsMuteSettable(deviceId))
                          || (availability == MicrophoneAvailability.LevelBlocked && IsVolumeSettable(deviceId));
            return new MicrophoneState(availability, volume, restorable);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MicrophoneState: probe failed for '{Name}'", deviceName);
            return new MicrophoneState(MicrophoneAvailability.DeviceMissingOrUnresolvable, -1f, CanAutoFix: false);
        }
    }

    /// <summary>
    /// Clears the input mute (when settable) and raises an input level below 5% to full.
    /// Higher levels are a deliberate user choice and left untouched. Returns <c>true</c> only
    /// when at least one write succeeded; never throws into the preflight.
    /// </summary>
    public bool TryRestore(string deviceName)
    {
        try
        {
            var deviceId = FindInputDevice(deviceName);
            if (deviceId == 0)
                return false;

            var changed = false;
            // Compared to true because null means the mute state is unknown, and an unknown state
            // is left alone.
            if (TryGetMute(deviceId) == true && TrySetMute(deviceId, false))
                changed = true;

            var volume = TryGetVolume(deviceId);
            // -1 (unknown) is skipped. 0.03 is raised to 1.0, while exactly 0.05 is left as is.
            // TrySetInputVolume resolves the device by name again.
            if (volume >= 0f && volume < 0.05f)
                changed |= TrySetInputVolume(deviceName, 1.0f);

            if (changed)
                _logger.LogInformation("MicrophoneState: restored '{Name}' (unmuted, level raised)", deviceName);

            return changed;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MicrophoneState: restore failed for '{Name}'", deviceName);
            return false;
        }
    }

    /// <summary>
    /// Reads <c>kAudioDevicePropertyMute</c> for the input element. Returns null when the property
    /// is absent on the device or cannot be read.
    /// </summary>
    private bool? TryGetMute(uint deviceId)
    {
        var add = new AudioObjectPropertyAddress
        {
            mSelector = kAudioDevicePropertyMute,
            mScope    = kAudioObjectPropertyScopeInput,
            mElement  = kAudioObjectPropertyElementMain,
        };
        if (AudioObjectHasProperty(deviceId, ref add) == 0) return null;

        var size = (uint)sizeof(uint);
        // Any nonzero value counts as muted. A failed read gives null rather than false.
        return AudioObjectGetPropertyDataUInt(deviceId, ref add, 0, nint.Zero, ref size, out var data) == 0
            ? data != 0
            : null;
    }

    /// <summary>Writes <c>kAudioDevicePropertyMute</c>. Returns true on success.</summary>
    private bool TrySetMute(uint deviceId, bool mute)
    {
        var add = new AudioObjectPropertyAddress
        {
            mSelector = kAudioDevicePropertyMute,
            mScope    = kAudioObjectPropertyScopeInput,
            mElement  = kAudioObjectPropertyElementMain,
        };
        if (AudioObjectHasProperty(deviceId, ref add) == 0) return false;
        if (AudioObjectIsPropertySettable(deviceId, ref add, out var settable) != 0 || settable == 0) return false;

        var size    = (uint)sizeof(uint);
        var newMute = mute ? 1u : 0u;
        return AudioObjectSetPropertyDataUInt(deviceId, ref add, 0, nint.Zero, size, ref newMute) == 0;
    }

    /// <summary>Whether the mute property is present and host-settable on the device.</summary>
    private bool IsMuteSettable(uint deviceId)
    {
        var add = new AudioObjectPropertyAddress
        {
            mSelector = kAudioDevicePropertyMute,
            mScope    = kAudioObjectPropertyScopeInput,
            mElement  = kAudioObjectPropertyElementMain,
        };
        return AudioObjectHasProperty(deviceId, ref add) != 0
            && AudioObjectIsPropertySettable(deviceId, ref add, out var settable) == 0
            && settable != 0;
    }

    /// <summary>
    /// Reads <c>kAudioDevicePropertyVolumeScalar</c> for the input element, trying channel 0 (master)
    /// then channel 1. Returns <c>-1</c> when neither element exposes the property (or every read
    /// errors out), so the value can feed the classifier directly.
    /// </summary>
    private float TryGetVolume(uint deviceId)
    {
        // Main element first, then channel 1 for devices that only expose per-channel levels. A
        // failed read on one element moves on to the next.
        foreach (var elem in new[] { kAudioObjectPropertyElementMain, 1u })
        {
            var add = new AudioObjectPropertyAddress
            {
                mSelector = kAudioDevicePropertyVolumeScalar,
                mScope    = kAudioObjectPropertyScopeInput,
                mElement  = elem,
            };
            if (AudioObjectHasProperty(deviceId, ref add) == 0) continue;

            var size = (uint)sizeof(float);
            var volume = 0f;
            if (AudioObjectGetPropertyDataFloat(deviceId, ref add, 0, nint.Zero, ref size, ref volume) == 0)
                return volume;
        }

        return -1f;
    }

    /// <summary>Whether ANY volume element exists and is host-settable on the device.</summary>
    private bool IsVolumeSettable(uint deviceId)
    {
        // True if either of the elements TryGetVolume reads is writable.
        foreach (var elem in new[] { kAudioObjectPropertyElementMain, 1u })
        {
            var add = new AudioObjectPropertyAddress
            {
                mSelector = kAudioDevicePropertyVolumeScalar,
                mScope    = kAudioObjectPropertyScopeInput,
                mElement  = elem,
            };
            if (AudioObjectHasProperty(deviceId, ref add) != 0
                && AudioObjectIsPropertySettable(deviceId, ref add, out var settable) == 0
                && settable != 0)
                return true;
        }

        return false;
    }

    private uint FindInputDevice(string deviceName)
    {
        // Blank or "default" picks the system default input, with no input-stream check and no
        // name matching.
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName.Equals("default", StringComparison.OrdinalIgnoreCase))
            return GetDefaultInputDevice();

        var addr = new AudioObjectPropertyAddress
        {
            mSelector = kAudioHardwarePropertyDevices,
            mScope    = kAudioObjectPropertyScopeGlobal,
            mElement  = kAudioObjectPropertyElementMain
        };

        uint dataSize = 0;
        if (AudioObjectGetPropertyDataSize(kAudioObjectSystemObject, ref addr, 0, nint.Zero, ref dataSize) != 0)
            return 0;

        // Each device ID is a 4-byte UInt32. An empty list returns 0, the value callers treat as
        // not found.
        var count = (int)(dataSize / 4);
        if (count == 0) return 0;

        var devices = new uint[count];
        // dataSize is passed back in as the buffer capacity.
        if (AudioObjectGetPropertyData(kAudioObjectSystemObject, ref addr, 0, nint.Zero, ref dataSize, devices) != 0)
            return 0;

        // Accept only an unambiguous match: a name found in more than one input device
        // resolves to 0 (unknown) rather than to a guess.
        uint containsMatch = 0;
        foreach (var device in devices)
        {
            // Output-only devices are skipped, so a speaker with a similar name cannot make the
            // match ambiguous.
            if (!HasInputStreams(device)) continue;
            var name = GetDeviceName(device);
            // Case-insensitive substring match. Even an exact name returns 0 when it also appears
            // inside another input device's name, e.g. "Mic" next to "Mic Pro".
            if (name == null || !name.Contains(deviceName, StringComparison.OrdinalIgnoreCase)) continue;
            if (containsMatch != 0)
            {
                _logger.LogDebug("AudioInputVolume: '{Name}' matched multiple input devices — refusing to guess", deviceName);
                return 0;
            }

            containsMatch = device;
        }

        return containsMatch;
    }

    private uint GetDefaultInputDevice()
    {
        var addr = new AudioObjectPropertyAddress
        {
            mSelector = kAudioHardwarePropertyDefaultInputDevice,
            mScope    = kAudioObjectPropertyScopeGlobal,
            mElement  = kAudioObjectPropertyElementMain
        };

        var size = (uint)sizeof(uint);
        // A failed read yields 0, the same value callers treat as not found.
        return AudioObjectGetPropertyDataUInt(kAudioObjectSystemObject, ref addr, 0, nint.Zero, ref size, out var deviceId) == 0
            ? deviceId
            : 0u;
    }

    private bool HasInputStreams(uint deviceId)
    {
        var addr = new AudioObjectPropertyAddress
        {
            mSelector = kAudioDevicePropertyStreams,
            mScope    = kAudioObjectPropertyScopeInput,
            mElement  = kAudioObjectPropertyElementMain
        };

        uint size = 0;
        // A non-empty input stream list is what marks a device as able to record.
        return AudioObjectGetPropertyDataSize(deviceId, ref addr, 0, nint.Zero, ref size) == 0 && size != 0;
    }

    private string? GetDeviceName(uint deviceId)
    {
        var addr = new AudioObjectPropertyAddress
        {
            mSelector = kAudioObjectPropertyName,
            mScope    = kAudioObjectPropertyScopeGlobal,
            mElement  = kAudioObjectPropertyElementMain
        };

        // The property value is one CFStringRef, so the buffer is pointer-sized.
        uint size = (uint)nint.Size;
        var result = AudioObjectGetPropertyDataCFString(deviceId, ref addr, 0, nint.Zero, ref size, out var cfStr);
        if (result != 0 || cfStr == nint.Zero) return null;
        // The caller owns the returned string. Releasing it in finally frees it even if conversion
        // throws.
        try { return CfStringToManaged(cfStr); }
        finally { CFRelease(cfStr); }
    }

    private static string? CfStringToManaged(nint cfString)
    {
        // The direct pointer can be zero when the string isn't held as UTF-8 internally. In that
        // case the text is copied out instead.
        var ptr = CFStringGetCStringPtr(cfString, kCFStringEncodingUTF8);
        if (ptr != nint.Zero) return Marshal.PtrToStringUTF8(ptr);

        var length = CFStringGetLength(cfString);
        if (length == 0) return string.Empty;

        // Length counts UTF-16 units. Four bytes each plus the terminator covers any UTF-8
        // expansion, so a length of 10 gives a 41-byte buffer.
        var utf8 = new byte[length * 4 + 1];
        // The text ends at the first zero byte the copy wrote.
        return CFStringGetCString(cfString, utf8, utf8.Length, kCFStringEncodingUTF8)
            ? System.Text.Encoding.UTF8.GetString(utf8, 0, Array.IndexOf(utf8, (byte)0))
            : null;
    }
}
