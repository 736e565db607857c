/*
 * Immutable result of a dictation test run that gathers step results, a timeline, metrics,
 * accuracy and verbose logs; strings and lists default to empty rather than null.
 */
namespace BrasaVik.Abstractions.Diagnostics;

public sealed record DictationTestResult
{
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// The start time is held as a string, not a DateTime, so its format is whatever the producer
    /// writes.
    /// </summary>
    public string StartedAtUtc { get; init; } = string.Empty;

    public string Outcome { get; init; } = string.Empty;

    public IReadOnlyList<DiagnosticStepResult> Steps { get; init; } = Array.Empty<DiagnosticStepResult>();

    public IReadOnlyList<TimelineEvent> Timeline { get; init; } = Array.Empty<TimelineEvent>();

    public DictationTestMetrics Metrics { get; init; } = new();

    public DictationAccuracy Accuracy { get; init; } = new();

    public IReadOnlyList<string> VerboseLogs { get; init; } = Array.Empty<string>();

    /// <summary>
    /// This is only a flag; nothing in this record limits the length of VerboseLogs.
    /// </summary>
    public bool VerboseLogsTruncated { get; init; }
}
