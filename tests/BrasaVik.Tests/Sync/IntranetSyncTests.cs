using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.IntranetSync;
using BrasaVik.Core.Workspaces;
using BrasaVik.Tests.Llm;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

public class IntranetSyncTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brasavik-intranet-").FullName;
    private readonly int _port = FreePort();
    private readonly SqliteWorkspaceRepository _repository;
    private readonly DevicePairingService _pairing;
    private readonly IntranetSyncServer _server;
    private readonly WorkspaceService _workspaces;

    public IntranetSyncTests()
    {
        // Pooling=False leaves no pooled connection holding the file open when DisposeAsync
        // deletes the directory.
        var db = $"Data Source={Path.Combine(_dir, "brasavik.db")};Pooling=False";
        _repository = new SqliteWorkspaceRepository(db);
        var versions = new IntranetVersionTracker(db);
        _pairing = new DevicePairingService(_repository, Fake<ISecureCredentialStore>.Of(), new MemoryUskProvider(), NullLogger<DevicePairingService>.Instance);
        _server = new IntranetSyncServer(_pairing, versions, _repository, Fake<IAiProviderService>.Of(),
            NullLogger<IntranetSyncServer>.Instance, port: _port, host: "127.0.0.1");
        _workspaces = new WorkspaceService(_repository, new WorkspaceContentExtractor(), NullLogger<WorkspaceService>.Instance, versions, _server);
    }

    public async Task InitializeAsync()
    {
        // One workspace exists before the server starts, so a pull from version 0 returns it.
        await _workspaces.CreateWorkspaceAsync(new Workspace { Name = "Legal" });
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The server stops before the pairing service is disposed and the directory deleted.
        await _server.StopAsync();
        _pairing.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task A_device_pairs_from_the_QR_code_pulls_workspaces_and_its_push_reaches_WorkspaceService()
    {
        var (ws, _) = await PairAsync();
        var changes = await RequestAsync(ws, new { type = "pull_changes", entityType = "workspace", sinceVersion = 0 });
        Assert.Equal("changes", changes.GetProperty("type").GetString());
        Assert.Contains(changes.GetProperty("items").EnumerateArray(), i => i.GetProperty("name").GetString() == "Legal");

        Assert.Single(await _workspaces.GetAllWorkspacesAsync()); // fills the cache the push must invalidate
        // Subscribe before the push so the change event cannot be missed.
        var changed = new TaskCompletionSource();
        _workspaces.WorkspacesChanged += (_, _) => changed.TrySetResult();
        var id = Guid.NewGuid().ToString();
        var result = await RequestAsync(ws, new
        {
            type = "push",
            changes = new[] { new { entityType = "workspace", entityId = id, operation = "upsert", payload = new { name = "Field notes", updated_at = DateTime.UtcNow.ToString("O") } } }
        });
        Assert.Single(result.GetProperty("accepted").EnumerateArray());
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains(await _workspaces.GetAllWorkspacesAsync(), w => w.Id.ToString() == id && w.Name == "Field notes");
    }

    [Fact]
    public async Task A_paired_device_that_pulls_shows_its_last_sync_time()
    {
        var (ws, _) = await PairAsync();
        Assert.Null(Assert.Single(await _pairing.GetPairedDevicesAsync()).LastSyncAtUtc);

        await RequestAsync(ws, new { type = "pull_changes", entityType = "workspace", sinceVersion = 0 });

        DateTime? last = null;
        // The last sync time is recorded after the reply. Polls up to 100 × 50 ms.
        for (var i = 0; i < 100 && last is null; i++, await Task.Delay(50)) last = Assert.Single(await _pairing.GetPairedDevicesAsync()).LastSyncAtUtc;
        Assert.InRange(last!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task An_unpaired_or_revoked_device_is_refused()
    {
        using var stranger = await ConnectAsync();
        // A connection that has not paired or sent an auth message is refused.
        Assert.Equal("Unauthorized", (await RequestAsync(stranger, new { type = "pull_status" })).GetProperty("message").GetString());

        var (ws, token) = await PairAsync();
        Assert.Equal("status", (await RequestAsync(ws, new { type = "pull_status" })).GetProperty("type").GetString());
        // Revoking cuts off the already open connection: its next request gets an error.
        await _pairing.RevokeDeviceAsync(Assert.Single(await _pairing.GetPairedDevicesAsync()).DeviceId);

        Assert.Equal("error", (await RequestAsync(ws, new { type = "pull_status" })).GetProperty("type").GetString());
        using var again = await ConnectAsync();
        // The revoked device's token is also refused on a new connection.
        Assert.Equal("Unauthorized", (await RequestAsync(again, new { type = "auth", token })).GetProperty("message").GetString());
    }

    private async Task<(ClientWebSocket Ws, string Token)> PairAsync()
    {
        var qr = await _pairing.GeneratePairingQrAsync();
        // The QR code must advertise the port the server actually listens on.
        Assert.EndsWith($":{_port}", qr.Endpoint);
        // The pairing request carries a P-256 public key in SubjectPublicKeyInfo form, as a device
        // would send.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ws = await ConnectAsync();
        var paired = await RequestAsync(ws, new
        {
            type = "pair", token = qr.Token, deviceName = "Phone", platform = "android",
            ecdhPublicKey = Convert.ToBase64String(ecdh.PublicKey.ExportSubjectPublicKeyInfo())
        });
        Assert.Equal("paired", paired.GetProperty("type").GetString());
        // This token is what a later connection presents in an "auth" message.
        return (ws, paired.GetProperty("authToken").GetString()!);
    }

    private async Task<ClientWebSocket> ConnectAsync()
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/"), CancellationToken.None);
        return ws;
    }

    private static async Task<JsonElement> RequestAsync(WebSocket ws, object message)
    {
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        // A reply must arrive within 10 s. The root is cloned because the document is disposed
        // when the method returns.
        using var reply = await WebSocketSyncProtocol.ReceiveAsync(ws, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        return reply!.RootElement.Clone();
    }

    /// <summary>
    /// Binding port 0 makes the OS assign a free loopback port. The listener is stopped so the
    /// server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
