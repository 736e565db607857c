namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Storage contract for the USK (settings-encryption key) of the signed-in account.
/// No raw USK, per-account device key, or user password material may appear in any log or
/// exception message from this interface or its implementation.
/// </summary>
public interface IUskProvider
{
    /// <summary>
    /// Reads the USK for the signed-in account. Returns <c>null</c> when not signed in,
    /// when no secure local store is available, or when no USK has been saved yet for this user.
    /// </summary>
    Task<byte[]?> GetUskAsync();

    /// <summary>
    /// Persists the USK for the signed-in account. Silently does nothing — without throwing —
    /// when there is no signed-in account yet.
    /// </summary>
    Task SetUskAsync(byte[] usk);

    /// <summary>
    /// Clears the USK saved for the signed-in account. Silently does nothing when there is no
    /// signed-in account or no USK has been saved for this user yet.
    /// </summary>
    Task ClearUskAsync();

    /// <summary>Whether a USK is currently saved for the signed-in account. False when not signed in or when none saved.</summary>
    Task<bool> HasUskAsync();

    /// <summary>
    /// The owner id the current USK (if any) is bound to — <c>null</c> when not signed in.
    /// </summary>
    Task<string?> GetUskOwnerIdAsync();

    /// <summary>
    /// Monotonic version that changes whenever the account/device key basis changes,
    /// so sync workers can detect a stale basis.
    /// </summary>
    long ChangeToken { get; }
}
