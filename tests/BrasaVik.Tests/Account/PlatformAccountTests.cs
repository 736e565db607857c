using System.Net;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Account;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Pipeline;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Account;

public sealed class PlatformAccountTests
{
    /// <summary>
    /// Every Auth(...) call builds a new service over this same settings object and credential
    /// store, so whatever one call saves is what the next call starts from.
    /// </summary>
    private readonly AppSettings _settings = new() { PlatformAccount = new PlatformAccountSettings() };
    private readonly DeviceCredentialStore _store = new(new FakeCredentials([]), NullLogger<DeviceCredentialStore>.Instance);

    private PlatformAuthService Auth(RouteHandler http) =>
        new(http, new FakeSettings(_settings), _store, Fake<IAiProviderService>.New().Obj, NullLogger<PlatformAuthService>.Instance);

    [Fact]
    public async Task Registration_stores_the_device_credential_and_a_rejected_one_asks_for_recovery()
    {
        // Flipping this makes /v1/devices/me answer 401, as a server that no longer knows the
        // stored device key would.
        var known = true;
        var http = new RouteHandler(r => r.RequestUri!.AbsolutePath switch
        {
            "/v1/devices/register" => (HttpStatusCode.OK, """{"deviceId":"dev-1","deviceApiKey":"dk-1"}"""),
            "/v1/devices/me" => (known ? HttpStatusCode.OK : HttpStatusCode.Unauthorized, "{}"),
            _ => (HttpStatusCode.NotFound, "")
        });

        Assert.Equal(DeviceRegistrationOutcome.Succeeded, (await Auth(http).EnsureDeviceRegisteredAsync()).Outcome);
        var stored = await _store.LoadAsync("production");
        Assert.Equal(("dk-1", "dev-1"), (stored.Record!.DeviceApiKey, stored.Record.RegisteredDeviceId));
        Assert.Equal(("dk-1", true), (_settings.PlatformAccount!.DeviceApiKey, _settings.PlatformAccount.IsDeviceRegistered));

        // A second call with a credential already stored only checks it. The register path must
        // still have been asked for exactly once.
        Assert.Equal(DeviceRegistrationOutcome.Succeeded, (await Auth(http).EnsureDeviceRegisteredAsync()).Outcome);
        Assert.Equal(1, http.Paths.Count(p => p == "POST /v1/devices/register"));

        known = false;
        // Once the server rejects the key, the outcome carries the stored device id for recovery,
        // and the record is marked RejectedByServer.
        var lost = await Auth(http).EnsureDeviceRegisteredAsync();
        Assert.Equal((DeviceRegistrationOutcome.RecoveryRequired, "dev-1"), (lost.Outcome, lost.PendingRecoveryDeviceId));
        Assert.Equal(DeviceCredentialState.RejectedByServer, (await _store.LoadAsync("production")).Record!.State);
        // A rejected record stays in recovery on later calls and never triggers a fresh
        // registration.
        Assert.Equal(DeviceRegistrationOutcome.RecoveryRequired, (await Auth(http).EnsureDeviceRegisteredAsync()).Outcome);
        Assert.Equal(1, http.Paths.Count(p => p == "POST /v1/devices/register"));
    }

    [Fact]
    public async Task A_refused_licence_leaves_the_tier_free()
    {
        _settings.PlatformAccount!.DeviceApiKey = "dk-1";
        // Every path answers 403 with the platform's error body. The result's message is the
        // body's "message" field, with no trailing period.
        var http = new RouteHandler(_ => (HttpStatusCode.Forbidden, """{"code":"api_key_invalid","message":"Licence key not valid","details":null}"""));

        var result = await Auth(http).ActivateLicenseAsync("dev-1", "BV-NOT-A-KEY");

        Assert.Equal((false, null, "Licence key not valid"), (result.Success, result.Tier, result.ErrorMessage));
        Assert.Equal((null, false), (_settings.PlatformAccount.DeviceTier, _settings.PlatformAccount.DeviceTierActive));
        // With no subscription (null), the effective tier falls back to free.
        Assert.Equal("free", PlanDisplayResolver.Resolve(_settings.PlatformAccount, null).EffectiveTier);
    }

    [Fact]
    public async Task An_ended_trial_closes_the_gate_and_drops_pro()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "pro", TierSource = "trial", DeviceApiKey = "dk-1" };
        // The trial answer is inactive, with 1800 of 1800 audio seconds used and usage_limit as
        // the end reason.
        var http = new RouteHandler(r => r.RequestUri!.AbsolutePath == "/v1/trial"
            ? (HttpStatusCode.OK, """{"isActive":false,"startedAt":"2026-01-01T00:00:00Z","expiresAt":"2026-01-15T00:00:00Z","audioSecondsUsed":1800,"audioSecondsLimit":1800,"daysRemaining":0,"trialEndReason":"usage_limit"}""")
            : (HttpStatusCode.NotFound, ""));
        var trial = new TrialUsageService(new SqliteTrialUsageLedgerRepository(), new FakeSettings(_settings), Auth(http), http, NullLogger<TrialUsageService>.Instance);

        Assert.Equal(TrialUsageGateResult.TrialExhausted, await trial.CheckGateAsync());
        Assert.False(TierEntitlements.IsProEntitled(_settings.PlatformAccount.Tier, _settings.PlatformAccount.TierSource));
        // The used total is taken from the server's 1800, and the tier source drops from trial to
        // free.
        Assert.Equal((1800d, "free"), (trial.TotalAudioSecondsUsed, _settings.PlatformAccount.TierSource));
    }

    [Fact]
    public async Task Offline_trial_gate_allows_until_unsynced_usage_is_too_old()
    {
        // Every request throws as if offline, and unsynced usage is one hour old.
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "pro", TierSource = "trial", DeviceApiKey = "dk-1", OldestUnsyncedAt = DateTime.UtcNow.AddHours(-1) };
        var http = new RouteHandler(_ => throw new HttpRequestException("offline"));
        var trial = new TrialUsageService(new SqliteTrialUsageLedgerRepository(), new FakeSettings(_settings), Auth(http), http, NullLogger<TrialUsageService>.Instance);

        Assert.Equal(TrialUsageGateResult.Allowed, await trial.CheckGateAsync());
        // This sets unsynced usage one minute past OfflineGrace, so the test holds whatever that
        // grace is set to.
        _settings.PlatformAccount.OldestUnsyncedAt = DateTime.UtcNow - TrialUsageService.OfflineGrace - TimeSpan.FromMinutes(1);
        Assert.Equal(TrialUsageGateResult.SyncRequired, await trial.CheckGateAsync());
    }
}
