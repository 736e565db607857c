/*
 * Holds per-transaction diagnostics as a mutable bag of settable properties: audio capture
 * figures, dead-air totals, ASR and LLM call counts and timings, reprocess and window-matching
 * context, mode flags, and error and retry state. TransactionRecord forwards its Status and
 * TransactionId to this object, so both share one stored value.
 */
namespace BrasaVik.Abstractions.History;

public class TransactionMetadata
{
    public int     AudioSegmentCount       { get; set; }
    public double  RecordingDurationSeconds { get; set; }
    public string? AudioFilePath           { get; set; }

    public double DeadAirSeconds  { get; set; }
    public int    DeadAirRunCount { get; set; }

    public int    AsrCallCount        { get; set; }
    public int    AsrFallbackCount    { get; set; }
    public int    AsrPreviewCallCount { get; set; }
    /// <summary>
    /// Defaults to an empty string, unlike the nullable LlmModel.
    /// </summary>
    public string AsrModel            { get; set; } = string.Empty;
    public double AsrDurationSeconds  { get; set; }

    public int    LlmCallCount       { get; set; }
    public string? LlmModel          { get; set; }
    public double  LlmDurationSeconds { get; set; }

    public Guid? LastReprocessWorkspaceId { get; set; }
    public bool  ReprocessUsesNoWorkspace { get; set; }

    public string? ActiveAppName    { get; set; }
    public string? WindowTitle      { get; set; }
    public Guid?   MatchedWorkspaceId   { get; set; }
    public string? MatchedWorkspaceName { get; set; }

    public bool WasStreaming   { get; set; }
    public bool WasCancelled  { get; set; }
    public bool WasCommandMode { get; set; }

    /// <summary>
    /// Defaults to Completed, so an entry that never sets a status reads as completed;
    /// TransactionRecord.Status reads and writes this same property.
    /// </summary>
    public TransactionStatus Status                { get; set; } = TransactionStatus.Completed;
    public string?           LastErrorCode         { get; set; }
    public string?           LastErrorMessage      { get; set; }
    public DateTime?         LastAttemptAt         { get; set; }
    public int               AttemptCount          { get; set; }
    public string?           TransactionId         { get; set; }
}
