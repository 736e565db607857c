using BrasaVik.Abstractions.Pipeline;

namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// One shared microphone capture fanned out to persistent listeners and at most one pipeline receiver.
/// </summary>
public interface IMicCaptureHub : IDisposable
{
    bool IsActive { get; }
    bool HasActivePipelineSubscription { get; }
    event EventHandler<AudioDataEventArgs>? MicDataAvailable;
    event EventHandler<AudioLevelEventArgs>? MicLevelChanged;
    Task StartAsync(string? deviceId = null, CancellationToken cancellationToken = default);
    Task StopAsync();
    void BeginPipelineSubscription(IPipelineAudioReceiver receiver, bool seedPreSpeech = true);
    void EndPipelineSubscription();
}
