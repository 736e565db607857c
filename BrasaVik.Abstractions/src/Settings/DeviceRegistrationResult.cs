namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Result of registering this device, with the id of a device awaiting recovery, if any.
/// </summary>
public sealed record DeviceRegistrationResult(DeviceRegistrationOutcome Outcome, string? PendingRecoveryDeviceId);
