using System.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IMediaPlaybackMonitor"/>: media counts as playing while
/// another app has an active, audible session on the default output device (polled once a second).
/// </summary>
public sealed class WindowsMediaPlaybackMonitor : IMediaPlaybackMonitor
{
    /// <summary>
    /// Peak values run from 0 to 1. Sessions at or below 0.01 count as silent even while active.
    /// </summary>
    private const float AudiblePeak = 0.01f;
    private readonly ILogger<WindowsMediaPlaybackMonitor> _logger;
    private readonly Timer _timer;
    private readonly uint _ownPid = (uint)Environment.ProcessId;
    private volatile bool _isPlaying;

    public WindowsMediaPlaybackMonitor(ILogger<WindowsMediaPlaybackMonitor> logger)
    {
        _logger = logger;
        // A due time of 0 polls at once, then every 1000 ms on a pool thread. A slow poll can
        // overlap the next one.
        _timer = new Timer(_ => Poll(), null, 0, 1000);
    }

    public bool IsPlaying => _isPlaying;

    public event EventHandler<MediaPlaybackChangedEventArgs>? PlaybackChanged;

    private void Poll()
    {
        try
        {
            var playing = IsOtherAppAudible();
            // The event fires only on a change, raised on the timer thread.
            if (playing == _isPlaying) return;
            _isPlaying = playing;
            PlaybackChanged?.Invoke(this, new MediaPlaybackChangedEventArgs(playing));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Media playback poll failed");
        }
    }

    private bool IsOtherAppAudible()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;
        for (var i = 0; i < sessions.Count; i++)
        {
            using var session = sessions[i];
            // This process's own sessions are skipped so its own output never counts as media
            // playing.
            if (session.State == AudioSessionState.AudioSessionStateActive && !session.IsSystemSoundsSession
                && session.GetProcessID != _ownPid && session.AudioMeterInformation.MasterPeakValue > AudiblePeak)
                return true;
        }
        return false;
    }

    public void Dispose() => _timer.Dispose();
}
