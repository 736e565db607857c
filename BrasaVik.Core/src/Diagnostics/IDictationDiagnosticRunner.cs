using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Runs the dictation test: automated checks, then live steps, ended by Complete.
/// </summary>
public interface IDictationDiagnosticRunner
{
    string LastLiveTranscription { get; }
    DictationAccuracy LastAccuracy { get; }

    /// <summary>
    /// Single-flight guard. True while a test is active.
    /// </summary>
    bool IsTestActive { get; }

    /// <summary>
    /// Tries to start a run. Returns false if one is already active.
    /// </summary>
    bool TryBegin(string appVersion);

    // Automated steps
    Task<DiagnosticStepResult> RunAutomatedReadinessAsync(CancellationToken ct = default);
    Task<DiagnosticStepResult> RunWakeWordEngineCheckAsync(CancellationToken ct = default);

    // Live steps
    Task<DiagnosticStepResult> RunLiveDictationAsync(CancellationToken ct = default);
    Task<DiagnosticStepResult> RunLiveWakeWordAsync(CancellationToken ct = default);

    /// <summary>
    /// Records that the user skipped a step so the final result can show it.
    /// </summary>
    void RecordUserSkipped(string stepName);

    /// <summary>
    /// Builds the final result from whether any live step ran and whether any step failed.
    /// </summary>
    DictationTestResult Complete(bool anyLiveStepRan, bool anyStepFailed);
}
