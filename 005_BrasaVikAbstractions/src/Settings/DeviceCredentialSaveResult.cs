namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// NotConfirmed means the caller must not assume the key was stored.
/// </summary>
public enum DeviceCredentialSaveResult
{
    Confirmed,
    NotConfirmed,
}
