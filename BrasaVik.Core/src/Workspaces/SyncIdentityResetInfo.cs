namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Fires once per <see cref="JwtSyncTransport.ResetSyncIdentityAsync"/> call (after
/// the secret + state + outbox + corpus purges have committed) so the UI tier
/// can surface a one-time notice on the next open — the
/// <see cref="P:BrasaVik.Shared.Sync.SyncReconciliationReport.IdentityReset"/> channel only rides
/// subsequent reconciliation rounds.
/// </summary>
public sealed record SyncIdentityResetInfo(int DestroyedPendingChanges, DateTime OccurredAtUtc);
