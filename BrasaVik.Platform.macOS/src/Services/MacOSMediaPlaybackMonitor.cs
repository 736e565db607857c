using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IMediaPlaybackMonitor"/> over the Now-Playing notifications of
/// <see cref="MRMediaRemoteInterop"/>. When MediaRemote is unavailable nothing fires and
/// <see cref="IsPlaying"/> stays false.
/// </summary>
public sealed class MacOSMediaPlaybackMonitor : IMediaPlaybackMonitor
{
    private readonly MRMediaRemoteInterop _mediaRemote;
    private volatile bool _isPlaying;

    public MacOSMediaPlaybackMonitor(ILogger<MacOSMediaPlaybackMonitor> logger)
    {
        _mediaRemote = new MRMediaRemoteInterop(logger);
        _mediaRemote.PlayingStateChanged += OnPlayingStateChanged;
    }

    public bool IsPlaying => _isPlaying;

    public event EventHandler<MediaPlaybackChangedEventArgs>? PlaybackChanged;

    private void OnPlayingStateChanged(object? sender, bool isPlaying)
    {
        // MediaRemote repeats the current state at times; only real changes are raised.
        if (_isPlaying == isPlaying) return;
        _isPlaying = isPlaying;
        PlaybackChanged?.Invoke(this, new MediaPlaybackChangedEventArgs(isPlaying));
    }

    public void Dispose()
    {
        _mediaRemote.PlayingStateChanged -= OnPlayingStateChanged;
        _mediaRemote.Dispose();
    }
}
