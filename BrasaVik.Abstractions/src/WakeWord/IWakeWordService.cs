using System.Threading.Tasks;

namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// Lifecycle state of the wake word detection service.
/// Stopping, Starting, Pausing, Resuming are in-flight transitional states.
/// </summary>
public enum WakeWordState
{
    Stopped,
    Listening,
    Paused,
    Starting,
    Pausing,
    Resuming,
    Stopping,
}

/// <summary>
/// The wake word service owns the microphone; recording sessions borrow its audio through a
/// pipeline subscription instead of opening the device a second time.
/// </summary>
public interface IWakeWordService : IDisposable
{
    Task StartAsync(string? audioDeviceId = null, System.Threading.CancellationToken cancellationToken = default);
    Task StopAsync();
    Task PauseAsync();
    Task ResumeAsync();

    // External audio feed — pushes PCM chunks into the service.
    void FeedAudio(ReadOnlyMemory<byte> pcmData);

    /// <summary>
    /// Sensitivity is passed to the detector; the keywords replace the ones in use, and the stored
    /// config is reread by RefreshAsync.
    /// </summary>
    Task UpdateConfigAsync(string wakeKeyword, string finishKeyword, float sensitivity);

    /// <summary>
    /// Opens a temporary window for the user to confirm a low-confidence
    /// verification result by voice.
    /// </summary>
    void OpenQuickConfirmWindow(string phrase, TimeSpan duration);

    /// <summary>
    /// Closes the active quick-confirm window if one is open.
    /// </summary>
    void CloseQuickConfirmWindow();

    /// <summary>
    /// Opens a temporary window in which a captured phrase is treated as a
    /// follow-up command.
    /// </summary>
    void OpenFollowUpCommandWindow(TimeSpan duration);

    /// <summary>
    /// Closes the active follow-up command window if one is open.
    /// </summary>
    void CloseFollowUpCommandWindow();

    /// <summary>
    /// Raised whenever the follow-up command window closes.
    /// </summary>
    event EventHandler? FollowUpWindowClosed;

    /// <summary>
    /// Absolute UTC deadline of the currently-open follow-up window, or
    /// null when no window is open.
    /// </summary>
    DateTime? FollowUpDeadlineUtc { get; }

    WakeWordState State { get; }
    string? LastError { get; }
    WakeWordModelStatus ModelStatus { get; }

    Task DownloadModelAsync(IProgress<float>? progress = null, System.Threading.CancellationToken cancellationToken = default);
    bool IsModelDownloaded();

    event EventHandler<WakeWordDetectedEventArgs>? WakeWordDetected;
    event EventHandler? WakeWordVerificationFailed;
    event EventHandler? VoiceCommandsSettingDisabled;

    // External-feed ownership — used during a recording session so the
    // receiver gets the raw PCM.
    bool HasActivePipelineSubscription { get; }
    bool IsStreamOpen { get; }
    DateTime? LastSpeechDecodeUtc { get; }
    bool ActiveSubscriptionSeededPreSpeech { get; }
    /// <param name="seedPreSpeech">
    /// When true (default), the buffered pre-speech audio is replayed into the receiver
    /// before the next live chunk arrives.
    /// </param>
    void BeginPipelineSubscription(Abstractions.Pipeline.IPipelineAudioReceiver receiver, bool seedPreSpeech = true);
    void EndPipelineSubscription();
    /// <summary>
    /// Waits up to timeout for the pipeline to be free; false means the subscription did not start.
    /// </summary>
    Task<bool> TryBeginPipelineSubscriptionAsync(Abstractions.Pipeline.IPipelineAudioReceiver receiver, bool seedPreSpeech, TimeSpan timeout);

    /// <summary>
    /// Re-reads persisted wake word configuration and reloads the voice commands,
    /// so new commands can trigger without requiring an app restart.
    /// </summary>
    Task RefreshAsync();

    /// <summary>
    /// Switches the continuous audio capture to the given microphone device.
    /// </summary>
    Task ApplyInputDeviceAsync(string deviceId);

    /// <summary>
    /// Frees the audio device by closing the capture, runs the work
    /// delegate, then reopens the capture.
    /// </summary>
    Task<bool> TryRunWithCaptureClosedAsync(Func<bool> whileClosed);

    /// <summary>
    /// Full lifecycle restart of the service.
    /// </summary>
    Task RestartAsync(string? audioDeviceId = null, System.Threading.CancellationToken cancellationToken = default);
}

public enum WakeWordModelStatus
{
    NotDownloaded,
    Downloading,
    Ready,
    Error
}
