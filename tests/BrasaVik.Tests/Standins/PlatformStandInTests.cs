using System.Net.Http.Json;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Account;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Configuration;
using BrasaVik.Core.IntranetSync;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Core.Sync;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Api;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Llm;
using BrasaVik.Tests.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using PlatformStandIn;

namespace BrasaVik.Tests.Standins;

/// <summary>The platform stand-in on free 127.0.0.1 ports, with the program's own clients talking to it.</summary>
public sealed class PlatformStandInTests : IAsyncLifetime
{
    /// <summary>
    /// Owns the app-data directory that every server and device database in these tests lives
    /// under. It is deleted last in DisposeAsync.
    /// </summary>
    private readonly TempPaths _paths = new();
    private WebApplication _server = null!;
    private Uri _base = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose free ports. The real address is read from Urls after the
        // server starts.
        _server = StandIn.Create(0, 0, Path.Combine(_paths.AppDataDirectory, "platform"));
        await _server.StartAsync();
        _base = new Uri(_server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // Pooled SQLite connections keep database files open. Clearing the pools first lets the
        // temporary files be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _paths.Dispose();
    }

    [Fact]
    public async Task Device_registration_browser_sign_in_and_trial_answer_free_and_a_licence_is_refused()
    {
        var settings = new AppSettings { PlatformAccount = new PlatformAccountSettings() };
        var auth = ProgramPlatform.Create(Path.Combine(_paths.AppDataDirectory, "brasavik.db"), new FakeSettings(settings), new ToServer(_base)).Auth;

        Assert.Equal(DeviceRegistrationOutcome.Succeeded, (await auth.EnsureDeviceRegisteredAsync()).Outcome);
        // The second call must also succeed, so registering an already registered device is not an
        // error.
        Assert.Equal(DeviceRegistrationOutcome.Succeeded, (await auth.EnsureDeviceRegisteredAsync()).Outcome);
        // Before sign-in, the trial reads as inactive with zero seconds used and a zero limit.
        Assert.Equal((false, 0m, 0m, null), await auth.GetTrialStatusAsync() is { } t ? (t.IsActive, t.AudioSecondsUsed, t.AudioSecondsLimit, t.TrialEndReason) : default);

        var login = await auth.SignInAsync();
        Assert.True(login.Success, login.ErrorMessage);
        Assert.Equal(("ada@example.org", "free"), (login.Email, login.Tier));
        Assert.True(await auth.TryLinkDeviceToAccountAsync());
        Assert.Equal("free", await auth.SyncAccountAsync());
        Assert.False(settings.PlatformAccount.HasActiveSubscription);

        var licence = await auth.ActivateLicenseAsync(settings.PlatformAccount.RegisteredDeviceId!, "BV-ANY-KEY");
        Assert.Equal((false, "Licence key not valid."), (licence.Success, licence.ErrorMessage));
        Assert.Equal("free", PlanDisplayResolver.Resolve(settings.PlatformAccount, null).EffectiveTier);
    }

    [Fact]
    public void A_saved_Local_environment_counts_only_while_the_override_variable_is_on()
    {
        // Without the override variable, a saved "Local" resolves to Production.
        Assert.Equal(ApiEnvironment.Production, ApiEnvironmentConfig.Resolve("Local"));
        Environment.SetEnvironmentVariable(ApiEnvironmentConfig.OverrideVariable, "1");
        try
        {
            // Resolution ignores case: "local" also maps to the local base URL.
            Assert.Equal((ApiEnvironment.Local, "http://localhost:41951"), (ApiEnvironmentConfig.Resolve("Local"), ApiEnvironmentConfig.GetApiBaseUrl(ApiEnvironmentConfig.Resolve("local"))));
            Assert.Equal(ApiEnvironment.Production, ApiEnvironmentConfig.Resolve(null));
        }
        finally
        {
            // Environment variables are process-wide, so the override is cleared even when an
            // assertion fails.
            Environment.SetEnvironmentVariable(ApiEnvironmentConfig.OverrideVariable, null);
        }
    }

    [Fact]
    public async Task Cloud_ASR_returns_the_pocketsphinx_transcript_of_spoken_words()
    {
        var settings = new AppSettings { AsrProvider = { Mode = AsrProviderMode.CloudApi, ApiBaseUrl = new Uri(_base, "openai/v1").ToString(), ModelName = "pocketsphinx-en-us" } };
        var factory = new AsrServiceFactory(new FakeSettings(settings), new FakeCredentials(new() { ["asr_api_key"] = "byok-key" }),
            new WhisperEngine(NullLogger<WhisperEngine>.Instance, new CpuPlatform()), null!, null!, NullLogger<CloudAsrService>.Instance);
        var service = Assert.IsType<CloudAsrService>(await factory.GetServiceAsync());

        // Half a second of silence either side, as a dictation has, lets the recogniser settle its normalisation.
        var silence = new byte[16000];
        byte[] pcm = [.. silence, .. AsrFixtures.SpokenPcm("see you tomorrow", _paths.AppDataDirectory), .. silence];

        Assert.Equal("see you tomorrow", (await service.TranscribeAsync(pcm)).Text);
    }

    [Fact]
    public async Task SyncAgent_pushes_on_one_device_and_the_other_pulls_it_when_the_hub_tells_it()
    {
        // Both devices sign into one account; the sign-in makes each one's built-in provider, which sync reads.
        var (a, aWorkspaces, aChannel) = await SyncDeviceAsync("a");
        var (b, bWorkspaces, bChannel) = await SyncDeviceAsync("b");
        // b syncs first so its realtime channel is open. The loop waits up to 10 s (100 × 100 ms),
        // because a's push only reaches b through that channel.
        await b.SyncAsync(true);
        for (var i = 0; i < 100 && !bChannel.IsConnected; i++) await Task.Delay(100);
        Assert.True(bChannel.IsConnected);

        var workspace = new Workspace { Name = "Novel", Tags = ["fiction"] };
        await aWorkspaces.CreateAsync(workspace);
        // The tracker queues an upsert for the new workspace, so a's next sync has something to
        // push.
        await new WorkspaceChangeTracker(aWorkspaces, null, NullLogger.Instance).TrackAndQueueAsync("workspace", workspace.Id.ToString(), "upsert");
        await a.SyncAsync(true);

        // Waits up to 10 s for the hub to notify b and for b's pull to store the workspace.
        for (var i = 0; i < 100 && await bWorkspaces.GetByIdAsync(workspace.Id) is null; i++) await Task.Delay(100);
        Assert.Equal(("Novel", "fiction"), (await bWorkspaces.GetByIdAsync(workspace.Id)) is { } w ? (w.Name, w.Tags.Single()) : default);
        // Both channels are stopped before the server is disposed.
        await Task.WhenAll(aChannel.StopAsync(), bChannel.StopAsync());
    }

    private async Task<(SyncAgent, SqliteWorkspaceRepository, SyncRealtimeChannel)> SyncDeviceAsync(string name)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_paths.AppDataDirectory, name)).FullName;
        var db = $"Data Source={Path.Combine(dir, "brasavik.db")}";
        var settings = await SyncTestSettings.CreateAsync(Path.Combine(dir, "settings.json"), null, cloudSync: true);
        var standIn = new ToServer(_base);
        var platform = ProgramPlatform.Create(Path.Combine(dir, "brasavik.db"), settings, standIn);
        Assert.True((await platform.Auth.SignInAsync()).Success);
        var endpoint = platform.Endpoint;
        var usk = new MemoryUskProvider();
        // One client is created per device, and the key service and agent receive it through
        // factories that return that same instance.
        var http = standIn.CreateClient("sync");
        var workspaces = new SqliteWorkspaceRepository(db);
        var channel = new SyncRealtimeChannel(platform.At(_base), NullLogger<SyncRealtimeChannel>.Instance);
        var agent = new SyncAgent(workspaces, new WorkspaceService(workspaces, new WorkspaceContentExtractor(), NullLogger<WorkspaceService>.Instance),
            new IntranetVersionTracker(db), new SqliteAiProviderRepository(db), new CommandMappingService(dir, null, NullLogger<CommandMappingService>.Instance),
            new AppFavoritesService(dir, NullLogger<AppFavoritesService>.Instance), new CustomVocabularyService(dir, NullLogger<CustomVocabularyService>.Instance),
            new SyncedSettingsStore(Path.Combine(dir, "synced.json"), NullLogger<SyncedSettingsStore>.Instance), settings,
            new SyncEncryptionService(usk, Fake<IAiProviderService>.Of(), NullLogger<SyncEncryptionService>.Instance),
            new PrivateSyncKeyService(usk, settings, endpoint, () => http, NullLogger<PrivateSyncKeyService>.Instance),
            endpoint, channel, () => http, NullLogger<SyncAgent>.Instance);
        return (agent, workspaces, channel);
    }
}
