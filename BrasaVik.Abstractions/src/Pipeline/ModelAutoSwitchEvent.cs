namespace BrasaVik.Abstractions.Pipeline;

/// <summary>
/// Raised when the active transcription model is switched automatically.
/// </summary>
/// <param name="FromModelId">The ID of the model that was previously active.</param>
/// <param name="ToModelId">The ID of the newly selected model.</param>
/// <param name="ToDisplayName">The friendly name of the newly selected model for display.</param>
/// <param name="Reason">The reason triggering the auto-switch.</param>
public sealed record ModelAutoSwitchEvent(
    string FromModelId,
    string ToModelId,
    string ToDisplayName,
    AutoSwitchReason Reason);
