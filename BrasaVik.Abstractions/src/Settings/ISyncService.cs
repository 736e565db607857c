namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// How the caller interprets why a sync cycle was requested.
/// </summary>
public enum SyncTrigger
{
    /// <summary>Regular sync: pull elements since the per-type watermark, then push pending.</summary>
    Regular,

    /// <summary>Full reconciliation now, instead of waiting for the regular one.</summary>
    Forced,

    /// <summary>
    /// Device discovery was interrupted during key setup; finish it before pulling or pushing.
    /// </summary>
    DeviceLinkingRecovery,
}

/// <summary>
/// What a requested cycle (or a completed one) will do or did.
/// </summary>
public enum SyncCycleKind
{
    /// <summary>Already in flight: the request was dropped.</summary>
    Skipped,

    /// <summary>Pull-then-push pipeline.</summary>
    RegularPull,

    /// <summary>Full reconciliation first, then push.</summary>
    ForcedReconciliation,

    /// <summary>Device-discovery recovery first, then normal sync work.</summary>
    DeviceLinking,

    /// <summary>Started by the user (sync now).</summary>
    Manual,
}

/// <summary>
/// One caller's cycle request. <c>Trigger</c> is diagnostics only: the effective reconciliation
/// flow is driven exactly by <see cref="ForceFullReconciliation"/>.
/// </summary>
/// <param name="Trigger">Why the caller is asking (diagnostics only).</param>
/// <param name="ForceFullReconciliation">Run reconciliation this cycle instead of waiting out the regular one.</param>
public sealed record SyncCycleRequest(SyncTrigger Trigger, bool ForceFullReconciliation = false);

/// <summary>
/// Raised once per cycle that actually runs, on whichever thread ran it; UI subscribers
/// marshal to the UI thread.
/// </summary>
public class SyncCompletedEventArgs : EventArgs
{
    /// <summary>Which pipeline actually ran.</summary>
    public SyncCycleKind CycleKind { get; init; }
    /// <summary>
    /// Counts round trips made during the cycle, separate from the item counts below.
    /// </summary>
    public int HttpCalls { get; init; }
    /// <summary>
    /// Success can be false while some pulled or pushed counts are still nonzero.
    /// </summary>
    public bool Success { get; init; }
    public int PulledChanges { get; init; }
    public int PushedChanges { get; init; }
    /// <summary>
    /// RejectedChanges counts the same rows that RejectedDetails describes.
    /// </summary>
    public int RejectedChanges { get; init; }
    /// <summary>Entries held because no encryption key was available for them ("encryption pending").</summary>
    public int EncryptionPendingChanges { get; init; }
    /// <summary>Convenience: true when at least one entry is waiting for an encryption key.</summary>
    public bool EncryptionPending => EncryptionPendingChanges > 0;
    /// <summary>Entries that could not be decrypted and were skipped.</summary>
    public int UndecryptableChanges { get; init; }
    /// <summary>
    /// QuarantinedDetails carries the per-entry reasons for this count.
    /// </summary>
    public int QuarantinedChanges { get; init; }
    /// <summary>
    /// Superseded entries are counted apart from rejected and quarantined ones.
    /// </summary>
    public int SupersededChanges { get; init; }
    /// <summary>
    /// True when the cycle stopped because the sync session is no longer valid and
    /// re-authentication is required.
    /// </summary>
    public bool AuthenticationExpired { get; init; }
    /// <summary>
    /// True when key setup was interrupted before device discovery finished; that discovery
    /// must be repaired before regular sync proceeds.
    /// </summary>
    public bool DeviceLinkPending { get; init; }

    /// <summary>
    /// True when a forced reconciliation completed only partially; callers treat this as
    /// "reconciliation not done" and retry.
    /// </summary>
    public bool ReconciliationIncomplete { get; init; }
    /// <summary>True when sync has not been configured.</summary>
    public bool NotConfigured { get; init; }
    /// <summary>Effective privacy mode captured at cycle start.</summary>
    public SyncPrivacyMode PrivacyMode { get; init; }
    /// <summary>
    /// Null when the cycle produced no error text; check Success rather than this field to decide
    /// failure.
    /// </summary>
    public string? ErrorMessage { get; init; }
    /// <summary>Details of the changes rejected during the cycle. Empty for ordinary completions.</summary>
    public IReadOnlyList<SyncEntityIssue> RejectedDetails { get; init; } = [];
    /// <summary>Details of the entries quarantined during the cycle.</summary>
    public IReadOnlyList<SyncEntityIssue> QuarantinedDetails { get; init; } = [];
}

/// <summary>
/// Default interface members route SyncAsync(SyncCycleRequest) into SyncAsync(bool), so an
/// implementation needs only the abstract overloads.
/// </summary>
public interface ISyncService
{
    /// <summary>True when sync credentials are configured.</summary>
    Task<bool> IsConfiguredAsync();

    /// <summary>
    /// Runs one sync cycle for <paramref name="request"/> by forwarding its
    /// <see cref="SyncCycleRequest.ForceFullReconciliation"/> flag.
    /// </summary>
    public Task SyncAsync(SyncCycleRequest request, CancellationToken ct = default)
    {
        // Throws ArgumentNullException on a null request before any cycle starts.
        ArgumentNullException.ThrowIfNull(request);
        // Only the force flag is forwarded; the trigger is dropped here, so it cannot change which
        // pipeline runs.
        return SyncAsync(request.ForceFullReconciliation, ct);
    }

    /// <summary>Sync now with its natural pipeline (regular pull-then-push, or forced reconciliation).</summary>
    Task SyncAsync(CancellationToken ct = default);

    /// <summary>Manual "Sync Now" entry point: <paramref name="forceFullReconciliation"/> true forces reconciliation.</summary>
    Task SyncAsync(bool forceFullReconciliation, CancellationToken ct = default);

    /// <summary>Pull only: fetch changes since the last sync, apply adds/modifies, propagate deletions.</summary>
    Task PullAsync(CancellationToken ct = default);

    /// <summary>
    /// Push only: send the pending changes as a batch.
    /// <paramref name="conversion"/> tags the batch for a conversion;
    /// <see cref="SyncConversionDirection.None"/> sends plain normal pushes.
    /// </summary>
    Task<SyncPushOutcome> PushPendingChangesAsync(
        SyncConversionDirection conversion = SyncConversionDirection.None,
        CancellationToken ct = default);

    /// <summary>
    /// User-initiated pass that enqueues the current state of designated entities that
    /// have no pending change, so they go out on the next cycle. A pass may be bounded;
    /// callers loop until <see cref="RedirtyOutcome.Complete"/> is true.
    /// </summary>
    Task<RedirtyOutcome> RedirtyDesignatedEntitiesAsync(CancellationToken ct = default);

    /// <summary>
    /// Count of pending changes still waiting to be sent.
    /// </summary>
    Task<int> CountPendingDesignatedChangesAsync();

    /// <summary>
    /// Raised once per completed cycle; UI subscribers marshal to the UI thread.
    /// </summary>
    event EventHandler<SyncCompletedEventArgs>? SyncCompleted;
}

/// <summary>
/// Why one server-rejected change could not advance. The workspace fields are optional
/// context and stay null when it is missing.
/// </summary>
public sealed record SyncEntityIssue
{
    /// <summary>
    /// Required members must be set in the object initializer; the compiler rejects construction
    /// without them.
    /// </summary>
    public required string EntityType { get; init; }

    public required string EntityId { get; init; }

    /// <summary>
    /// Free text meant for display, not for branching on.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Null when the entity's workspace is unknown.
    /// </summary>
    public string? WorkspaceName { get; init; }

    public string? ParentWorkspaceId { get; init; }
}

/// <summary>
/// Per-batch push result. Pushed = rows acknowledged this cycle. Rejected = rows the
/// service failed. HeldForEncryption = rows held unpushed because no encryption key
/// was available.
/// </summary>
public sealed record SyncPushOutcome
{
    /// <summary>
    /// The three counts describe one batch; a zero in every field means nothing was sent or held.
    /// </summary>
    public int Pushed { get; init; }
    public int Rejected { get; init; }
    public int HeldForEncryption { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, so callers can enumerate without a check.
    /// </summary>
    public IReadOnlyList<SyncEntityIssue> RejectedDetails { get; init; } = [];
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// One bounded redirty pass: how many entries were enqueued (0 with Complete = true
/// means nothing was pending, not an error) and whether the pass completed
/// (false just means call again).
/// </summary>
public readonly record struct RedirtyOutcome(int EntriesEnqueued, bool Complete);
