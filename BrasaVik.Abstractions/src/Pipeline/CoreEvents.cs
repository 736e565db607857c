using System;
using BrasaVik.Abstractions.History;

namespace BrasaVik.Abstractions.Pipeline;

/// <summary>
/// Event arguments for a watchdog recovery notification.
/// </summary>
public class WatchdogRecoveryEventArgs : EventArgs
{
    /// <summary>
    /// The pipeline phase at which the stall was detected.
    /// </summary>
    public required WatchdogPhase Phase { get; init; }

    /// <summary>
    /// The time elapsed when the stall was detected.
    /// </summary>
    public required TimeSpan Elapsed { get; init; }
}

/// <summary>
/// Event arguments for a pipeline state transition event.
/// </summary>
public class PipelineStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// The state the pipeline was in before this change.
    /// </summary>
    public required PipelineState OldState { get; init; }

    /// <summary>
    /// The state the pipeline transitioned to.
    /// </summary>
    public required PipelineState NewState { get; init; }

    /// <summary>
    /// An optional error message.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Event arguments for a transaction completion notification.
/// </summary>
public class TransactionCompletedEventArgs : EventArgs
{
    /// <summary>
    /// The record of the completed transaction.
    /// </summary>
    public required TransactionRecord Record { get; init; }
}
