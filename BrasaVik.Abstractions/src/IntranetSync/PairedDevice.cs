namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>A device paired for intranet sync.</summary>
public sealed class PairedDevice
{
    /// <summary>
    /// Strings default to empty rather than null when an initializer leaves them unset.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
    public DateTime PairedAtUtc { get; init; }
    public DateTime? LastSyncAtUtc { get; init; }
    public bool IsRevoked { get; init; }
}
