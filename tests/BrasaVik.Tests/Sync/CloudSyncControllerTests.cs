using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Core.Sync;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

public class CloudSyncControllerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brasavik-cloudsync-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Subscribe before triggering the change; a transition raised earlier would be missed. A state
    /// that never arrives fails after 10 s instead of hanging the test.
    /// </summary>
    private static Task<SyncStatusSnapshot> NextState(CloudSyncController controller, CloudSyncState state)
    {
        // Continuations run asynchronously, so the awaiting test never runs inline inside the
        // controller's event raise.
        var tcs = new TaskCompletionSource<SyncStatusSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        controller.StatusChanged += (_, s) => { if (s.State == state) tcs.TrySetResult(s); };
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task State_follows_sign_in_server_unreachable_and_cloud_sync_off()
    {
        var settings = await SyncTestSettings.CreateAsync(Path.Combine(_dir, "settings.json"), userId: null, cloudSync: true);
        var sync = new FakeSyncService();
        var auth = new FakeAuth();
        using var controller = new CloudSyncController(settings, sync, NullLocalChangeSignal.Instance, auth,
            NullLogger<CloudSyncController>.Instance, TimeSpan.FromMinutes(10));
        await controller.StartAsync();
        // With no user id the state is Disabled, even though cloud sync is on.
        Assert.Equal(CloudSyncState.Disabled, controller.Status.State);

        var active = NextState(controller, CloudSyncState.Active);
        var current = await settings.LoadAsync();
        current.PlatformAccount = new PlatformAccountSettings { UserId = "user-1" };
        await settings.SaveAsync(current, "Test", SettingsChangeKind.AccountInfo);
        // Saving the account alone is not relied on; the auth change event prompts the controller
        // to re-evaluate.
        auth.RaiseAuthChanged();
        var snapshot = await active;
        Assert.NotNull(snapshot.LastSuccessUtc);
        Assert.Equal(SyncPrivacyMode.Standard, snapshot.PrivacyMode);

        sync.ServerDown = true;
        var unreachable = NextState(controller, CloudSyncState.ServerUnreachable);
        await controller.TriggerSyncNowAsync("test");
        snapshot = await unreachable;
        Assert.Equal("connection refused", snapshot.LastErrorMessage);
        // A failed sync keeps the earlier last-success time.
        Assert.NotNull(snapshot.LastSuccessUtc);

        var disabled = NextState(controller, CloudSyncState.Disabled);
        current = await settings.LoadAsync();
        current.CloudSyncEnabled = false;
        await settings.SaveAsync(current, "Test", SettingsChangeKind.CloudSync);
        await disabled;
        // Once disabled, a forced sync reports NotRunning rather than running.
        Assert.Equal(ForceSyncOutcome.NotRunning, await controller.ForceSyncAllAsync("test"));
    }
}
