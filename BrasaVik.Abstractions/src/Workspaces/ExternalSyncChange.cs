namespace BrasaVik.Abstractions.Workspaces;

/// <summary>
/// Single change pushed by an external planner into a workspace, identified
/// by the entity type, the entity identifier, and the operation to apply.
/// </summary>
public sealed record ExternalSyncChange(
    string EntityType,
    string EntityId,
    string Operation
);
