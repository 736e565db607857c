/*
 * Chooses the API key and user id for authenticated platform calls: the device key when the device
 * tier is active, else the account key, else any device key, else null.
 */
namespace BrasaVik.Core.Account;

/// <summary>Selects the credential used for authenticated client-platform API traffic.</summary>
internal static class ActivePlatformCredentialSelector
{
    public static ActivePlatformCredential? Select(BrasaVik.Abstractions.Settings.PlatformAccountSettings? account)
    {
        if (account is null) return null;
        // Device keys prefer the registered device id and account keys prefer the user id; each
        // falls back to the other id, then to an empty string.
        if (account.DeviceTierActive && !string.IsNullOrWhiteSpace(account.DeviceApiKey))
            return new ActivePlatformCredential(
                account.DeviceApiKey!, account.RegisteredDeviceId ?? account.UserId ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(account.AccountApiKey))
            return new ActivePlatformCredential(
                account.AccountApiKey, account.UserId ?? account.RegisteredDeviceId ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(account.DeviceApiKey))
            return new ActivePlatformCredential(
                account.DeviceApiKey!, account.RegisteredDeviceId ?? account.UserId ?? string.Empty);
        return null;
    }
}

internal sealed record ActivePlatformCredential(string ApiKey, string UserId);
