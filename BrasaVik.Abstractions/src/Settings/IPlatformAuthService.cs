namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Platform sign-in, device registration, licensing and trial status.
/// </summary>
public interface IPlatformAuthService
{
    Task<PlatformLoginResult> SignInAsync(CancellationToken ct = default);
    Task HandleAuthCallbackAsync(Uri callbackUri, CancellationToken ct = default);
    /// <summary>
    /// Password signup and login are obsolete; SignInAsync replaces both.
    /// </summary>
    [Obsolete("Use SignInAsync instead.")]
    Task<PlatformSignupResult> SignupAsync(string email, string password, string displayName, CancellationToken ct = default);
    [Obsolete("Use SignInAsync instead.")]
    Task<PlatformLoginResult> LoginAsync(string email, string password, CancellationToken ct = default);
    event EventHandler? AuthStateChanged;
    Task<bool> IsConfiguredAsync();
    Task<string> SyncAccountAsync(CancellationToken ct = default);
    /// <summary>
    /// Ensures this device has a server registration and returns the outcome.
    /// </summary>
    Task<DeviceRegistrationResult> EnsureDeviceRegisteredAsync(CancellationToken ct = default);
    Task<LicenseActivationResult> ActivateLicenseAsync(string deviceId, string licenseKey, CancellationToken ct = default);
    /// <summary>
    /// Reclaims an existing device registration using a license key.
    /// </summary>
    Task<LicenseActivationResult> ReclaimDeviceWithLicenseAsync(string licenseKey, CancellationToken ct = default);
    Task<LicenseActivationResult> DeactivateLicenseAsync(string deviceId, CancellationToken ct = default);
    Task<TrialStatusResult?> GetTrialStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Links this device to the signed-in account on the server.
    /// Returns whether the link succeeded.
    /// </summary>
    Task<bool> TryLinkDeviceToAccountAsync(CancellationToken ct = default);

    /// <summary>
    /// Signs the local platform account out. A later successful interactive sign-in recovers
    /// normally through <see cref="SignInAsync"/>.
    /// </summary>
    Task SignOutAsync(CancellationToken ct = default);
}
