namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Display state of the always-on-top status overlay.
/// </summary>
public enum OverlayState
{
    /// <summary>Idle — ready for the next dictation.</summary>
    Ready,

    /// <summary>Actively dictating — audio is being recorded for transcription.</summary>
    Listening,

    /// <summary>Transcribing or injecting text after a dictation session.</summary>
    Processing,

    /// <summary>Transcription or injection completed successfully.</summary>
    Done,

    /// <summary>An error occurred in the current session.</summary>
    Error,
}
