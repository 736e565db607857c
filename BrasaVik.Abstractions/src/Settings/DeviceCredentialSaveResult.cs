namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// NotPersisted means the caller must not assume the key was stored.
/// </summary>
public enum DeviceCredentialSaveResult
{
    Saved,
    NotPersisted,
}
