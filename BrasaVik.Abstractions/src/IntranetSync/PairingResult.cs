namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>What a successfully paired device receives.</summary>
public sealed class PairingResult
{
    public string AuthToken { get; init; } = string.Empty;
    public string InstanceId { get; init; } = string.Empty;
    public string InstanceName { get; init; } = string.Empty;
    /// <summary>The user sync key, AES-GCM encrypted with the ECDH-derived key; null when there is none.</summary>
    public string? WrappedUsk { get; init; }
}
