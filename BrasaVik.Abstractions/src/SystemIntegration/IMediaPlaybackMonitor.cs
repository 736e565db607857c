/*
 * Reports whether media is playing and signals playback changes.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface IMediaPlaybackMonitor : IDisposable
{
    bool IsPlaying { get; }
    event EventHandler<MediaPlaybackChangedEventArgs>? PlaybackChanged;
}
