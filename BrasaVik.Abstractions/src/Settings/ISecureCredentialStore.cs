namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Secure credential persistence. Callers must treat a failed read like a storage
/// read failure rather than as absence.
/// </summary>
public interface ISecureCredentialStore
{
    /// <summary>
    /// Credential read with soft error handling: returns the stored value, or null
    /// when absent or when the read cannot be completed. Callers whose decision
    /// depends on the distinction use <see cref="TryGetCredentialAsync"/> or
    /// <see cref="GetCredentialCandidatesAsync"/>, which can report an incomplete
    /// read as <see cref="CredentialLookupStatus.Unavailable"/> instead of NotFound.
    /// </summary>
    Task<string?> GetCredentialAsync(string key);

    /// <summary>
    /// Overwrites whatever value is stored under the key; keys are opaque strings compared as
    /// given.
    /// </summary>
    Task SetCredentialAsync(string key, string value);

    /// <summary>
    /// Deletes the stored credential for <paramref name="key"/>.
    /// </summary>
    Task DeleteCredentialAsync(string key);

    /// <summary>
    /// Tri-state lookup: Found with the stored value, NotFound with no value,
    /// or Unavailable when the read could not be completed.
    /// The default implementation projects an untyped store conservatively:
    /// non-null is Found, null is NotFound (never Unavailable).
    /// </summary>
    public async Task<CredentialLookup> TryGetCredentialAsync(string key)
    {
        // ConfigureAwait(false) keeps the continuation off any captured UI context, so these
        // default bodies can be awaited from UI code without deadlocking.
        var value = await GetCredentialAsync(key).ConfigureAwait(false);
        // A null from the soft read cannot be told apart from a failed read, so this default never
        // yields Unavailable; stores that can detect failure must override it.
        return value is null ? CredentialLookup.NotFound : CredentialLookup.Found(value);
    }

    /// <summary>
    /// Ordered credential candidates for a migration decision. The default
    /// implementation projects <see cref="TryGetCredentialAsync"/>: a found value
    /// becomes a single candidate, Unavailable stays Unavailable, and anything
    /// else is NotFound.
    /// </summary>
    public async Task<CredentialCandidates> GetCredentialCandidatesAsync(string key)
    {
        // Deconstruction relies on the positional record struct, so Status and Value are the two
        // components in declared order.
        var (status, value) = await TryGetCredentialAsync(key).ConfigureAwait(false);
        // The value! is sound only for Found, whose factory always sets Value; any unrecognised
        // status falls to NotFound.
        return status switch
        {
            CredentialLookupStatus.Found => CredentialCandidates.Found([value!]),
            CredentialLookupStatus.Unavailable => CredentialCandidates.Unavailable,
            _ => CredentialCandidates.NotFound,
        };
    }
}
