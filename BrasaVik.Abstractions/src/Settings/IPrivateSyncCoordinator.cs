namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Coordinates conversion between Standard and Private cloud sync. The coordinator owns the
/// pending conversion state, so it survives the Private Sync window being closed and reopened.
/// </summary>
public interface IPrivateSyncCoordinator
{
    /// <summary>
    /// Pending conversion direction: <see cref="SyncConversionDirection.None"/> when
    /// nothing is interrupted.
    /// </summary>
    SyncConversionDirection PendingDirection { get; }

    /// <summary>Raised whenever <see cref="PendingDirection"/> changes.</summary>
    event EventHandler<SyncConversionDirection>? PendingDirectionChanged;

    /// <summary>Re-reads the stored pending direction.</summary>
    Task<SyncConversionDirection> RefreshPendingDirectionAsync();

    /// <summary>
    /// Converts Standard sync to Private.
    /// </summary>
    Task<PrivateSyncConversionResult> EnableAsync(CancellationToken ct = default);

    /// <summary>
    /// Converts Private sync back to Standard.
    /// </summary>
    Task<PrivateSyncConversionResult> DisableAsync(CancellationToken ct = default);

    /// <summary>Unlocks with the recovery key.</summary>
    Task<UnlockResult> UnlockAsync(string recoveryKey, CancellationToken ct = default);

    /// <summary>Retries / resumes remaining conversion work.</summary>
    Task ResumePendingAsync(CancellationToken ct = default);
}
