using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Core.SystemIntegration;

/// <summary>
/// Monitor for platforms that cannot observe media playback: never playing, never raises the event.
/// </summary>
public sealed class NullMediaPlaybackMonitor : IMediaPlaybackMonitor
{
    public bool IsPlaying => false;

    public event EventHandler<MediaPlaybackChangedEventArgs>? PlaybackChanged
    {
        add { }
        remove { }
    }

    public void Dispose()
    {
    }
}
