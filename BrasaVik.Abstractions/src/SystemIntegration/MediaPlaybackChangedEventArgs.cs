namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Payload of a system media-playback state change: whether media is playing now.
/// </summary>
public sealed class MediaPlaybackChangedEventArgs : EventArgs
{
    /// <summary>
    /// Holds the state after the change, not the state before it.
    /// </summary>
    public MediaPlaybackChangedEventArgs(bool isPlaying) => IsPlaying = isPlaying;

    public bool IsPlaying { get; }
}
