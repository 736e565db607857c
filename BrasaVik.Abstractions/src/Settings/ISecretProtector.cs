namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Value is non-null only for Found via the factory; the constructor itself does not enforce this.
/// </summary>
public readonly record struct CredentialLookup(CredentialLookupStatus Status, string? Value)
{
    public static readonly CredentialLookup NotFound = new(CredentialLookupStatus.NotFound, null);

    /// <summary>
    /// A store that could not be read at all. Distinct from NotFound, which is a clean miss;
    /// a consumer that retires stale records has to know the difference before it erases one.
    /// </summary>
    public static readonly CredentialLookup Unavailable = new(CredentialLookupStatus.Unavailable, null);

    /// <summary>
    /// Found does not check for a null value.
    /// </summary>
    public static CredentialLookup Found(string value) => new(CredentialLookupStatus.Found, value);
}

public readonly record struct CredentialCandidates(
    CredentialLookupStatus Status,
    IReadOnlyList<string> Values)
{
    /// <summary>
    /// Miss and unavailable both carry an empty list, so Status, not Values.Count, tells them
    /// apart.
    /// </summary>
    public static readonly CredentialCandidates NotFound = new(CredentialLookupStatus.NotFound, []);

    /// <summary>
    /// A store that could not be read at all. Distinct from NotFound, which is a clean miss;
    /// a consumer that retires stale records has to know the difference before it erases one.
    /// </summary>
    public static readonly CredentialCandidates Unavailable = new(CredentialLookupStatus.Unavailable, []);
    /// <summary>
    /// Found with an empty list is possible, and Status then disagrees with the emptiness of
    /// Values.
    /// </summary>
    public static CredentialCandidates Found(IReadOnlyList<string> values) => new(CredentialLookupStatus.Found, values);
}

/// <summary>
/// Thrown where a lookup cannot return Unavailable and a miss must not be assumed.
/// </summary>
public sealed class CredentialStoreUnavailableException(string message) : Exception(message);
