namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Cloud sync status shown to the user.
/// </summary>
public enum CloudSyncState
{
    Disabled,
    Syncing,
    Synced,
    EncryptionPending,
    LinkingDevice,
    AuthExpired,
    Failing
}
