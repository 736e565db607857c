namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// Timestamped marks along one dictation, recorded only while a diagnostic run has armed it.
/// </summary>
public interface IDiagnosticTimeline
{
    bool IsArmed { get; }
    /// <summary>True while a self-test wants its transcription kept out of the focused app.</summary>
    bool SuppressInjection { get; }
    void Mark(string name, string? detail = null);
}
