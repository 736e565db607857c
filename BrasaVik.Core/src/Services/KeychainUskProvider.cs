/*
 * Keeps one byte array per signed-in user in the secure credential store, Base64-encoded under a
 * key built from the settings' PlatformAccount.UserId. Each store operation first reloads settings
 * to derive that key, so with no UserId reads return null or false and writes and clears do
 * nothing. Reads that find the store unavailable throw instead of reporting nothing stored. A
 * stored value that isn't valid Base64 is logged and treated as absent. Set and clear bump a
 * counter that callers can poll to notice changes.
 */
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// IUskProvider implementation backed by the platform secure credential store
/// (<see cref="ISecureCredentialStore"/>).
/// </summary>
public sealed class KeychainUskProvider : IUskProvider
{
    private readonly ISecureCredentialStore _credentialStore;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<KeychainUskProvider> _logger;
    /// <summary>
    /// Incremented after each completed set or clear and read atomically through Interlocked, so a
    /// caller can compare two readings to tell whether the stored value changed; if the store call
    /// throws, the counter is not bumped.
    /// </summary>
    private long _changeToken;

    public long ChangeToken => Interlocked.Read(ref _changeToken);

    public KeychainUskProvider(
        ISecureCredentialStore credentialStore,
        ISettingsService settingsService,
        ILogger<KeychainUskProvider> logger)
    {
        _credentialStore = credentialStore;
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task<byte[]?> GetUskAsync()
    {
        var key = await GetKeychainKeyAsync();
        if (key is null)
        {
            return null;
        }

        // Unavailable is checked apart from NotFound so a keyring outage can't pass for a missing
        // value; any other status is judged only by whether Value is empty.
        var lookup = await _credentialStore.TryGetCredentialAsync(key);
        if (lookup.Status == CredentialLookupStatus.Unavailable)
        {
            // Fail loud (AP-7 US-013): an unavailable secure store must never masquerade as
            // "no USK stored" (docs/ap7/DECISIONS.md D-046).
            throw new CredentialStoreUnavailableException("secure credential store unavailable while reading the USK — retry when the keyring/Keychain is reachable");
        }

        var b64 = lookup.Value;
        if (string.IsNullOrEmpty(b64))
        {
            return null;
        }

        try
        {
            // A corrupt entry is logged and read as absent rather than thrown, unlike an
            // unavailable store.
            return Convert.FromBase64String(b64);
        }
        catch (FormatException ex)
        {
            _logger.LogError(ex, "USK stored in keychain is not valid Base64 — ignoring");
            return null;
        }
    }

    public async Task SetUskAsync(byte[] usk)
    {
        var key = await GetKeychainKeyAsync();
        if (key is null)
        {
            _logger.LogWarning("Cannot store USK — no UserId in settings");
            return;
        }

        var b64 = Convert.ToBase64String(usk);
        await _credentialStore.SetCredentialAsync(key, b64);
        // A null key above returns before this point, so a skipped write leaves the counter
        // unchanged.
        Interlocked.Increment(ref _changeToken);
        _logger.LogDebug("USK stored in keychain under key {Key}", key);
    }

    public async Task ClearUskAsync()
    {
        var key = await GetKeychainKeyAsync();
        if (key is null)
        {
            return;
        }

        await _credentialStore.DeleteCredentialAsync(key);
        Interlocked.Increment(ref _changeToken);
        _logger.LogDebug("USK cleared from keychain under key {Key}", key);
    }

    public async Task<string?> GetUskOwnerIdAsync()
    {
        // Uses the same UserId that GetKeychainKeyAsync puts into the key: for user "abc" the
        // owner is "abc" and the key is "usk_abc"; an empty id maps to null.
        var settings = await _settingsService.LoadAsync();
        var userId = settings.PlatformAccount?.UserId;
        return string.IsNullOrEmpty(userId) ? null : userId;
    }

    public async Task<bool> HasUskAsync()
    {
        var key = await GetKeychainKeyAsync();
        if (key is null)
        {
            return false;
        }

        var lookup = await _credentialStore.TryGetCredentialAsync(key);
        if (lookup.Status == CredentialLookupStatus.Unavailable)
        {
            // Fail loud (AP-7 US-013): an unavailable secure store must never read as "no USK" (D-046).
            throw new CredentialStoreUnavailableException("secure credential store unavailable while probing for the USK — retry when the keyring/Keychain is reachable");
        }

        var value = lookup.Value;
        return !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// Storage key format: "usk_{UserId}" — e.g. "usk_abc123def".
    /// Returns null when the user is not authenticated (no UserId).
    /// </summary>
    private async Task<string?> GetKeychainKeyAsync()
    {
        // Settings are reloaded on every call rather than cached, so a changed UserId moves all
        // operations to that user's slot on the next call.
        var settings = await _settingsService.LoadAsync();
        var userId = settings.PlatformAccount?.UserId;
        if (string.IsNullOrEmpty(userId))
        {
            return null;
        }

        return $"usk_{userId}";
    }
}
