using System.Security.Cryptography;
using System.Text;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// AES-256-GCM end-to-end encryption for cloud-synced content.
///
/// A per-envelope 96-bit nonce is CSPRNG-generated, so every push of the same row
/// yields a different ciphertext — deliberately, for confidentiality.
///
/// Ciphertext format:
/// <code>
/// E1$BASE64( NONCE(12B) || CIPHERTEXT(variable) || TAG(16B) )
/// </code>
/// </summary>
/// <remarks>
/// Encryption uses the key HKDF-derived from the account USK. Decryption tries
/// that key first, then a legacy key HKDF-derived from the built-in provider's
/// API key, so older envelopes still decrypt and are re-encrypted with the USK
/// key on the next push.
/// </remarks>
public sealed class SyncEncryptionService : ISyncEncryptionService
{
    /// <summary>
    /// Any value starting with this prefix is treated as an envelope; anything else passes through
    /// DecryptAsync unchanged.
    /// </summary>
    private const string EncryptedPrefix = "E1$";
    /// <summary>
    /// 96-bit nonce, the size AES-GCM uses directly; a random value per envelope keeps nonces from
    /// repeating under one key.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // Fixed domain separation for deriving the sync-envelope key; the USK
    // itself is never used directly as a key.
    private static readonly byte[] HkdfSalt = "brasavik-sync-e2ee-v1"u8.ToArray();
    /// <summary>
    /// The same salt and info are used for the legacy key, so only the input key material separates
    /// the two keys.
    /// </summary>
    private static readonly byte[] HkdfInfo = "content-encryption-aes256gcm"u8.ToArray();

    private readonly IUskProvider _uskProvider;
    private readonly IAiProviderService _aiProviderService;
    private readonly ILogger<SyncEncryptionService> _logger;

    // ── USK key cache ───────────────────────────────────────────────────
    // Keyed on what actually determines the result (owner + change token);
    // a probe that throws leaves the cache untouched. While _uskProbed &&
    // _uskCacheOwnerId == id && _uskCacheToken == token, _uskKey reflects the
    // settled probe. _uskKey == null with _uskProbed == true legitimately
    // means "no USK on this account".
    private byte[]? _uskKey;
    /// <summary>
    /// The owner is part of the cache key, so switching accounts never reuses the previous
    /// account's key.
    /// </summary>
    private string? _uskCacheOwnerId;
    private long _uskCacheToken;
    private bool _uskProbed;

    // Legacy-key cache, keyed on the built-in provider id and its API key.
    private byte[]? _legacyKey;
    private Guid? _legacyKeySourceProviderId;
    /// <summary>
    /// Holds the raw API key in memory so a rotation can be detected by comparing strings.
    /// </summary>
    private string? _legacyKeySourceApiKey;

    public SyncEncryptionService(
        IUskProvider uskProvider,
        IAiProviderService aiProviderService,
        ILogger<SyncEncryptionService> logger)
    {
        _uskProvider = uskProvider;
        _aiProviderService = aiProviderService;
        _logger = logger;
    }

    /// <summary>
    /// Encrypts a string for sync upload with the USK-derived key.
    /// Returns null if no USK is available.
    /// </summary>
    public async Task<string?> EncryptAsync(string plaintext)
    {
        // A null key is returned to the caller as null rather than writing plaintext out.
        var keyBytes = await GetOrDeriveKeyAsync();
        if (keyBytes == null)
        {
            return null;
        }

        return EncryptCore(keyBytes, plaintext);
    }

    private static string EncryptCore(byte[] key, string plaintext)
    {
        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);

        // GCM does not pad: the ciphertext is the same length as the plaintext, so 10 UTF-8 bytes
        // pack to 12+10+16 = 38 bytes.
        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);

        // Pack: prefix + nonce + ciphertext + tag
        var packed = new byte[NonceSize + ciphertext.Length + TagSize];
        Buffer.BlockCopy(nonce, 0, packed, 0, NonceSize);
        Buffer.BlockCopy(ciphertext, 0, packed, NonceSize, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, packed, NonceSize + ciphertext.Length, TagSize);

        // Base64 of 38 bytes is 52 characters, giving 55 characters with the prefix.
        return EncryptedPrefix + Convert.ToBase64String(packed);
    }

    /// <summary>
    /// Decrypts a string from server-synced data.
    /// If the value doesn't have the encrypted prefix, it's plaintext — returns as-is.
    /// Tries USK key first, then falls back to built-in provider API key.
    /// Returns null only if encrypted but no key source is available or decryption fails.
    /// </summary>
    public async Task<string?> DecryptAsync(string ciphertext)
    {
        if (ciphertext.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
        {
            var uskKey = await GetOrDeriveKeyAsync();
            if (uskKey != null)
            {
                // Failures with the USK key stay quiet, because legacy envelopes are expected to
                // fail here.
                var plain = DecryptCore(uskKey, ciphertext, suppressLog: true);
                if (plain != null)
                {
                    return plain;
                }
            }

            var legacyKey = await GetLegacyKeyAsync();
            if (legacyKey != null)
            {
                var plain = DecryptCore(legacyKey, ciphertext, suppressLog: false);
                if (plain != null)
                {
                    _logger.LogInformation("Sync content decrypted using legacy API-key fallback — will be re-encrypted with USK on next push");
                    return plain;
                }
            }

            // Returns null instead of the ciphertext, so a caller never treats envelope text as
            // content.
            _logger.LogWarning("Cannot decrypt sync content — no key succeeded (key mismatch or data corrupted)");
            return null;
        }

        // Plaintext (not encrypted) — return as-is
        return ciphertext;
    }

    private string? DecryptCore(byte[] key, string ciphertext, bool suppressLog)
    {
        try
        {
            var base64 = ciphertext[EncryptedPrefix.Length..];
            var packed = Convert.FromBase64String(base64);

            // An empty plaintext still gives 28 bytes, the smallest valid envelope.
            if (packed.Length < NonceSize + TagSize)
            {
                _logger.LogWarning("Invalid encrypted payload — too short");
                return null;
            }

            var nonce = packed[..NonceSize];
            // The ranges copy into new arrays; the ciphertext part may be empty.
            var ciphertextBytes = packed[NonceSize..^TagSize];
            var tag = packed[^TagSize..];

            var plaintextBytes = new byte[ciphertextBytes.Length];

            using var aesGcm = new AesGcm(key, TagSize);
            // Throws CryptographicException when the tag does not match, whether from a wrong key
            // or altered data.
            aesGcm.Decrypt(nonce, ciphertextBytes, tag, plaintextBytes);

            return Encoding.UTF8.GetString(plaintextBytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Wrong key, corrupted data, or invalid base64 — expected during USK migration
            if (!suppressLog)
            {
                _logger.LogWarning(ex, "Failed to decrypt sync content — key mismatch or data corrupted");
            }
            return null;
        }
    }

    /// <summary>
    /// True if <paramref name="value"/> carries the encrypted prefix but is
    /// structurally undecryptable (invalid base64, or a payload too short to
    /// hold a nonce + tag).
    ///
    /// Unlike a merely-unknown-key failure, a structurally invalid envelope can
    /// never decrypt with any key.
    /// </summary>
    public bool IsStructurallyInvalidEnvelope(string value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // 28 decoded bytes (12 nonce + 16 tag) is the minimum for a valid
        // envelope — see the check in DecryptCore.
        // Raw bytes needed for N input chars is 3*ceil(N/4): the floor form
        // ((N/4)*3) under-allocates by one on any length ≡ 1 mod 4, and
        // TryFromBase64Chars fails (never truncates) when the buffer is short.
        var payload = value.AsSpan(EncryptedPrefix.Length);
        // Sized one group of three above the exact decoded length, so a short buffer can never be
        // what makes decoding fail.
        var decoded = new byte[(payload.Length / 4 + 1) * 3];

        // Invalid base64 and a decoded length below 28 both count as invalid; a well-formed
        // envelope under an unknown key does not.
        return !Convert.TryFromBase64Chars(payload, decoded, out var written) || written < NonceSize + TagSize;
    }

    public async Task<bool> CanEncryptAsync()
    {
        return await GetOrDeriveKeyAsync() != null;
    }

    public async Task<bool> CanDecryptAsync()
    {
        // A cached "no USK" result skips the credential store, so only the legacy lookup is paid
        // for on each call.
        var uskKey = await GetOrDeriveKeyAsync();
        if (uskKey != null)
        {
            return true;
        }

        var legacyKey = await GetLegacyKeyAsync();
        return legacyKey != null;
    }

    // ── Private — Key Source: USK (canonical) ─────────────────

    private async Task<byte[]?> GetOrDeriveKeyAsync()
    {
        // Owner and token are read before the probe; a change made during the probe is caught on
        // the next call by the token.
        var ownerId = await _uskProvider.GetUskOwnerIdAsync();
        var token = _uskProvider.ChangeToken;

        // Cache hit: same (owner, change token) pair as the last settled probe.
        // _uskKey == null on a settled probe means "no USK"; returning it is
        // what stops the provider-vault probe firing on every envelope.
        if (_uskProbed && _uskCacheOwnerId == ownerId && _uskCacheToken == token)
        {
            return _uskKey;
        }

        byte[]? uskBytes;
        try
        {
            uskBytes = await _uskProvider.GetUskAsync();
        }
        catch (CredentialStoreUnavailableException ex)
        {
            // Infrastructure failure, not "no USK": leave the cache untouched
            // so the next call probes again.
            _logger.LogWarning(ex, "Credential store unavailable while probing for the USK — will re-probe on the next call");
            // Returns null without setting _uskProbed, so this failure is not cached as "no USK".
            return null;
        }

        byte[]? derived = null;
        if (uskBytes != null)
        {
            // HKDF-SHA256 the USK to a per-protocol sync key.
            derived = HKDF.DeriveKey(HashAlgorithmName.SHA256, uskBytes, 32, HkdfSalt, HkdfInfo);
        }

        // Cache fields are written without a lock; concurrent callers may each probe, and the last
        // writer wins.
        _uskKey = derived;
        _uskCacheOwnerId = ownerId;
        _uskCacheToken = token;
        _uskProbed = true;

        if (derived != null)
        {
            _logger.LogDebug("Sync encryption key derived from USK");
        }

        return derived;
    }

    // ── Private — Key Source: API Key (fallback for DECRYPT) ──

    private async Task<byte[]?> GetLegacyKeyAsync()
    {
        // The provider and key are looked up on every call, so a rotation is noticed before the
        // cache is used.
        var provider = await _aiProviderService.GetBuiltInProviderAsync();
        if (provider is null)
        {
            return null;
        }

        var apiKey = await _aiProviderService.GetApiKeyAsync(provider.Id);
        if (string.IsNullOrEmpty(apiKey))
        {
            return null;
        }

        if (_legacyKey != null
            && _legacyKeySourceProviderId == provider.Id
            && _legacyKeySourceApiKey == apiKey)
        {
            return _legacyKey;
        }

        // HKDF from the local API key for DECRYPT of old content
        var apiKeyBytes = Encoding.UTF8.GetBytes(apiKey);
        // Derived 32 bytes, AES-256, with the same HKDF parameters as the USK key.
        _legacyKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, apiKeyBytes, 32, HkdfSalt, HkdfInfo);

        _legacyKeySourceProviderId = provider.Id;
        _legacyKeySourceApiKey = apiKey;

        return _legacyKey;
    }
}
