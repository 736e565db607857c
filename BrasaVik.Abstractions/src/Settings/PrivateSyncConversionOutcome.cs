/*
 * Result of a Standard or Private sync conversion, separating success, no-op, rejection, failure
 * and precondition cases.
 */
namespace BrasaVik.Abstractions.Settings;

public enum PrivateSyncConversionOutcome
{
    Success,
    AlreadyInTargetState,
    Rejected,
    Failed,
    NoAccount,
    CloudSyncOff,
    DisableNotAuthorized,
    KeyRejected,
    TemporarilyBlocked,
    SessionNotElevated,
    CompletedWithProviderRollForward
}
