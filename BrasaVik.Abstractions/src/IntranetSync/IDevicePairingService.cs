namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>Pairs LAN devices by QR code (ECDH) and keeps the list of paired devices.</summary>
public interface IDevicePairingService
{
    /// <summary>Port written into the QR endpoint; set it from the running sync server.</summary>
    int SyncServerPort { get; set; }

    Task<PairingQrPayload> GeneratePairingQrAsync();
    byte[] GenerateQrCodePng(PairingQrPayload payload);

    /// <summary>Completes a pairing from a scanned QR token; null when the token or key is invalid.</summary>
    Task<PairingResult?> CompletePairingAsync(PairingRequest request);

    Task<IReadOnlyList<PairedDevice>> GetPairedDevicesAsync();
    Task RevokeDeviceAsync(string deviceId);
    Task<string?> GetSharedSecretForDeviceAsync(string deviceId);
    Task<bool> ValidateDeviceTokenAsync(string token);

    /// <summary>Stamps the device holding this token as synced now (its "Last sync" time).</summary>
    Task RecordDeviceSyncAsync(string token);
}
