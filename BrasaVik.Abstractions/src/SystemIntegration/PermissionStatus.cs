namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// The state of one OS permission (microphone, accessibility). Unknown when it could not be read.
/// </summary>
public enum PermissionStatus
{
    Unknown,
    NotDetermined,
    Denied,
    Authorized
}
