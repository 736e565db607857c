namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Represents a local change that has not yet been synchronized to the remote server.
/// Rows are persisted in the <c>outbox</c> table with FIFO semantics: consecutive
/// updates to the same entity overwrite the existing upsert row, and a delete purges
/// prior pending rows for that entity (see the <c>AddPendingChangeAsync</c> helper in
/// <c>SqliteWorkspaceRepository</c> and the sync transports for the coalesce rules).
/// </summary>
public sealed class PendingChange
{
    /// <summary>
    /// A fresh GUID string per instance, so each queued change has its own row id even when several
    /// target the same entity.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();

    public required string EntityType { get; init; }

    public required string EntityId { get; init; }

    /// <summary>
    /// Either "upsert" or "delete" as written by the change tracker.
    /// </summary>
    public required string ChangeType { get; init; }

    /// <summary>
    /// JSON snapshot of the entity for upserts, or a tombstone timestamp for deletes; null when
    /// nothing could be read.
    /// </summary>
    public string? Payload { get; init; }

    /// <summary>
    /// Set in UTC when the instance is constructed, which gives the FIFO order of the outbox.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
