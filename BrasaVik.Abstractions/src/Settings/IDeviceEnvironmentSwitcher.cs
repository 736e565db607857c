namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Per-device environment switch, owned by the long-running process that holds the running
/// <see cref="IPlatformAuthService"/> instance and its registration gate.
/// </summary>
public interface IDeviceEnvironmentSwitcher
{
    /// <summary>
    /// Applies a change of the device key's environment for the given <paramref name="settings"/>.
    /// Returns <see cref="DeviceEnvironmentSwitchOutcome.Applied"/> when the switch was applied,
    /// otherwise <see cref="DeviceEnvironmentSwitchOutcome.Unavailable"/>.
    /// </summary>
    Task<DeviceEnvironmentSwitchOutcome> ApplyEnvironmentChangeAsync(AppSettings settings, string newEnvironment);
}
