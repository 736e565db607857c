using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

/// <summary>
/// Only IsConfiguredAsync and AuthStateChanged work; every other member throws, so a code path that
/// reaches them fails the test.
/// </summary>
internal sealed class FakeAuth : IPlatformAuthService
{
    public event EventHandler? AuthStateChanged;
    /// <summary>
    /// Lets a test raise AuthStateChanged on demand.
    /// </summary>
    public void RaiseAuthChanged() => AuthStateChanged?.Invoke(this, EventArgs.Empty);
    public Task<PlatformLoginResult> SignInAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task HandleAuthCallbackAsync(Uri callbackUri, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PlatformSignupResult> SignupAsync(string email, string password, string displayName, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PlatformLoginResult> LoginAsync(string email, string password, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<bool> IsConfiguredAsync() => Task.FromResult(true);
    public Task<string> SyncAccountAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DeviceRegistrationResult> EnsureDeviceRegisteredAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<LicenseActivationResult> ActivateLicenseAsync(string deviceId, string licenseKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<LicenseActivationResult> ReclaimDeviceWithLicenseAsync(string licenseKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<LicenseActivationResult> DeactivateLicenseAsync(string deviceId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<TrialStatusResult> GetTrialStatusAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<bool> TryLinkDeviceToAccountAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task SignOutAsync(CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>A sync engine whose cycles report success, or throw while the server is "down".</summary>
internal sealed class FakeSyncService : ISyncService
{
    public bool ServerDown { get; set; }
    public int Pending { get; set; }
    public SyncPrivacyMode Mode { get; set; } = SyncPrivacyMode.Standard;
    public List<SyncConversionDirection> Pushes { get; } = [];
    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    public Task<bool> IsConfiguredAsync() => Task.FromResult(true);
    public Task SyncAsync(CancellationToken ct = default) => SyncAsync(false, ct);

    public Task SyncAsync(bool forceFullReconciliation, CancellationToken ct = default)
    {
        // Throws before SyncCompleted is raised, so a down server produces no event.
        if (ServerDown) throw new HttpRequestException("connection refused");
        SyncCompleted?.Invoke(this, new SyncCompletedEventArgs
        {
            CycleKind = forceFullReconciliation ? SyncCycleKind.ForcedReconciliation : SyncCycleKind.RegularPull,
            Success = true,
            PrivacyMode = Mode,
        });
        return Task.CompletedTask;
    }

    public Task PullAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<SyncPushOutcome> PushPendingChangesAsync(SyncConversionDirection conversion = SyncConversionDirection.None, CancellationToken ct = default)
    {
        // Every call is recorded with its direction, even when nothing is pending.
        Pushes.Add(conversion);
        var pushed = Pending;
        // A push drains everything: Pending 3 gives Pushed 3 and leaves Pending 0.
        Pending = 0;
        return Task.FromResult(new SyncPushOutcome { Pushed = pushed });
    }

    public Task<RedirtyOutcome> RedirtyDesignatedEntitiesAsync(CancellationToken ct = default)
    {
        // Always marks exactly 3 changes pending, overwriting any earlier count.
        Pending = 3;
        return Task.FromResult(new RedirtyOutcome(3, true));
    }

    public Task<int> CountPendingDesignatedChangesAsync() => Task.FromResult(Pending);
}

internal static class SyncTestSettings
{
    public static async Task<JsonSettingsService> CreateAsync(string path, string? userId, bool cloudSync)
    {
        var service = new JsonSettingsService(NullLogger<JsonSettingsService>.Instance, path);
        var settings = await service.LoadAsync();
        settings.CloudSyncEnabled = cloudSync;
        // A null userId leaves the device without a platform account.
        settings.PlatformAccount = userId is null ? null : new PlatformAccountSettings { UserId = userId };
        // Saved as a CloudSync change, so listeners see the sync settings written.
        await service.SaveAsync(settings, "Test", SettingsChangeKind.CloudSync);
        return service;
    }
}
