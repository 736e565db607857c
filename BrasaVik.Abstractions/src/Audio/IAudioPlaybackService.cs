namespace BrasaVik.Abstractions.Audio;

public interface IAudioPlaybackService : IDisposable
{
    bool IsPlaying { get; }
    /// <summary>
    /// A plain Action, so subscribers get no sender or arguments.
    /// </summary>
    event Action? PlaybackCompleted;
    Task PlayFileAsync(string filePath);
    void Stop();
}
