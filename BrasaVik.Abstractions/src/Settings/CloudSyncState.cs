/*
 * Cloud sync status: disabled, starting, active, paused, linking, or one of two error states.
 */
namespace BrasaVik.Abstractions.Settings;

public enum CloudSyncState
{
    Disabled,
    Initializing,
    Active,
    Paused,
    Linking,
    AuthExpired,
    ServerUnreachable
}
