using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IMicrophoneStateService"/>: reads the capture endpoint's mute
/// flag and level, classifies them, and can unmute and raise a near-silent level.
/// </summary>
public sealed class WindowsMicrophoneStateService : IMicrophoneStateService
{
    /// <summary>
    /// The endpoint scalar runs from 0 to 1, so 1 is full volume.
    /// </summary>
    private const float RestoreLevel = 1f;
    private readonly ILogger<WindowsMicrophoneStateService> _logger;

    public WindowsMicrophoneStateService(ILogger<WindowsMicrophoneStateService> logger)
    {
        _logger = logger;
    }

    public MicrophoneState Probe(string deviceName)
    {
        try
        {
            using var device = FindCaptureDevice(deviceName);
            if (device is null)
                return new MicrophoneState(MicrophoneAvailability.DeviceMissingOrUnresolvable, -1f, CanAutoFix: false);

            var volume = device.AudioEndpointVolume;
            var availability = MicrophoneStateClassifier.Classify(volume.Mute, volume.MasterVolumeLevelScalar);
            // The endpoint volume is writable for every WASAPI capture device.
            var canFix = availability is MicrophoneAvailability.Muted or MicrophoneAvailability.VolumeTooLow;
            return new MicrophoneState(availability, volume.MasterVolumeLevelScalar, canFix);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MicrophoneState: probe failed for '{Name}'", deviceName);
            return new MicrophoneState(MicrophoneAvailability.DeviceMissingOrUnresolvable, -1f, CanAutoFix: false);
        }
    }

    public bool TryRestore(string deviceName)
    {
        try
        {
            using var device = FindCaptureDevice(deviceName);
            if (device is null) return false;
            var volume = device.AudioEndpointVolume;
            if (volume.Mute) volume.Mute = false;
            // Only a level below MinUsableVolume is raised, and then to full volume. A usable
            // lower level stays as the user set it.
            if (volume.MasterVolumeLevelScalar < MicrophoneStateClassifier.MinUsableVolume) volume.MasterVolumeLevelScalar = RestoreLevel;
            _logger.LogInformation("MicrophoneState: restored '{Name}'", device.FriendlyName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MicrophoneState: restore failed for '{Name}'", deviceName);
            return false;
        }
    }

    /// <summary>The active capture endpoint with that name (PortAudio names may be truncated), or the default one for an empty name.</summary>
    private static MMDevice? FindCaptureDevice(string deviceName)
    {
        using var enumerator = new MMDeviceEnumerator();
        // An empty name means the default communications capture device, not the multimedia one.
        if (string.IsNullOrWhiteSpace(deviceName))
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        MMDevice? match = null;
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            // Prefix match in both directions, for names truncated on either side. The first
            // active match wins, and every other endpoint is disposed here.
            if (match is null && (device.FriendlyName.StartsWith(deviceName, StringComparison.OrdinalIgnoreCase)
                                  || deviceName.StartsWith(device.FriendlyName, StringComparison.OrdinalIgnoreCase)))
                match = device;
            else
                device.Dispose();
        }
        // The caller disposes the returned device.
        return match;
    }
}
