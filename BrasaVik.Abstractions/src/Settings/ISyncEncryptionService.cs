namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Cloud sync data encryption and decryption. When encryption is available, outgoing sync
/// entity data is encrypted as <c>"iskse:v1:..."</c> envelopes before push; otherwise it is
/// sent as plaintext (e.g. not signed in).
/// </summary>
public interface ISyncEncryptionService
{
    /// <summary>
    /// Encrypts <paramref name="plaintext"/> if encryption is available.
    /// Otherwise returns it unchanged.
    /// </summary>
    Task<string> EncryptAsync(string plaintext);

    /// <summary>
    /// Decrypts a value produced by <see cref="EncryptAsync"/>. Non-envelope inputs are returned unchanged
    /// (legacy / plaintext data that predates encryption). Throws if the input is a well-formed "iskse:v1"
    /// envelope we cannot decrypt (no key material) — callers that want best-effort behaviour should treat
    /// that as a skip rather than crash.
    /// </summary>
    Task<string> DecryptAsync(string ciphertext);

    /// <summary>
    /// Cheap check: would <see cref="EncryptAsync"/> actually produce an encrypted envelope right now?
    /// </summary>
    Task<bool> CanEncryptAsync();

    /// <summary>
    /// Decrypt-side companion of <see cref="CanEncryptAsync"/>: would <see cref="DecryptAsync"/>
    /// actually produce a correct result right now?
    /// </summary>
    Task<bool> CanDecryptAsync();

    /// <summary>
    /// Structural-only classifier of <paramref name="value"/> as an envelope; never decrypts.
    /// </summary>
    bool IsStructurallyInvalidEnvelope(string? value);
}
