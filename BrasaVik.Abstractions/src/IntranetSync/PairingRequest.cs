namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>A device's answer to a pairing QR code.</summary>
public sealed class PairingRequest
{
    public string Token { get; init; } = string.Empty;
    /// <summary>Base64 SubjectPublicKeyInfo of the device's P-256 key.</summary>
    public string EcdhPublicKey { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
}
