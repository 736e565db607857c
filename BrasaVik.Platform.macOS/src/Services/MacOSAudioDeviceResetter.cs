/*
 * Resets an audio input device within this process by briefly switching its nominal sample rate to
 * another value and back, using CoreAudio property calls and CoreFoundation string helpers.
 * TryResetDevice takes a lock, runs the core routine, and records the time, the requested name and
 * the outcome, which the three Last* properties read under the same lock. The core routine
 * enumerates every device ID, picks the first whose name contains the requested text and that has
 * input streams, toggles and restores its rate, then logs its alive flag. Listing failures, no
 * match and caught exceptions all yield false.
 */
using System.Runtime.InteropServices;
using System.Text;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IAudioDeviceResetter"/> using
/// CoreAudio's AudioObject* API to toggle the device's nominal sample rate
/// (44100 Hz ↔ 48000 Hz), which forces the underlying HAL to tear down and
/// rebuild its IO graph and CoreAudio client state.
///
/// <para>This is the lowest-level "reset" we can do at process scope. It does
/// NOT unload the CoreAudio daemon, restart AudioComponentRegistrar, or kill
/// residual AudioUnit graphs that other processes hold against the device.
/// For deeper recovery an external restart of the OS audio stack is
/// typically required.</para>
/// </summary>
public sealed class MacOSAudioDeviceResetter : IAudioDeviceResetter
{
    private readonly ILogger<MacOSAudioDeviceResetter> _logger;
    /// <summary>
    /// Serializes resets and the reads of the recorded outcome; a getter called during a reset
    /// waits for it to finish, including the 150 ms pause.
    /// </summary>
    private readonly object _resetGate = new();

    /// <summary>
    /// UTC ticks of the last attempt; 0 until the first call, which LastResetUtc maps to null.
    /// </summary>
    private long _lastResetTicks;
    private string? _lastResetDeviceId;
    private bool? _lastResetSuccess;

    public DateTime? LastResetUtc
    {
        get
        {
            lock (_resetGate)
                return _lastResetTicks > 0 ? new DateTime(_lastResetTicks, DateTimeKind.Utc) : null;
        }
    }

    public string? LastResetDeviceId
    {
        get { lock (_resetGate) return _lastResetDeviceId; }
    }

    public bool? LastResetSuccess
    {
        get { lock (_resetGate) return _lastResetSuccess; }
    }

    // AudioObjectPropertyScope constants (FourCC)
    private const uint kAudioObjectSystemObject = 1;
    private const uint kAudioObjectPropertyScopeGlobal = 0x676c6f62; // 'glob'
    private const uint kAudioObjectPropertyScopeInput = 0x696e7074;  // 'inpt'
    private const uint kAudioObjectPropertyElementMain = 0;

    // AudioObjectPropertySelector constants (FourCC)
    private const uint kAudioHardwarePropertyDevices = 0x64657623;     // 'dev#'
    private const uint kAudioObjectPropertyName = 0x6c6e616d;          // 'lnam'
    private const uint kAudioDevicePropertyNominalSampleRate = 0x6e737274; // 'nsrt'
    private const uint kAudioDevicePropertyDeviceIsAlive = 0x6c69766e;   // 'livn'
    private const uint kAudioDevicePropertyStreams = 0x73746d23;       // 'stm#'

    /// <summary>
    /// CoreFoundation's encoding value for UTF-8, used by both the direct pointer lookup and the
    /// buffer copy in CfStringToManaged.
    /// </summary>
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    private const string CoreAudioLib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    public MacOSAudioDeviceResetter(ILogger<MacOSAudioDeviceResetter> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// An outcome is recorded for every attempt, because the core routine catches exceptions and
    /// returns false instead of throwing.
    /// </summary>
    public bool TryResetDevice(string deviceName)
    {
        lock (_resetGate)
        {
            // Running inside the lock means two concurrent resets never toggle rates at the same
            // time.
            bool success = TryResetDeviceCore(deviceName);
            _lastResetTicks = DateTime.UtcNow.Ticks;
            _lastResetDeviceId = deviceName;
            _lastResetSuccess = success;
            return success;
        }
    }

    private bool TryResetDeviceCore(string deviceName)
    {
        try
        {
            var devicesAddress = new AudioObjectPropertyAddress
            {
                mSelector = kAudioHardwarePropertyDevices,
                mScope = kAudioObjectPropertyScopeGlobal,
                mElement = kAudioObjectPropertyElementMain,
            };

            uint dataSize = 0;
            // First asks only for the byte size of the device-ID array on the system object.
            int status = AudioObjectGetPropertyDataSize(
                kAudioObjectSystemObject, ref devicesAddress, 0, IntPtr.Zero, ref dataSize);
            if (status != 0)
            {
                _logger.LogDebug("CoreAudio: failed to get device list size (status={Status})", status);
                return false;
            }

            // Each device ID is a 32-bit AudioObjectID, so 24 bytes gives 6 devices; an empty list
            // returns false without a second call.
            int deviceCount = (int)(dataSize / sizeof(uint));
            if (deviceCount == 0) return false;

            var deviceIds = new uint[deviceCount];
            // dataSize goes in as the buffer size in bytes and comes back as the number of bytes
            // written.
            status = AudioObjectGetPropertyData(
                kAudioObjectSystemObject, ref devicesAddress, 0, IntPtr.Zero,
                ref dataSize, deviceIds);
            if (status != 0)
            {
                _logger.LogDebug("CoreAudio: failed to get device list (status={Status})", status);
                return false;
            }

            foreach (uint deviceId in deviceIds)
            {
                string? name = GetDeviceName(deviceId);
                // Matches by substring, ignoring case, so a request for "mic" selects a device
                // named "Studio Mic"; devices whose name cannot be read are skipped.
                if (name == null || !name.Contains(deviceName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Output-only devices with a matching name are skipped, so the device reset is the
                // first match that has input streams.
                if (!HasInputStreams(deviceId)) continue;

                var sampleRateAddress = new AudioObjectPropertyAddress
                {
                    mSelector = kAudioDevicePropertyNominalSampleRate,
                    mScope = kAudioObjectPropertyScopeGlobal,
                    mElement = kAudioObjectPropertyElementMain,
                };

                // The size is set to eight bytes so CoreAudio writes the rate directly into the
                // double.
                uint sampleRateSize = sizeof(double);
                double currentRate = 0;
                status = AudioObjectGetPropertyDataDouble(
                    deviceId, ref sampleRateAddress, 0, IntPtr.Zero,
                    ref sampleRateSize, out currentRate);
                if (status != 0)
                {
                    _logger.LogDebug(
                        "CoreAudio: failed to get sample rate for '{Name}' (status={Status})",
                        name, status);
                    // A device whose rate cannot be read does not end the search; the next
                    // matching device is tried.
                    continue;
                }

                // Chooses a rate different from the current one: at 48000 Hz the gap to 44100 is
                // 3900, so it switches to 44100; at 44100 Hz, or within 1 Hz of it, it switches to
                // 48000.
                double toggleRate = Math.Abs(currentRate - 44100.0) > 1.0
                    ? 44100.0
                    : 48000.0;

                // The set status is only logged; a failed toggle neither skips the restore nor
                // changes the result.
                int setStatus = AudioObjectSetPropertyDataDouble(
                    deviceId, ref sampleRateAddress, 0, IntPtr.Zero,
                    sampleRateSize, ref toggleRate);
                _logger.LogInformation(
                    "CoreAudio device reset: toggled sample rate {Current}Hz → {Toggle}Hz on '{Name}' (AudioObjectID={Id}, toggleStatus={Status})",
                    currentRate, toggleRate, name, deviceId, setStatus);

                // Blocks the calling thread for 150 ms, while still holding the reset lock, before
                // the original rate is written back.
                Thread.Sleep(150);

                // Writes back the rate read earlier, so the device ends at its starting rate if
                // both set calls succeed.
                status = AudioObjectSetPropertyDataDouble(
                    deviceId, ref sampleRateAddress, 0, IntPtr.Zero,
                    sampleRateSize, ref currentRate);
                _logger.LogInformation(
                    "CoreAudio device reset: restored sample rate to {Rate}Hz (status={Status})",
                    currentRate, status);

                // Verify the device is alive after reset.
                var aliveAddress = new AudioObjectPropertyAddress
                {
                    mSelector = kAudioDevicePropertyDeviceIsAlive,
                    mScope = kAudioObjectPropertyScopeGlobal,
                    mElement = kAudioObjectPropertyElementMain,
                };
                uint aliveSize = sizeof(uint);
                uint isAlive = 0;
                // The status of this read is not checked; isAlive stays 0 if the read fails, and
                // the value is only logged.
                AudioObjectGetPropertyDataUInt32(
                    deviceId, ref aliveAddress, 0, IntPtr.Zero,
                    ref aliveSize, out isAlive);
                _logger.LogInformation(
                    "CoreAudio device alive check: '{Name}' isAlive={IsAlive}",
                    name, isAlive);

                // Returns true after the first device that gets this far, whatever the set and
                // alive results; any later matching devices are left alone.
                return true;
            }

            _logger.LogDebug(
                "CoreAudio device reset: '{Name}' not found in device list", deviceName);
            return false;
        }
        catch (Exception ex)
        {
            // Exceptions, such as a failure to load the native libraries, are logged at Debug
            // level and reported as false.
            _logger.LogDebug(ex, "CoreAudio device reset failed (non-critical)");
            return false;
        }
    }

    private string? GetDeviceName(uint deviceId)
    {
        var address = new AudioObjectPropertyAddress
        {
            mSelector = kAudioObjectPropertyName,
            mScope = kAudioObjectPropertyScopeGlobal,
            mElement = kAudioObjectPropertyElementMain,
        };

        // The name property is a CFStringRef, so the expected data size is one pointer.
        uint size = (uint)IntPtr.Size;
        int status = AudioObjectGetPropertyDataCFString(
            deviceId, ref address, 0, IntPtr.Zero, ref size, out IntPtr cfString);
        if (status != 0 || cfString == IntPtr.Zero) return null;

        try
        {
            return CfStringToManaged(cfString);
        }
        finally
        {
            // The returned string is owned by this code and is released even if the conversion
            // throws.
            CFRelease(cfString);
        }
    }

    private bool HasInputStreams(uint deviceId)
    {
        var address = new AudioObjectPropertyAddress
        {
            mSelector = kAudioDevicePropertyStreams,
            mScope = kAudioObjectPropertyScopeInput,
            mElement = kAudioObjectPropertyElementMain,
        };

        uint size = 0;
        int status = AudioObjectGetPropertyDataSize(
            deviceId, ref address, 0, IntPtr.Zero, ref size);
        // Only the size of the input-scope stream list is read; a nonzero size means at least one
        // input stream exists.
        return status == 0 && size > 0;
    }

    private static string? CfStringToManaged(IntPtr cfString)
    {
        // Fast path: CoreFoundation may return a pointer to its internal UTF-8 buffer; when it
        // returns zero, the string is copied instead.
        IntPtr cStringPtr = CFStringGetCStringPtr(cfString, kCFStringEncodingUTF8);
        if (cStringPtr != IntPtr.Zero)
            return Marshal.PtrToStringUTF8(cStringPtr);

        int length = CFStringGetLength(cfString);
        if (length == 0) return string.Empty;

        // Allows four bytes per UTF-16 unit plus the terminator, so a length of 10 gives a 41-byte
        // buffer.
        int bufferSize = length * 4 + 1;
        byte[] buffer = new byte[bufferSize];
        if (CFStringGetCString(cfString, buffer, bufferSize, kCFStringEncodingUTF8))
        {
            // Decodes the bytes up to the first zero terminator written by the copy.
            return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }

        // Null means the copy into the buffer failed.
        return null;
    }

    #region CoreAudio interop

    /// <summary>
    /// Sequential layout keeps the three 32-bit fields in the order CoreAudio expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioObjectPropertyAddress
    {
        public uint mSelector;
        public uint mScope;
        public uint mElement;
    }

    [DllImport(CoreAudioLib)]
    private static extern int AudioObjectGetPropertyDataSize(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        IntPtr inQualifierData,
        ref uint outDataSize);

    [DllImport(CoreAudioLib)]
    private static extern int AudioObjectGetPropertyData(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        IntPtr inQualifierData,
        ref uint ioDataSize,
        [Out] uint[] outData);

    /// <summary>
    /// This binding and the next two reuse the native AudioObjectGetPropertyData with typed
    /// outputs, so the marshaller writes a double, a 32-bit value or a pointer directly; ioDataSize
    /// must match that type's size.
    /// </summary>
    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataDouble(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        IntPtr inQualifierData,
        ref uint ioDataSize,
        out double outData);

    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataUInt32(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        IntPtr inQualifierData,
        ref uint ioDataSize,
        out uint outData);

    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataCFString(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        IntPtr inQualifierData,
        ref uint ioDataSize,
        out IntPtr outData);

    [DllImport(CoreAudioLib, EntryPoint = "AudioObjectSetPropertyData")]
    private static extern int AudioObjectSetPropertyDataDouble(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        uint inQualifierDataSize,
        IntPtr inQualifierData,
        uint inDataSize,
        ref double inData);

    [DllImport(CoreFoundationLib)]
    private static extern IntPtr CFStringGetCStringPtr(
        IntPtr theString, uint encoding);

    [DllImport(CoreFoundationLib)]
    private static extern int CFStringGetLength(IntPtr theString);

    /// <summary>
    /// The native Boolean is a single byte, hence the I1 return marshalling.
    /// </summary>
    [DllImport(CoreFoundationLib)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(
        IntPtr theString, [Out] byte[] buffer, int bufferSize, uint encoding);

    [DllImport(CoreFoundationLib)]
    private static extern void CFRelease(IntPtr cf);

    #endregion
}
