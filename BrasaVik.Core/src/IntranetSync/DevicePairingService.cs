/*
 * Pairs a mobile device with this desktop over the LAN through a one-time P-256 ECDH exchange and
 * stores the result. GeneratePairingQrAsync creates a keypair and keeps it in memory under a
 * random token that lasts five minutes. It returns a payload, and GenerateQrCodePng renders that
 * payload as JSON in a PNG QR code. CompletePairingAsync consumes the token once, derives the
 * shared secret from the mobile's public key, and splits it with HKDF into an encryption key and
 * an auth key. It stores the secret in the credential store and the device row, including a
 * SHA-256 hash of the auth token, in SQLite. Token validation, sync recording and revocation all
 * work on that table, and one semaphore serializes its writes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrasaVik.Abstractions.IntranetSync;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Sync;
using BrasaVik.Core.Workspaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace BrasaVik.Core.IntranetSync;

/// <summary>
/// ECDH key exchange pairing service for intranet sync.
/// Desktop generates a one-time EC P-256 keypair, encodes the public key +
/// token + endpoint in a QR code, mobile scans, performs ECDH, derives a
/// shared secret, and the devices are paired.
/// </summary>
public sealed class DevicePairingService : IDevicePairingService, IDisposable
{
    // Token validity window
    private static readonly TimeSpan TokenTtl = TimeSpan.FromMinutes(5);

    // HKDF info strings
    private static readonly byte[] EncKeyInfo = "brasavik-enc-key"u8.ToArray();
    /// <summary>
    /// The same ECDH secret fed through HKDF with these two different info labels yields two
    /// independent 32-byte keys, so the mobile must derive with identical labels to get matching
    /// keys.
    /// </summary>
    private static readonly byte[] AuthKeyInfo = "brasavik-auth-key"u8.ToArray();

    // Pending ECDH token store: token -> attempt details
    private readonly ConcurrentDictionary<string, PairingAttempt> _pendingAttempts = new();

    private readonly SqliteWorkspaceRepository _repository;
    /// <summary>
    /// Holds each device's base64 shared secret under "intranet_sync_{deviceId}": written at
    /// pairing, read by GetSharedSecretForDeviceAsync, deleted on revocation.
    /// </summary>
    private readonly ISecureCredentialStore _credentialStore;
    private readonly IUskProvider _uskProvider;
    private readonly ILogger<DevicePairingService> _logger;
    /// <summary>
    /// No connection is kept open; every operation opens its own through OpenConnectionAsync and
    /// disposes it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Sent in both the QR payload and the pairing result, and identical on every run on the same
    /// machine because it is derived only from the machine name.
    /// </summary>
    private readonly string _instanceId;
    /// <summary>
    /// A single permit, so inserts, revocations and sync timestamps reach SQLite one at a time
    /// within this instance; the read paths do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);

    public int SyncServerPort { get; set; }

    public DevicePairingService(
        SqliteWorkspaceRepository repository,
        ISecureCredentialStore credentialStore,
        IUskProvider uskProvider,
        ILogger<DevicePairingService> logger)
    {
        _repository = repository;
        _credentialStore = credentialStore;
        _uskProvider = uskProvider;
        _logger = logger;

        // Stable instance ID based on machine name
        var machineBytes = System.Text.Encoding.UTF8.GetBytes(Environment.MachineName);
        // SHA-256 gives 32 bytes, which is 64 uppercase hex characters; [..16] keeps the first 16
        // (8 bytes) and they are lowercased.
        _instanceId = Convert.ToHexString(SHA256.HashData(machineBytes))[..16].ToLowerInvariant();

        // Use same database file as workspace repository
        _connectionString = repository.ConnectionString;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Each call adds a new token without
    /// invalidating earlier ones, so several QR codes can be pending until used or expired.
    /// </summary>
    public Task<PairingQrPayload> GeneratePairingQrAsync()
    {
        // Clean expired attempts
        PurgeExpiredAttempts();

        // Format "N" gives 32 hex digits with no hyphens; the mobile echoes this token back and it
        // is the dictionary key.
        var token = Guid.NewGuid().ToString("N");

        // Generate ECDH P-256 keypair for this pairing attempt
        var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Only the public half leaves the process, as DER SubjectPublicKeyInfo; the private key
        // stays inside the stored attempt, which owns the ECDH object until completion, purge or
        // Dispose disposes it.
        var publicKeyBytes = ecdh.PublicKey.ExportSubjectPublicKeyInfo();

        // Stored in UTC and sent unchanged in the payload, so desktop and mobile see the same
        // deadline.
        var expiresAt = DateTime.UtcNow.Add(TokenTtl);

        // Store the pending attempt
        _pendingAttempts[token] = new PairingAttempt
        {
            Token = token,
            EcdhKeyPair = ecdh,
            ExpiresAt = expiresAt
        };

        var endpoint = $"{GetLanIpAddress()}:{SyncServerPort}";

        var payload = new PairingQrPayload
        {
            InstanceId = _instanceId,
            Endpoint = endpoint,
            Token = token,
            EcdhPublicKey = Convert.ToBase64String(publicKeyBytes),
            ExpiresAt = expiresAt,
            Version = "1"
        };

        // Only the first 8 characters of the token reach the log.
        _logger.LogInformation(
            "Generated pairing QR with token {Token}, expires {ExpiresAt}",
            token[..8] + "...",
            expiresAt);

        return Task.FromResult(payload);
    }

    /// <summary>
    /// Camel-case names and no indentation keep the JSON string short. ECC level M is used, with 20
    /// pixels per module and a quiet zone.
    /// </summary>
    public byte[] GenerateQrCodePng(PairingQrPayload payload)
    {
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        });

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(json, QRCodeGenerator.ECCLevel.M);
        var pngCode = new PngByteQRCode(data);
        return pngCode.GetGraphic(20, drawQuietZones: true);
    }

    /// <summary>
    /// A null request throws, and so does a null token at TryRemove; every other failure returns
    /// null after logging.
    /// </summary>
    public async Task<PairingResult?> CompletePairingAsync(PairingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Validate token
        if (!_pendingAttempts.TryRemove(request.Token, out var attempt))
        {
            // Reached when the token was never issued, was already consumed, or was purged after
            // expiry. TryRemove runs before any other check, so each token is usable once, and
            // only one of several concurrent calls with it can win.
            _logger.LogWarning("Pairing failed: token already used, expired, or invalid");
            return null;
        }

        // Check expiry
        if (DateTime.UtcNow > attempt.ExpiresAt)
        {
            _logger.LogWarning("Pairing failed: token expired");
            // The attempt is already out of the dictionary, so its keypair must be disposed here;
            // this early return never enters the try/finally below.
            attempt.EcdhKeyPair.Dispose();
            return null;
        }

        try
        {
            // Import mobile's public key
            var mobilePublicKeyBytes = Convert.FromBase64String(request.EcdhPublicKey);
            // The imported SubjectPublicKeyInfo supplies the curve. Malformed base64 or key bytes
            // throw here and end in the catch below.
            using var mobileEcdh = ECDiffieHellman.Create();
            mobileEcdh.ImportSubjectPublicKeyInfo(mobilePublicKeyBytes, out _);

            // Derive shared secret (ECDH)
            var sharedSecret = attempt.EcdhKeyPair.DeriveKeyMaterial(mobileEcdh.PublicKey);

            // Derive enc key and auth key via HKDF
            var encKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, info: EncKeyInfo);
            // Both keys are 32 bytes with no salt; only the info label separates them.
            var authKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, info: AuthKeyInfo);

            // Retrieve USK if available and encrypt it with the derived EncKey.
            // Mobile will decrypt this with its own ECDH-derived EncKey,
            // allowing it to decrypt .inksig signatures from the desktop.
            string? wrappedUsk = null;
            // The USK is optional, and null means pairing proceeds with WrappedUsk left null.
            var uskBytes = await _uskProvider.GetUskAsync();
            if (uskBytes is not null)
            {
                // Produces base64 of nonce (12) + ciphertext + tag (16); see EncryptUskWithEncKey.
                wrappedUsk = EncryptUskWithEncKey(uskBytes, encKey);
                _logger.LogDebug("USK included in pairing result — encrypted with ECDH encKey");
            }
            else
            {
                _logger.LogDebug("No USK available on this device — pairing result will not include USK");
            }

            // Generate a device ID and auth token
            var deviceId = Guid.NewGuid().ToString("N");
            // One timestamp feeds both the HMAC input and PairedAtUtc.
            var timestamp = DateTime.UtcNow;
            // The plain token goes only to the mobile in the result. The database keeps just its
            // SHA-256 hash, which ValidateDeviceTokenAsync and RecordDeviceSyncAsync recompute
            // from incoming tokens to match rows.
            var authToken = GenerateAuthToken(authKey, deviceId, timestamp);
            var authTokenHash = HashToken(authToken);

            // Store the paired device
            var device = new PairedDevice
            {
                DeviceId = deviceId,
                DeviceName = request.DeviceName,
                Platform = request.Platform,
                PairedAtUtc = timestamp,
                IsRevoked = false
            };

            // The mobile's DER public key is stored base64-encoded. If storage throws, the catch
            // returns null and the mobile receives no token.
            await StorePairedDeviceAsync(device, authTokenHash, Convert.ToBase64String(sharedSecret), Convert.ToBase64String(mobilePublicKeyBytes));

            _logger.LogInformation(
                "Device paired: {DeviceName} ({Platform}), ID {DeviceId}",
                device.DeviceName, device.Platform, deviceId[..8] + "...");

            return new PairingResult
            {
                AuthToken = authToken,
                InstanceId = _instanceId,
                InstanceName = Environment.MachineName,
                WrappedUsk = wrappedUsk
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pairing failed during key exchange");
            // Covers bad input, key derivation, the USK provider and storage alike; the caller
            // sees only null and the details stay in the log.
            return null;
        }
        finally
        {
            // Runs on both the success and the catch path, so the desktop keypair is never reused
            // for a second exchange.
            attempt.EcdhKeyPair.Dispose();
        }
    }

    /// <summary>
    /// Lists only non-revoked devices, newest pairing first, and does not take the write semaphore.
    /// Dates are stored as "O" round-trip strings, which DateTime.Parse turns into local time;
    /// ToUniversalTime converts them back. last_sync_at stays NULL until the first
    /// RecordDeviceSyncAsync.
    /// </summary>
    public async Task<IReadOnlyList<PairedDevice>> GetPairedDevicesAsync()
    {
        await using var connection = await OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT device_id, device_name, platform, paired_at, last_sync_at, is_revoked
            FROM paired_devices
            WHERE is_revoked = 0
            ORDER BY paired_at DESC;
            """;

        var devices = new List<PairedDevice>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            devices.Add(new PairedDevice
            {
                DeviceId = reader.GetString(0),
                DeviceName = reader.GetString(1),
                Platform = reader.GetString(2),
                PairedAtUtc = DateTime.Parse(reader.GetString(3)).ToUniversalTime(),
                LastSyncAtUtc = reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
                IsRevoked = reader.GetInt32(5) != 0
            });
        }

        return devices;
    }

    /// <summary>
    /// A soft revoke keeps the row with is_revoked = 1, so its token stops validating and the
    /// device drops out of listings. The credential delete runs even when no row matched.
    /// </summary>
    public async Task RevokeDeviceAsync(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText =
                """
                UPDATE paired_devices SET is_revoked = 1 WHERE device_id = @deviceId;
                """;
            cmd.Parameters.AddWithValue("@deviceId", deviceId);
            await cmd.ExecuteNonQueryAsync();

            // Remove stored shared secret from credential store
            await _credentialStore.DeleteCredentialAsync($"intranet_sync_{deviceId}");

            // Math.Min keeps ids shorter than 8 characters from throwing on the range.
            _logger.LogInformation("Revoked device {DeviceId}", deviceId[..Math.Min(8, deviceId.Length)] + "...");
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    public Task<string?> GetSharedSecretForDeviceAsync(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The same key format used when the secret was written during pairing.
        return _credentialStore.GetCredentialAsync($"intranet_sync_{deviceId}");
    }

    /// <summary>
    /// Null or whitespace throws instead of returning false. A match needs the hash of the given
    /// token and a non-revoked row.
    /// </summary>
    public async Task<bool> ValidateDeviceTokenAsync(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var tokenHash = HashToken(token);

        await using var connection = await OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COUNT(1) FROM paired_devices
            WHERE auth_token_hash = @hash AND is_revoked = 0;
            """;
        cmd.Parameters.AddWithValue("@hash", tokenHash);

        // SQLite COUNT comes back as a 64-bit integer, hence the long cast.
        var count = (long)(await cmd.ExecuteScalarAsync())!;
        return count > 0;
    }

    /// <summary>
    /// An unknown or revoked token matches no row, and the update then changes nothing without any
    /// error.
    /// </summary>
    public async Task RecordDeviceSyncAsync(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE paired_devices SET last_sync_at = @at WHERE auth_token_hash = @hash AND is_revoked = 0;";
            // Written in "O" format so GetPairedDevicesAsync can parse it back.
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("@hash", HashToken(token));
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Disposes keypairs of attempts still pending, then the semaphore; write methods called
    /// afterwards throw ObjectDisposedException from WaitAsync.
    /// </summary>
    public void Dispose()
    {
        foreach (var attempt in _pendingAttempts.Values)
        {
            attempt.EcdhKeyPair.Dispose();
        }

        _pendingAttempts.Clear();
        _writeSemaphore.Dispose();
    }

    /// <summary>
    /// AES-GCM with a 32-byte encKey (AES-256), a random 12-byte nonce, a 16-byte tag and no
    /// associated data. For a 32-byte USK the blob is 12 + 32 + 16 = 60 bytes, or 80 base64
    /// characters, and the mobile must split it at those offsets.
    /// </summary>
    private static string EncryptUskWithEncKey(byte[] usk, byte[] encKey)
    {
        var nonce = new byte[12];
        RandomNumberGenerator.Fill(nonce);
        var ciphertext = new byte[usk.Length];
        var tag = new byte[16];
        using var aesGcm = new AesGcm(encKey, 16);
        aesGcm.Encrypt(nonce, usk, ciphertext, tag);
        var blob = new byte[12 + usk.Length + 16];
        System.Buffer.BlockCopy(nonce, 0, blob, 0, 12);
        System.Buffer.BlockCopy(ciphertext, 0, blob, 12, usk.Length);
        System.Buffer.BlockCopy(tag, 0, blob, 12 + usk.Length, 16);
        return Convert.ToBase64String(blob);
    }

    /// <summary>
    /// The token is HMAC-SHA256 of the device id followed directly by the timestamp's round-trip
    /// string, giving 32 bytes or 44 base64 characters. The random device id makes each token
    /// distinct.
    /// </summary>
    private static string GenerateAuthToken(byte[] authKey, string deviceId, DateTime timestamp)
    {
        // Generate HMAC-signed auth token
        var tokenInput = Encoding.UTF8.GetBytes($"{deviceId}{timestamp:O}");
        var hmac = HMACSHA256.HashData(authKey, tokenInput);
        return Convert.ToBase64String(hmac);
    }

    /// <summary>
    /// Gives 64 lowercase hex characters. Every store and lookup goes through this method, so the
    /// format always matches.
    /// </summary>
    private static string HashToken(string token)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(token);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// The credential entry is written before the semaphore is taken and before the row is
    /// inserted, so a failing insert leaves that entry behind. The device id is a fresh GUID, so
    /// INSERT OR REPLACE normally inserts.
    /// </summary>
    private async Task StorePairedDeviceAsync(
        PairedDevice device,
        string authTokenHash,
        string sharedSecret,
        string ecdhPublicKey)
    {
        // Store shared secret in credential store
        await _credentialStore.SetCredentialAsync($"intranet_sync_{device.DeviceId}", sharedSecret);

        // Store public device info in SQLite
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText =
                """
                INSERT OR REPLACE INTO paired_devices
                    (device_id, device_name, platform, auth_token_hash, shared_secret, ecdh_public_key, paired_at, is_revoked)
                VALUES
                    (@deviceId, @deviceName, @platform, @authTokenHash, @sharedSecret, @ecdhPublicKey, @pairedAt, 0);
                """;
            cmd.Parameters.AddWithValue("@deviceId", device.DeviceId);
            cmd.Parameters.AddWithValue("@deviceName", device.DeviceName);
            cmd.Parameters.AddWithValue("@platform", device.Platform);
            cmd.Parameters.AddWithValue("@authTokenHash", authTokenHash);
            cmd.Parameters.AddWithValue("@sharedSecret", "keychain"); // placeholder
            cmd.Parameters.AddWithValue("@ecdhPublicKey", ecdhPublicKey);
            cmd.Parameters.AddWithValue("@pairedAt", device.PairedAtUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await SqliteDatabasePragmas.ApplyAsync(connection);
        return connection;
    }

    /// <summary>
    /// Runs only when a new QR is generated, so expired attempts stay in memory until then or
    /// Dispose. Removing while enumerating a ConcurrentDictionary is allowed, and TryRemove lets
    /// only one caller dispose a given keypair.
    /// </summary>
    private void PurgeExpiredAttempts()
    {
        var now = DateTime.UtcNow;
        foreach (var kvp in _pendingAttempts)
        {
            if (now > kvp.Value.ExpiresAt && _pendingAttempts.TryRemove(kvp.Key, out var expired))
            {
                expired.EcdhKeyPair.Dispose();
            }
        }
    }

    /// <summary>
    /// Considers IPv4 addresses on interfaces that are up and not loopback or tunnel, and returns
    /// the one with the lowest priority number. OrderBy is stable, so ties go to the first
    /// enumerated. Any exception, or no candidate, yields 127.0.0.1.
    /// </summary>
    private static string GetLanIpAddress()
    {
        try
        {
            var candidates = new List<(string Address, int Priority, string Name)>();

            foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                    iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                    continue;

                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                    if (System.Net.IPAddress.IsLoopback(addr.Address))
                        continue;

                    var ip = addr.Address.ToString();
                    var name = iface.Name.ToLowerInvariant();

                    // Priority: home LANs > WiFi/Ethernet > other private > link-local
                    // Prefer 192.168.1.x and 192.168.0.x over other 192.168.x.x
                    var priority = ip.StartsWith("192.168.1.") || ip.StartsWith("192.168.0.") || ip.StartsWith("10.0.")
                        ? 1  // common home LAN
                        : ip.StartsWith("192.168.")
                            ? 2  // other 192.168.x.x
                            : name.Contains("en0") || name.Contains("wi-fi") || name.Contains("ethernet")
                                ? 2
                                : ip.StartsWith("10.")
                                    ? 3
                                    : ip.StartsWith("172.")
                                        ? 4
                                        : ip.StartsWith("169.254.")
                                            ? 10  // APIPA — deprioritise
                                            : 5;  // other private

                    candidates.Add((ip, priority, iface.Name));
                }
            }

            if (candidates.Count > 0)
                return candidates.OrderBy(c => c.Priority).First().Address;
        }
        catch { /* fallback */ }

        return "127.0.0.1";
    }

    /// <summary>
    /// The attempt's keypair belongs to the dictionary entry until it is removed, and whoever
    /// removes it must dispose it.
    /// </summary>
    private sealed class PairingAttempt
    {
        public required string Token { get; init; }
        public required ECDiffieHellman EcdhKeyPair { get; init; }
        public required DateTime ExpiresAt { get; init; }
    }
}
