/*
 * Outcome of an attempt to register this device.
 */
namespace BrasaVik.Abstractions.Settings;

public enum DeviceRegistrationOutcome
{
    Succeeded,
    Rejected,
    Unavailable,
    RecoveryRequired
}
