namespace BrasaVik.Core.Events;

/// <summary>
/// Raised on every ASR or LLM request that fails because the model is missing
/// or the configured provider isn't reachable. The notification popup listens
/// for this and surfaces a banner with a download / configure action.
///
/// The publisher passes a human-readable model display name (never a raw URL)
/// and, when the event is specific to a single workspace (being cleaned by
/// that workspace's LLM), that workspace's id so the popup can deep-link to
/// the right config dialog. Workspace-less callers (transcription test runs,
/// hold-to-talk with no workspace attached) leave WorkspaceId null.
/// </summary>
public sealed record ModelErrorEvent(
    ModelErrorKind Kind,
    string ModelDisplayName,
    bool IsWorkspaceOverride,
    Guid? WorkspaceId);
