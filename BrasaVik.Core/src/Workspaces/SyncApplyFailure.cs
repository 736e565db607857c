namespace BrasaVik.Core.Workspaces;

/// <summary>
/// One <c>sync_quarantine</c> row: a remote change that repeatedly failed to apply
/// and has been (or is being) parked out of the incremental pull loop.
/// </summary>
public sealed class SyncApplyFailure
{
    /// <summary>One of <c>workspace</c> / <c>workspace_entry</c> / <c>command_mapping_group</c> / <c>command_mapping</c> /
    /// <c>app_favorite</c> / <c>recognition_word</c> /
    /// <c>ai_provider</c> / <c>ai_model</c>.</summary>
    public required string EntityType { get; init; }

    /// <summary>
    /// Identifier of the changed entity within its EntityType; quarantine rows are read per entity
    /// type and id pair.
    /// </summary>
    public required string EntityId { get; init; }

    /// <summary>The version of the quarantined change (matches the cursor page it came from).</summary>
    public long Version { get; init; }

    /// <summary>The most recent apply failure message, unmodified.</summary>
    public string? Reason { get; init; }

    /// <summary>How many apply attempts have failed — drives the exponential backoff schedule.</summary>
    public int AttemptCount { get; init; }

    /// <summary>
    /// Time of the first failed apply; kept while retries continue so the failure's age can be
    /// measured against the quarantine window.
    /// </summary>
    public DateTime FirstFailedAtUtc { get; init; }

    /// <summary>
    /// Time of the most recent failed attempt, from which the next backoff delay is counted.
    /// </summary>
    public DateTime LastAttemptAtUtc { get; init; }

    /// <summary>Set once the failure has aged past the quarantine window; <c>null</c> while still retrying inline.</summary>
    public DateTime? QuarantinedAtUtc { get; init; }
}
