/*
 * Whether an environment switch for the device key took effect.
 */
namespace BrasaVik.Abstractions.Settings;

public enum DeviceEnvironmentSwitchOutcome
{
    Applied,
    Unavailable
}
