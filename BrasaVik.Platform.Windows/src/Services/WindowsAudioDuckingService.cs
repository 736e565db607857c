using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IAudioDuckingService"/>: lowers the default output device's
/// master volume while recording and puts it back afterwards.
/// </summary>
public sealed class WindowsAudioDuckingService : IAudioDuckingService
{
    private readonly ILogger<WindowsAudioDuckingService> _logger;
    private float _originalVolume = -1f;

    public WindowsAudioDuckingService(ILogger<WindowsAudioDuckingService> logger)
    {
        _logger = logger;
    }

    public void Duck(float factor = 0.3f)
    {
        if (_originalVolume >= 0) return;
        try
        {
            using var device = DefaultOutput();
            _originalVolume = device.AudioEndpointVolume.MasterVolumeLevelScalar;
            device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(_originalVolume * factor, 0f, 1f);
            _logger.LogDebug("Audio ducked: {Original:P0} → {Factor:P0} of it", _originalVolume, factor);
        }
        catch (Exception ex)
        {
            _originalVolume = -1f;
            _logger.LogWarning(ex, "Audio ducking failed");
        }
    }

    public void Unduck()
    {
        if (_originalVolume < 0) return;
        try
        {
            using var device = DefaultOutput();
            device.AudioEndpointVolume.MasterVolumeLevelScalar = _originalVolume;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audio unduck failed");
        }
        finally
        {
            // A failed restore still lets the next Duck take a fresh snapshot.
            _originalVolume = -1f;
        }
    }

    private static MMDevice DefaultOutput()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }
}
