namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Result of a Standard/Private conversion attempt.
/// </summary>
public enum PrivateSyncConversionOutcome
{
    Completed,
    AlreadyEnabledElsewhere,
    PushRejected,
    Failed,
    NotSignedIn,
    CloudSyncDisabled,
    NotAuthorized
}
