/*
 * Contract for the dictation pipeline. A caller starts recording or command mode, then either
 * stops and processes to get the resulting text, or cancels. Progress is reported through the
 * current state and through events for state changes, audio level, finished transactions, tier and
 * quota blocks, and automatic model switches.
 */
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Abstractions.Pipeline;

public enum PipelineState
{
    Idle,
    Listening,
    Processing,
    Injecting,
    Done,
    Error,
    Cancelled
}

public interface IPipelineOrchestrator
{
    Task StartRecordingAsync();
    /// <summary>
    /// Returns the processed text as a string. The token defaults to none, so callers may leave it
    /// out.
    /// </summary>
    Task<string> StopRecordingAndProcessAsync(CancellationToken cancellationToken = default);
    Task StartCommandModeAsync();
    void CancelRecording();
    Task WarmUpAudioAsync();

    PipelineState CurrentState { get; }
    bool LastInjectionAborted { get; }
    int FinishPhraseTruncateMs { get; set; }
    string? FinishPhraseTextToStrip { get; set; }

    event EventHandler<PipelineStateChangedEventArgs>? StateChanged;
    event EventHandler<float>? AudioLevelChanged;
    event EventHandler<TransactionCompletedEventArgs>? TransactionCompleted;
    event EventHandler<string>? TierGateBlocked;
    event EventHandler<string>? LlmQuotaFirstExceeded;
    event EventHandler<ModelAutoSwitchEvent>? ModelAutoSwitched;
}
