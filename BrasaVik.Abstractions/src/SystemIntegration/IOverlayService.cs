using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// On-screen overlay for dictation state, audio level, duration and results.
/// </summary>
public interface IOverlayService
{
    Task ShowAsync();
    Task HideAsync();

    /// <summary>
    /// Synchronous hide for bypass / escape paths (X, Cancel, Send-window dismiss).
    /// Hides the window with no fade animation. Does NOT fire
    /// <see cref="CancelRequested"/>/<see cref="SendRequested"/> — those are user-action
    /// signals, not bypass signals.
    /// </summary>
    void HideImmediate();

    /// <summary>
    /// Pushes pipeline state to the overlay display.
    /// </summary>
    Task UpdateStateAsync(OverlayState state);
    Task UpdateAudioLevelAsync(float level);
    Task UpdateDurationAsync(TimeSpan elapsed);
    Task ShowResultAsync(string text);
    Task UpdateStreamingTextAsync(string text);
    /// <summary>
    /// Finalized text is settled; draftText is the still-changing tail, empty by default.
    /// </summary>
    Task UpdateLiveTranscriptionAsync(string finalizedText, string draftText = "");
    /// <summary>
    /// Shows which workspace was resolved and why.
    /// </summary>
    Task UpdateResolvedWorkspaceAsync(string? workspaceName, string? resolveReason, Guid? workspaceId = null);
    bool IsVisible { get; }
    bool IsCopyMode { get; }
    bool IsOverlayActive { get; }
    event EventHandler? CancelRequested;
    event EventHandler? SendRequested;
    /// <summary>
    /// Workspace chosen in the overlay for this recording, if any.
    /// </summary>
    Guid? SelectedWorkspaceIdOverride { get; }

    /// <summary>
    /// Language code selected for this recording.
    /// </summary>
    string? SelectedLanguageOverride { get; }
    /// <summary>
    /// smartSelected marks a language picked automatically rather than by the user.
    /// </summary>
    Task SetLanguageSelectionAsync(string languageCode, bool smartSelected = false);
    /// <summary>
    /// Direction selects forward or backward through the languages.
    /// </summary>
    void CycleLanguage(int direction);

    /// <summary>
    /// Shows a result the user can copy.
    /// </summary>
    Task ShowCopyableResultAsync(string text);
    Task SetDeviceNameAsync(string deviceName);
}
