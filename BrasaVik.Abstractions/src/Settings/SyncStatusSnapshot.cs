namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Immutable snapshot of one sync pass; a fresh instance starts Disabled, with privacy Unknown, zero counts
/// and empty detail lists.
/// </summary>
public sealed record SyncStatusSnapshot
{
    public CloudSyncState State { get; init; } = CloudSyncState.Disabled;

    /// <summary>
    /// Null until a sync succeeds; compare with LastAttemptUtc to tell whether the latest attempt
    /// failed.
    /// </summary>
    public DateTime? LastSuccessUtc { get; init; }

    public DateTime? LastAttemptUtc { get; init; }

    public string? LastErrorMessage { get; init; }

    public int PulledChanges { get; init; }

    public int PushedChanges { get; init; }

    public int RejectedChanges { get; init; }

    public int EncryptionPendingChanges { get; init; }

    public int UndecryptableChanges { get; init; }

    public int SupersededChanges { get; init; }

    /// <summary>
    /// Matches the QuarantinedDetails entries one-to-one, as RejectedChanges matches
    /// RejectedDetails.
    /// </summary>
    public int QuarantinedChanges { get; init; }

    /// <summary>
    /// One entry per rejected change.
    /// </summary>
    public IReadOnlyList<SyncEntityIssue> RejectedDetails { get; init; } =
        Array.Empty<SyncEntityIssue>();

    /// <summary>
    /// One entry per quarantined change.
    /// </summary>
    public IReadOnlyList<SyncEntityIssue> QuarantinedDetails { get; init; } =
        Array.Empty<SyncEntityIssue>();

    /// <summary>
    /// How many changes the most recent identity switch destroyed.
    /// </summary>
    public int DestroyedOnIdentitySwitchChanges { get; init; }

    /// <summary>
    /// Null when no identity switch has happened.
    /// </summary>
    public DateTime? IdentitySwitchAtUtc { get; init; }

    public SyncPrivacyMode PrivacyMode { get; init; } = SyncPrivacyMode.Unknown;
}
