using System.Net;
using System.Net.Http.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Tests.Llm;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

/// <summary>The platform's device registration and key escrow as the program sees them over HTTP.</summary>
internal sealed class FakeKeyEscrow : HttpMessageHandler
{
    /// <summary>
    /// Mode starts as "standard" and only an accepted commit moves it to "private", so every test
    /// begins with an account in standard mode.
    /// </summary>
    public string Mode { get; private set; } = "standard";
    public int Version { get; private set; }
    /// <summary>
    /// _envelope is what GET returns as committed; _pending holds what a PUT staged until a commit
    /// promotes it.
    /// </summary>
    private string? _envelope, _pending;
    private int _pendingVersion;

    private sealed record Body(string Envelope, int UskVersion);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        // Dispatch is on the method and path together; any pair not listed, or a commit with
        // nothing staged, gets 409 Conflict.
        switch (request.Method.Method, path)
        {
            case ("POST", "/v1/devices/register"):
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { deviceId = "dev-" + Guid.NewGuid(), deviceApiKey = "dk-" + Guid.NewGuid() }) };
            case ("GET", "/api/v1/sync/keys"):
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { mode = Mode, uskVersion = Version, envelope = _envelope }) };
            case ("PUT", "/api/v1/sync/keys/pending"):
                var body = (await request.Content!.ReadFromJsonAsync<Body>(ct))!;
                (_pending, _pendingVersion) = (body.Envelope, body.UskVersion);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            // A commit is accepted only while an envelope is staged; without one it falls through
            // to Conflict, which the rejected-commit test relies on.
            case ("POST", "/api/v1/sync/keys/commit") when _pending is not null:
                (Mode, _envelope, Version, _pending) = ("private", _pending, _pendingVersion, null);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            default:
                return new HttpResponseMessage(HttpStatusCode.Conflict);
        }
    }
}

internal sealed class MemoryUskProvider : IUskProvider
{
    public byte[]? Usk;
    /// <summary>
    /// Bumped on every set and clear, even when the same key is set again.
    /// </summary>
    public long ChangeToken { get; private set; }
    public Task<byte[]?> GetUskAsync() => Task.FromResult(Usk);
    public Task SetUskAsync(byte[] usk) { Usk = usk; ChangeToken++; return Task.CompletedTask; }
    public Task ClearUskAsync() { Usk = null; ChangeToken++; return Task.CompletedTask; }
    public Task<bool> HasUskAsync() => Task.FromResult(Usk is not null);
    /// <summary>
    /// Always "user-1", the same account SyncTestSettings writes into each device's settings.
    /// </summary>
    public Task<string?> GetUskOwnerIdAsync() => Task.FromResult<string?>("user-1");
}

public class PrivateSyncTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brasavik-privatesync-").FullName;
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets an empty escrow shared by all the
    /// devices it creates.
    /// </summary>
    private readonly FakeKeyEscrow _escrow = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private async Task<(PrivateSyncKeyService Keys, MemoryUskProvider Usk, ISettingsService Settings)> DeviceAsync(string name)
    {
        var settings = await SyncTestSettings.CreateAsync(Path.Combine(_dir, name + ".json"), "user-1", cloudSync: true);
        var usk = new MemoryUskProvider();
        var endpoint = (await ProgramPlatform.RegisterAsync(Path.Combine(_dir, name + ".db"), settings, new StubHttpClientFactory(_escrow))).Endpoint;
        // disposeHandler: false so disposing a client leaves the shared escrow usable by the other
        // clients and devices.
        var keys = new PrivateSyncKeyService(usk, settings, endpoint, () => new HttpClient(_escrow, disposeHandler: false), NullLogger<PrivateSyncKeyService>.Instance);
        return (keys, usk, settings);
    }

    [Fact]
    public async Task Enabling_yields_a_recovery_key_that_unlocks_a_second_device_and_a_wrong_key_is_refused()
    {
        var first = await DeviceAsync("first");
        var second = await DeviceAsync("second");

        var recoveryKey = await first.Keys.BeginEnableAsync();
        Assert.True(await first.Keys.CommitEnableAsync());
        // The second device reads the state the first device committed: private, key version 1.
        Assert.Equal(new SyncAccountKeyState(SyncPrivacyMode.Private, 1), await second.Keys.GetAccountKeyStateAsync());
        Assert.Equal(1, await first.Keys.GetLocalKeyVersionAsync());

        Assert.Equal(UnlockResult.WrongKey, await second.Keys.UnlockAsync(RecoveryKey.Generate()));
        Assert.Equal(UnlockResult.MalformedKey, await second.Keys.UnlockAsync("not a key"));
        // Neither a wrong nor a malformed key installs anything.
        Assert.Null(second.Usk.Usk);
        // The recovery key is accepted in lower case with spaces in place of hyphens.
        Assert.Equal(UnlockResult.Success, await second.Keys.UnlockAsync(recoveryKey.ToLowerInvariant().Replace("-", " ")));
        Assert.Equal(first.Usk.Usk, second.Usk.Usk);
        Assert.Equal(1, await second.Keys.GetLocalKeyVersionAsync());
    }

    [Fact]
    public async Task Unlock_without_an_escrowed_key_reports_no_key()
    {
        var device = await DeviceAsync("only");
        // Nothing was ever committed, so this is reported even though the key itself is well
        // formed.
        Assert.Equal(UnlockResult.NoEscrowedKey, await device.Keys.UnlockAsync(RecoveryKey.Generate()));
    }

    [Fact]
    public async Task The_coordinator_converts_all_content_then_flips_the_account_to_private()
    {
        var device = await DeviceAsync("first");
        var sync = new FakeSyncService();
        using var coordinator = new PrivateSyncCoordinator(device.Settings, sync, device.Keys, new FakeAuth(), NullLogger<PrivateSyncCoordinator>.Instance);
        // Stages the pending envelope; without it the coordinator's commit is refused, as the next
        // test shows.
        await device.Keys.BeginEnableAsync();

        var result = await coordinator.EnableAsync();

        Assert.Equal(PrivateSyncConversionOutcome.Success, result.Outcome);
        // Exactly one push, converting to private, before the account flips.
        Assert.Equal([SyncConversionDirection.ToPrivate], sync.Pushes);
        Assert.Equal("private", _escrow.Mode);
        Assert.Equal(SyncConversionDirection.None, coordinator.PendingDirection);
        Assert.Empty((await device.Settings.LoadAsync()).PendingSyncConversions);
    }

    [Fact]
    public async Task A_rejected_key_commit_requeues_the_converted_content()
    {
        var device = await DeviceAsync("first");
        var sync = new FakeSyncService();
        using var coordinator = new PrivateSyncCoordinator(device.Settings, sync, device.Keys, new FakeAuth(), NullLogger<PrivateSyncCoordinator>.Instance);

        // No pending key was put, so the escrow refuses the commit.
        Assert.Equal(PrivateSyncConversionOutcome.KeyRejected, (await coordinator.EnableAsync()).Outcome);
        // 3 is the count FakeSyncService.RedirtyDesignatedEntitiesAsync sets, so the converted
        // content is queued again.
        Assert.Equal(3, sync.Pending);
        Assert.Equal("standard", _escrow.Mode);
    }

    [Fact]
    public async Task Enabling_with_cloud_sync_off_changes_nothing()
    {
        var device = await DeviceAsync("first");
        var settings = await device.Settings.LoadAsync();
        // The device was created with cloud sync on; it is switched off only for this test.
        settings.CloudSyncEnabled = false;
        await device.Settings.SaveAsync(settings);
        var sync = new FakeSyncService();
        using var coordinator = new PrivateSyncCoordinator(device.Settings, sync, device.Keys, new FakeAuth(), NullLogger<PrivateSyncCoordinator>.Instance);

        Assert.Equal(PrivateSyncConversionOutcome.CloudSyncOff, (await coordinator.EnableAsync()).Outcome);
        Assert.Empty(sync.Pushes);
        Assert.Equal("standard", _escrow.Mode);
    }
}
