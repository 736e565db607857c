namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Tri-state outcome of one secure credential lookup (see
/// <see cref="ISecureCredentialStore.TryGetCredentialAsync"/>). Unavailable means
/// a read could not be completed; callers must not treat it as absence.
/// </summary>
public enum CredentialLookupStatus
{
    /// <summary>
    /// Found is the zero value, so default(CredentialLookup) reads as Found with a null Value;
    /// build instances through the factories.
    /// </summary>
    Found = 0,

    NotFound = 1,

    /// <summary>
    /// Unavailable means retry later, never treat the credential as absent.
    /// </summary>
    Unavailable = 2,
}

/// <summary>
/// The tri-state outcome of one credential lookup: the stored value when Found,
/// otherwise no value (NotFound = absent; Unavailable = indeterminate).
/// </summary>
public readonly record struct CredentialLookup(
    CredentialLookupStatus Status,
    string? Value = null)
{
    /// <summary>Found carrying the stored value.</summary>
    public static CredentialLookup Found(string value) => new(CredentialLookupStatus.Found, value);

    /// <summary>Confirmed absence: no value.</summary>
    public static CredentialLookup NotFound => new(CredentialLookupStatus.NotFound, null);

    /// <summary>No value and positively unknown; retry, never fall through to absence.</summary>
    public static CredentialLookup Unavailable => new(CredentialLookupStatus.Unavailable, null);
}

/// <summary>
/// Tri-state lookup carrying the ordered credential candidates when Found.
/// </summary>
public sealed record CredentialCandidates(
    CredentialLookupStatus Status,
    IReadOnlyList<string>? Candidates = null,
    string? RealSelection = null,
    bool KeystoreAvailable = false,
    bool LostWriter = false)
{
    /// <summary>Found with the ordered candidates.</summary>
    public static CredentialCandidates Found(IReadOnlyList<string> candidates) => new(CredentialLookupStatus.Found, candidates);

    /// <summary>No value found anywhere.</summary>
    public static CredentialCandidates NotFound => new(CredentialLookupStatus.NotFound, null);

    /// <summary>No data yet: the read could not be completed; retry, never fall through to absence.</summary>
    public static CredentialCandidates Unavailable => new(CredentialLookupStatus.Unavailable, null);
}
