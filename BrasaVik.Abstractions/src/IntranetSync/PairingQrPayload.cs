namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>What the pairing QR code carries: where to connect, the one-time token and this side's ECDH key.</summary>
public sealed class PairingQrPayload
{
    public string InstanceId { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    /// <summary>Base64 SubjectPublicKeyInfo of the desktop's P-256 key.</summary>
    public string EcdhPublicKey { get; init; } = string.Empty;
    public DateTime ExpiresAt { get; init; }
    public string Version { get; init; } = string.Empty;
}
