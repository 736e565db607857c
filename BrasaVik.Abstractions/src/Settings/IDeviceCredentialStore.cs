namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Local OS-protected storage for the per-device API keys,
/// scoped (keyed) by API environment so switching environments cannot reuse
/// another environment's key.
/// </summary>
public interface IDeviceCredentialStore
{
    /// <summary>
    /// Persists the record for its environment and verifies it was stored.
    /// <see cref="DeviceCredentialSaveResult.NotPersisted"/> means the key did NOT confirm-persist:
    /// the caller MUST NOT rely on it being stored.
    /// </summary>
    Task<DeviceCredentialSaveResult> SaveAsync(DeviceCredentialRecord record);

    /// <summary>
    /// Returns the stored record, a confirmed-absent <c>NotFound</c>, or <c>Unavailable</c>
    /// when the underlying secure store could not be read for this environment.
    /// </summary>
    Task<DeviceCredentialLookup> LoadAsync(string environment);

    /// <summary>
    /// Removes only the record for <paramref name="environment"/>, and only if the currently stored
    /// key still equals the supplied <paramref name="rejectedKey"/>.
    /// </summary>
    Task<DeviceCredentialSaveResult> MarkRejectedAsync(string environment, string rejectedKey);
}
