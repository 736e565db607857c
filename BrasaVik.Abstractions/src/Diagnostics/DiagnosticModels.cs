using System.Runtime.InteropServices;

namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>One step of a self-test, with status and optional duration.</summary>
[StructLayout(LayoutKind.Auto)]
public sealed record DiagnosticStepResult
{
    /// <summary>Step name.</summary>
    public string Step { get; init; } = string.Empty;

    /// <summary>Status string.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>Skip reason.</summary>
    public string? SkipReason { get; init; }

    /// <summary>Duration ms.</summary>
    public double? DurationMs { get; init; }

    /// <summary>Error type.</summary>
    public string? ErrorType { get; init; }

    /// <summary>Error message.</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>Named timeline event with offset from trigger (T+ ms).</summary>
/// <param name="Name">Event name.</param>
/// <param name="Detail">Event detail.</param>
/// <param name="TMs">Offset ms.</param>
public sealed record TimelineEvent(string Name, string Detail, double TMs);

/// <summary>Behavior/latency metrics for a dictation self-test.</summary>
public sealed record DictationTestMetrics
{
    /// <summary>Trigger to overlay ms.</summary>
    public double? TriggerToOverlayMs { get; init; }

    /// <summary>Trigger to listening ms.</summary>
    public double? TriggerToListeningMs { get; init; }

    /// <summary>Mic open ms.</summary>
    public double? MicOpenMs { get; init; }

    /// <summary>ASR model load ms.</summary>
    public double? AsrModelLoadMs { get; init; }

    /// <summary>Whether model load was cold.</summary>
    public bool? AsrModelLoadWasCold { get; init; }

    /// <summary>Speech end to injected ms.</summary>
    public double? SpeechEndToInjectedMs { get; init; }

    /// <summary>End to end ms.</summary>
    public double? EndToEndMs { get; init; }

    /// <summary>Wake word spin up ms.</summary>
    public double? WakeWordSpinUpMs { get; init; }

    /// <summary>Wake word detect latency ms.</summary>
    public double? WakeWordDetectLatencyMs { get; init; }

    /// <summary>Wake to listening ms.</summary>
    public double? WakeToListeningMs { get; init; }
}

/// <summary>Accuracy result comparing expected vs actual transcription.</summary>
public sealed record DictationAccuracy
{
    /// <summary>Expected phrase.</summary>
    public string ExpectedPhrase { get; init; } = string.Empty;

    /// <summary>Actual transcription.</summary>
    public string ActualTranscription { get; init; } = string.Empty;

    /// <summary>Word error rate.</summary>
    public double WordErrorRate { get; init; }
}
