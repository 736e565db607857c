namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Local trust state for a stored per-device key. RejectedByServer means the server explicitly
/// rejected this key. Unknown is any uncertain state (transport failure, unexpected status).
/// </summary>
public enum DeviceCredentialState
{
    Valid,
    RejectedByServer,
    Unknown,
}
