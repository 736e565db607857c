using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using BrasaVik.Abstractions.IntranetSync;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Workspaces;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.IntranetSync;

/// <summary>
/// LAN WebSocket host for paired devices. A connection starts with <c>pair</c> (QR token + ECDH key) or
/// <c>auth</c> (the token from pairing); every later request re-checks the token, so a revoked device is
/// cut off at its next message. Requests go to <see cref="SyncMessageHandlers"/>.
/// </summary>
public sealed class IntranetSyncServer : IIntranetSyncServer, IDisposable
{
    public const int DefaultPort = 47620;

    private readonly IDevicePairingService _pairing;
    private readonly IServiceDiscoveryPublisher? _discovery;
    private readonly SyncMessageHandlers _handlers;
    private readonly ILogger<IntranetSyncServer> _logger;
    private readonly string _host;
    private readonly ConcurrentDictionary<string, Client> _clients = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    public IntranetSyncServer(
        IDevicePairingService pairing,
        IntranetVersionTracker versionTracker,
        SqliteWorkspaceRepository workspaceRepository,
        IAiProviderService aiProviderService,
        ILogger<IntranetSyncServer> logger,
        IServiceDiscoveryPublisher? discovery = null,
        int port = DefaultPort,
        string host = "+")
    {
        _pairing = pairing;
        _discovery = discovery;
        _logger = logger;
        _host = host;
        Port = port;
        _handlers = new SyncMessageHandlers(versionTracker, workspaceRepository, aiProviderService,
            workspaceRepository.ConnectionString, logger);
    }

    public bool IsRunning => _listener?.IsListening == true;
    public int Port { get; }
    public event EventHandler<IntranetSyncEventArgs>? SyncActivityOccurred;

    public async Task StartAsync()
    {
        if (IsRunning) return;
        var listener = new HttpListener();
        // "+" binds every host name on this port.
        listener.Prefixes.Add($"http://{_host}:{Port}/");
        listener.Start();
        _listener = listener;
        _cts = new CancellationTokenSource();
        // The port is handed to pairing before discovery advertises it.
        _pairing.SyncServerPort = Port;
        // The accept loop is not awaited; it ends when the listener is closed.
        _ = AcceptLoopAsync(listener, _cts.Token);
        _logger.LogInformation("Intranet sync server listening on {Host}:{Port}", _host, Port);
        // A discovery failure leaves the server running.
        try { if (_discovery != null) await _discovery.StartAsync(Port, Environment.MachineName); }
        catch (Exception ex) { _logger.LogWarning(ex, "mDNS advertising failed; devices can still pair by QR"); }
    }

    public async Task StopAsync()
    {
        if (_listener is not { } listener) return;
        // Cleared first, so IsRunning turns false and a second StopAsync returns at once.
        _listener = null;
        _cts!.Cancel();
        listener.Close();
        foreach (var client in _clients.Values) client.Ws.Abort();
        _clients.Clear();
        if (_discovery != null) await _discovery.StopAsync();
    }

    public Task PushChangeToClientsAsync(string entityType, string entityId, string operation, string? payloadJson = null) =>
        BroadcastAsync(entityType, entityId, operation, payloadJson, exceptClientId: null);

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!listener.IsListening) { return; }
            // Each connection runs concurrently and is not awaited.
            _ = HandleConnectionAsync(context, ct);
        }
    }

    private async Task HandleConnectionAsync(HttpListenerContext context, CancellationToken ct)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        var ws = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        // The id is random; its first 8 characters appear in log lines.
        var client = new Client(ws, Guid.NewGuid().ToString("N"));
        try
        {
            // The loop ends when the socket leaves Open, when ReceiveAsync returns null, or when
            // dispatch returns false.
            while (ws.State == WebSocketState.Open && await WebSocketSyncProtocol.ReceiveAsync(ws, ct).ConfigureAwait(false) is { } doc)
            {
                // doc is disposed after dispatch, so no JsonElement from msg may be kept beyond
                // DispatchAsync.
                using (doc)
                    if (!await DispatchAsync(client, doc.RootElement, ct).ConfigureAwait(false)) break;
            }
            // This also completes the close handshake when the peer started it.
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Intranet sync connection {Client} ended", client.Id[..8]);
        }
        finally
        {
            // This runs on every exit path, so broadcasts stop reaching the connection.
            _clients.TryRemove(client.Id, out _);
            ws.Dispose();
        }
    }

    /// <summary>Handles one message; false ends the connection (failed pairing or a refused token).</summary>
    private async Task<bool> DispatchAsync(Client client, JsonElement msg, CancellationToken ct)
    {
        var type = Str(msg, "type");
        // Accepted changes are collected here and broadcast after this client's gate is released.
        var accepted = new List<(string EntityType, string EntityId, string Operation)>();
        string? activity = null;
        // The gate keeps this client's replies from interleaving with broadcasts sent by other
        // connections.
        await client.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (type == "pair")
            {
                var result = await _pairing.CompletePairingAsync(new PairingRequest
                {
                    Token = Str(msg, "token"),
                    EcdhPublicKey = Str(msg, "ecdhPublicKey"),
                    DeviceName = Str(msg, "deviceName"),
                    Platform = Str(msg, "platform")
                }).ConfigureAwait(false);
                if (result is null)
                {
                    await WebSocketSyncProtocol.SendErrorAsync(client.Ws, "Pairing failed", ct).ConfigureAwait(false);
                    return false;
                }
                client.Token = result.AuthToken;
                await WebSocketSyncProtocol.SendAsync(client.Ws, new
                {
                    type = "paired",
                    authToken = result.AuthToken,
                    instanceId = result.InstanceId,
                    instanceName = result.InstanceName,
                    wrappedUsk = result.WrappedUsk
                }, ct).ConfigureAwait(false);
                // The client joins the broadcast set only after the paired reply has been sent.
                _clients[client.Id] = client;
                activity = "paired";
            }
            else
            {
                // Only auth replaces the token. Every other message revalidates the stored one, so
                // revocation takes effect on the next message.
                if (type == "auth") client.Token = Str(msg, "token");
                if (string.IsNullOrEmpty(client.Token) || !await _pairing.ValidateDeviceTokenAsync(client.Token).ConfigureAwait(false))
                {
                    // Removed before the error is sent, so no broadcast reaches a refused client.
                    _clients.TryRemove(client.Id, out _);
                    await WebSocketSyncProtocol.SendErrorAsync(client.Ws, "Unauthorized", ct).ConfigureAwait(false);
                    return false;
                }
                switch (type)
                {
                    case "auth":
                        _clients[client.Id] = client;
                        await WebSocketSyncProtocol.SendAsync(client.Ws, new { type = "auth_ok" }, ct).ConfigureAwait(false);
                        break;
                    case "pull_status":
                        await _handlers.HandlePullStatusAsync(client.Ws, ct).ConfigureAwait(false);
                        break;
                    case "pull_changes":
                        await _handlers.HandlePullChangesAsync(client.Ws, Str(msg, "entityType"),
                            msg.TryGetProperty("sinceVersion", out var since) ? since.GetInt64() : 0,
                            msg.TryGetProperty("localTimestamps", out var ts) ? ts.Deserialize<Dictionary<string, string>>() : null,
                            ct).ConfigureAwait(false);
                        activity = "pull";
                        break;
                    case "pull_file":
                        await _handlers.HandlePullFileAsync(client.Ws, Str(msg, "entryId"), ct).ConfigureAwait(false);
                        break;
                    case "push":
                        // Other clients are told after this client's gate is released, so two
                        // simultaneous pushes cannot wait on each other's gates.
                        await _handlers.HandlePushAsync(client.Ws, msg.GetProperty("changes"), ct, (e, i, o) =>
                        {
                            accepted.Add((e, i, o));
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                        activity = "push";
                        break;
                    default:
                        await WebSocketSyncProtocol.SendErrorAsync(client.Ws, $"Unknown message type: {type}", ct).ConfigureAwait(false);
                        break;
                }
                // Only pulls and pushes update the device's last-sync record.
                if (activity is "pull" or "push") await _pairing.RecordDeviceSyncAsync(client.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            client.Gate.Release();
        }

        // This is raised outside the gate, so a handler cannot block this client's sends.
        if (activity != null)
            SyncActivityOccurred?.Invoke(this, new IntranetSyncEventArgs { Action = activity, DeviceId = client.Id });
        // Changes are broadcast to every other client; the sender is skipped.
        foreach (var (entityType, entityId, operation) in accepted)
            await BroadcastAsync(entityType, entityId, operation, null, client.Id).ConfigureAwait(false);
        return true;
    }

    private async Task BroadcastAsync(string entityType, string entityId, string operation, string? payloadJson, string? exceptClientId)
    {
        // The payload is parsed once and shared by all clients.
        var payload = payloadJson is null ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(payloadJson);
        foreach (var client in _clients.Values)
        {
            if (client.Id == exceptClientId || client.Ws.State != WebSocketState.Open) continue;
            // Clients are notified one at a time, so a client busy with a long send delays the
            // ones after it.
            await client.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await WebSocketSyncProtocol.SendAsync(client.Ws, new { type = "change", entityType, entityId, operation, payload },
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException ex)
            {
                _logger.LogDebug(ex, "Could not notify intranet client {Client}", client.Id[..8]);
            }
            finally
            {
                client.Gate.Release();
            }
        }
    }

    /// <summary>
    /// A missing or non-string property yields an empty string, never null.
    /// </summary>
    private static string Str(JsonElement msg, string name) =>
        msg.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

    /// <summary>One connection; the gate keeps its sends one at a time (replies and broadcasts).</summary>
    private sealed class Client(WebSocket ws, string id)
    {
        public WebSocket Ws { get; } = ws;
        public string Id { get; } = id;
        public string? Token { get; set; }
        /// <summary>
        /// A count of 1 makes this an async mutex around sends.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }
}
