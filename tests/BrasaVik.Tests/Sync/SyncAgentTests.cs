using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.IntranetSync;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Core.Sync;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;
using BrasaVik.Tests.Llm;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

/// <summary>
/// IAsyncLifetime gives each test its own SyncTestServer, started before and disposed after the
/// test.
/// </summary>
public class SyncAgentTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brasavik-syncagent-").FullName;
    private SyncTestServer _server = null!;
    private ToServer _platform = null!;

    public async Task InitializeAsync() => _platform = new ToServer((_server = await SyncTestServer.StartAsync()).BaseUrl);

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // Pooled SQLite connections can keep the database files open; clearing them lets the
        // directory be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private sealed record Device(SyncAgent Agent, SqliteWorkspaceRepository Workspaces, WorkspaceService Service, WorkspaceChangeTracker Tracker,
        CustomVocabularyService Vocabulary, MemoryUskProvider Usk, ISyncRealtimeChannel Realtime, List<SyncCompletedEventArgs> Cycles,
        IntranetVersionTracker Versions)
    {
        /// <summary>
        /// A non-forced cycle; the result is the last SyncCompleted event, so this assumes the
        /// cycle raised one.
        /// </summary>
        public async Task<SyncCompletedEventArgs> SyncAsync()
        {
            await Agent.SyncAsync(false);
            return Cycles[^1];
        }

        public async Task SaveWorkspaceAsync(Workspace workspace, bool create)
        {
            if (create) await Workspaces.CreateAsync(workspace);
            else await Workspaces.UpdateAsync(workspace);
            // The repository call alone queues nothing; tracking the upsert is what makes the next
            // cycle push it.
            await Tracker.TrackAndQueueAsync("workspace", workspace.Id.ToString(), "upsert");
        }
    }

    private async Task<Device> DeviceAsync(string name, bool realtime = false)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        // Each device gets its own directory and database but signs in as the same user against
        // the same server.
        var db = $"Data Source={Path.Combine(dir, "brasavik.db")}";
        var settings = await SyncTestSettings.CreateAsync(Path.Combine(dir, "settings.json"), "user-1", cloudSync: true);
        var platform = await ProgramPlatform.RegisterAsync(Path.Combine(dir, "brasavik.db"), settings, _platform);
        var endpoint = platform.Endpoint;
        var usk = new MemoryUskProvider();
        // One client per device serves both the sync calls and the key service.
        var http = _platform.CreateClient("sync");
        // Only devices created with realtime listen on the hub; the rest get a channel that does
        // nothing.
        ISyncRealtimeChannel channel = realtime ? new SyncRealtimeChannel(platform.At(_server.BaseUrl), NullLogger<SyncRealtimeChannel>.Instance) : NullSyncRealtimeChannel.Instance;
        var workspaces = new SqliteWorkspaceRepository(db);
        var versions = new IntranetVersionTracker(db);
        var service = new WorkspaceService(workspaces, new WorkspaceContentExtractor(), NullLogger<WorkspaceService>.Instance, versions);
        var vocabulary = new CustomVocabularyService(dir, NullLogger<CustomVocabularyService>.Instance);
        var agent = new SyncAgent(workspaces, service, versions, new SqliteAiProviderRepository(db),
            new CommandMappingService(dir, null, NullLogger<CommandMappingService>.Instance),
            new AppFavoritesService(dir, NullLogger<AppFavoritesService>.Instance), vocabulary,
            new SyncedSettingsStore(Path.Combine(dir, "synced.json"), NullLogger<SyncedSettingsStore>.Instance), settings,
            new SyncEncryptionService(usk, Fake<IAiProviderService>.Of(), NullLogger<SyncEncryptionService>.Instance),
            new PrivateSyncKeyService(usk, settings, endpoint, () => http, NullLogger<PrivateSyncKeyService>.Instance),
            endpoint, channel, () => http, NullLogger<SyncAgent>.Instance);
        var cycles = new List<SyncCompletedEventArgs>();
        // Every completed cycle is appended, so Cycles[^1] is always the latest.
        agent.SyncCompleted += (_, e) => cycles.Add(e);
        return new Device(agent, workspaces, service, new WorkspaceChangeTracker(workspaces, null, NullLogger.Instance), vocabulary, usk, channel, cycles, versions);
    }

    [Fact]
    public async Task A_change_made_on_one_device_arrives_on_the_other()
    {
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        var workspace = new Workspace { Name = "Novel", Tags = ["fiction"] };
        await a.SaveWorkspaceAsync(workspace, create: true);
        await a.Vocabulary.AddAsync("Kubernetes", "manual");

        var pushed = await a.SyncAsync();
        var pulled = await b.SyncAsync();

        Assert.True(pushed.Success && pulled.Success);
        Assert.Equal(SyncCycleKind.Manual, pushed.CycleKind);
        // 2 = one workspace plus one vocabulary word.
        Assert.Equal(2, pushed.PushedChanges);
        Assert.Equal(2, pulled.PulledChanges);
        Assert.Equal(0, await a.Agent.CountPendingDesignatedChangesAsync());
        var arrived = await b.Workspaces.GetByIdAsync(workspace.Id);
        Assert.Equal(("Novel", "fiction"), (arrived?.Name, arrived?.Tags.Single()));
        // The word arrives lower-cased: "Kubernetes" is stored as "kubernetes".
        Assert.Contains(await b.Vocabulary.GetAllAsync(), w => w.Word == "kubernetes");
    }

    [Fact]
    public async Task Workspaces_added_and_deleted_elsewhere_reach_WorkspaceService_lists_with_one_WorkspacesChanged()
    {
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        var old = new Workspace { Name = "Old" };
        await a.Service.CreateWorkspaceAsync(old);
        await a.SyncAsync();
        await b.SyncAsync();
        Assert.Equal(["Old"], (await b.Service.GetAllWorkspacesAsync()).Select(w => w.Name)); // fills the cache
        var raised = 0;
        b.Service.WorkspacesChanged += (_, _) => raised++;

        await a.Service.CreateWorkspaceAsync(new Workspace { Name = "Orchard Five" });
        await a.Service.DeleteWorkspaceAsync(old.Id);
        await a.SyncAsync();
        await b.SyncAsync();

        // A create and a delete pulled in one cycle raise WorkspacesChanged once, not once per
        // change.
        Assert.Equal(1, raised);
        Assert.Equal(["Orchard Five"], (await b.Service.GetAllWorkspacesAsync()).Select(w => w.Name));
    }

    [Fact]
    public async Task A_pulled_workspace_gets_a_LAN_version_after_the_ones_paired_devices_have_seen()
    {
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        await b.Service.CreateWorkspaceAsync(new Workspace { Name = "Own" });
        // The highest LAN version B issued before pulling; the pulled workspace must get a later
        // one so paired devices still fetch it.
        var seen = await b.Versions.GetMaxVersionAsync("workspace");

        await a.Service.CreateWorkspaceAsync(new Workspace { Name = "Larch Gamma" });
        await a.SyncAsync();
        await b.SyncAsync();

        Assert.Equal(["Larch Gamma"], (await b.Versions.GetWorkspaceChangesSinceAsync(seen)).Select(r => r["name"]));
    }

    [Fact]
    public async Task Conflicting_edits_converge_on_the_newer_one_whichever_pushes_first()
    {
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        // Both edits lie in the past, ordered only by UpdatedAtUtc (+1 minute on A, +2 on B).
        var start = DateTime.UtcNow.AddMinutes(-10);
        var workspace = new Workspace { Name = "Shared", CreatedAtUtc = start, UpdatedAtUtc = start };
        await a.SaveWorkspaceAsync(workspace, create: true);
        await a.SyncAsync();
        await b.SyncAsync();

        await a.SaveWorkspaceAsync(new Workspace { Id = workspace.Id, Name = "older edit on A", CreatedAtUtc = start, UpdatedAtUtc = start.AddMinutes(1) }, create: false);
        await b.SaveWorkspaceAsync(new Workspace { Id = workspace.Id, Name = "newer edit on B", CreatedAtUtc = start, UpdatedAtUtc = start.AddMinutes(2) }, create: false);
        // B's regular cycle puts the newer edit on the server before A syncs, so A's older edit
        // arrives last and must still lose.
        await ((ISyncService)b.Agent).SyncAsync(new SyncCycleRequest(SyncTrigger.Regular));
        Assert.Equal(SyncCycleKind.RegularPull, b.Cycles[^1].CycleKind);
        var aCycle = await a.SyncAsync();
        var bCycle = await b.SyncAsync();

        Assert.Equal(1, aCycle.PulledChanges);
        // A's older edit, pushed after B's, is not applied on B, so nothing counts as pulled.
        Assert.Equal(0, bCycle.PulledChanges);
        Assert.Equal("newer edit on B", (await a.Workspaces.GetByIdAsync(workspace.Id))?.Name);
        Assert.Equal("newer edit on B", (await b.Workspaces.GetByIdAsync(workspace.Id))?.Name);
    }

    [Fact]
    public async Task Private_mode_holds_changes_without_a_key_and_pushes_only_ciphertext()
    {
        // The server reports private mode before the devices exist, so they start in it.
        _server.Mode = "private";
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        var workspace = new Workspace { Name = "Secret plans" };
        await a.SaveWorkspaceAsync(workspace, create: true);
        await a.Vocabulary.AddAsync("Hushword", "manual");

        var held = await a.SyncAsync();
        // With no key both changes are held back, and the server receives nothing.
        Assert.Equal((2, SyncPrivacyMode.Private), (held.EncryptionPendingChanges, held.PrivacyMode));
        Assert.Empty(_server.Stored);

        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        await a.Usk.SetUskAsync(key);
        Assert.Equal(2, (await a.SyncAsync()).PushedChanges);
        Assert.Equal(2, _server.Stored.Count);
        // Every stored payload is ciphertext carrying the "E1$" prefix, and none contains the
        // plaintext.
        Assert.All(_server.Stored, c => Assert.True(c.Encrypted && c.Payload!.StartsWith("E1$", StringComparison.Ordinal)));
        Assert.DoesNotContain(_server.Stored, c => c.Payload!.Contains("Secret") || c.Payload.Contains("hushword"));

        // Without the key both changes are counted undecryptable; once the key is set, the next
        // cycle still pulls them.
        Assert.Equal(2, (await b.SyncAsync()).UndecryptableChanges);
        await b.Usk.SetUskAsync(key);
        Assert.Equal(2, (await b.SyncAsync()).PulledChanges);
        Assert.Equal("Secret plans", (await b.Workspaces.GetByIdAsync(workspace.Id))?.Name);
    }

    [Fact]
    public async Task A_realtime_notice_from_another_device_pulls_its_change_without_a_cycle()
    {
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b", realtime: true);
        await b.SyncAsync();
        // Continuations run asynchronously, so the test does not resume inside the SyncCompleted
        // handler.
        var pulled = new TaskCompletionSource<SyncCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        b.Agent.SyncCompleted += (_, e) => { if (e.PulledChanges > 0) pulled.TrySetResult(e); };
        // Waits up to 200 × 50 ms = 10 s for the hub connection; a notice sent before B connects
        // would never reach it.
        for (var i = 0; i < 200 && !b.Realtime.IsConnected; i++) await Task.Delay(50);
        await a.Vocabulary.AddAsync("Nudged", "manual");
        await a.SyncAsync();

        // The notice-driven pull reports itself as RegularPull.
        Assert.Equal(SyncCycleKind.RegularPull, (await pulled.Task.WaitAsync(TimeSpan.FromSeconds(10))).CycleKind);
        Assert.Contains(await b.Vocabulary.GetAllAsync(), w => w.Word == "nudged");
        await b.Realtime.StopAsync();
    }

    [Fact]
    public async Task A_change_that_keeps_failing_to_apply_is_retried_then_quarantined()
    {
        var b = await DeviceAsync("b");
        var orphan = Guid.NewGuid().ToString();
        // The entry points at a workspace id that exists nowhere, so applying it keeps failing.
        var payload = $$"""{"workspaceId":"{{Guid.NewGuid()}}","entryType":"Text","title":"orphan","content":"","updatedAtUtc":"{{DateTime.UtcNow:O}}"}""";
        // Placed straight into the server store as version 1 from device "a", as if it had been
        // pushed.
        _server.Stored.Add(new SyncChange("workspace_entry", orphan, "upsert", payload, DateTime.UtcNow, OriginDeviceId: "a", Version: 1));

        var attempts = new List<SyncCompletedEventArgs>();
        for (var i = 0; i < 4; i++) attempts.Add(await b.SyncAsync());
        // A forced full reconciliation does not quarantine the same change a second time.
        await b.Agent.SyncAsync(true);
        Assert.Equal(0, b.Cycles[^1].QuarantinedChanges);

        // Two failed attempts, quarantine on the third cycle, nothing new on the fourth.
        Assert.Equal([0, 0, 1, 0], attempts.Select(e => e.QuarantinedChanges));
        Assert.Equal(orphan, attempts[2].QuarantinedDetails.Single().EntityId);
        // The pull cursor for workspace_entry still advances past the quarantined change.
        Assert.Equal(1, await b.Workspaces.GetSyncVersionAsync("workspace_entry"));
    }
}
