using System.Security.Cryptography;
using System.Text;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Settings;

/// <summary>
/// AES-256-GCM for secrets kept at rest (API keys, SendKeys text). The master key is created once
/// and lives in the secure credential store. An unreadable store is never taken for a missing
/// key: that would mint a new key and orphan every secret sealed with the old one.
/// </summary>
public sealed class ApiKeyEncryptionService
{
    internal const string MasterKeyName = "api_key_master_key";
    private const int TagSize = 16;

    private readonly ISecureCredentialStore _store;
    private readonly ILogger<ApiKeyEncryptionService> _logger;
    private readonly SemaphoreSlim _keyLock = new(1, 1);
    private byte[]? _key;

    public ApiKeyEncryptionService(ISecureCredentialStore store, ILogger<ApiKeyEncryptionService> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>Returns base64 of ciphertext followed by the tag, and base64 of the 12-byte nonce.</summary>
    public async Task<(string Encrypted, string Nonce)> EncryptAsync(string plaintext)
    {
        var key = await GetKeyAsync(create: true).ConfigureAwait(false)
            ?? throw new CredentialStoreUnavailableException("secure credential store unavailable; cannot encrypt");
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var sealedBytes = new byte[plain.Length + TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length));
        return (Convert.ToBase64String(sealedBytes), Convert.ToBase64String(nonce));
    }

    /// <summary>Null when the key is missing or unreadable, or the data fails authentication.</summary>
    public async Task<string?> DecryptAsync(string encrypted, string nonce)
    {
        var key = await GetKeyAsync(create: false).ConfigureAwait(false);
        if (key is null)
        {
            _logger.LogWarning("No readable master key; cannot decrypt the stored secret");
            return null;
        }
        try
        {
            var sealedBytes = Convert.FromBase64String(encrypted);
            var plain = new byte[sealedBytes.Length - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(Convert.FromBase64String(nonce), sealedBytes.AsSpan(0, plain.Length),
                sealedBytes.AsSpan(plain.Length), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or OverflowException or ArgumentException)
        {
            _logger.LogError(ex, "Stored secret failed to decrypt");
            return null;
        }
    }

    private async Task<byte[]?> GetKeyAsync(bool create)
    {
        if (_key is not null) return _key;
        await _keyLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_key is not null) return _key;
            var lookup = await _store.TryGetCredentialAsync(MasterKeyName).ConfigureAwait(false);
            if (lookup.Status == CredentialLookupStatus.Unavailable)
            {
                _logger.LogWarning("Secure credential store unavailable while reading the master key");
                return null;
            }
            if (lookup.Status == CredentialLookupStatus.Found)
            {
                try { return _key = Convert.FromBase64String(lookup.Value!); }
                catch (FormatException ex) { _logger.LogError(ex, "Stored master key is not valid base64"); return null; }
            }
            if (!create) return null;
            var key = RandomNumberGenerator.GetBytes(32);
            await _store.SetCredentialAsync(MasterKeyName, Convert.ToBase64String(key)).ConfigureAwait(false);
            _logger.LogInformation("Created the API-key master key");
            return _key = key;
        }
        finally
        {
            _keyLock.Release();
        }
    }
}
