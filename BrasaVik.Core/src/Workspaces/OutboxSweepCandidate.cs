namespace BrasaVik.Core.Workspaces;

/// <summary>
/// An entity picked up by an outbox sweep, together with whether it is deleted.
/// </summary>
public sealed record OutboxSweepCandidate(string EntityType, string EntityId, bool Deleted);
