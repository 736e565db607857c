using BrasaVik.Shared.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using BrasaVik.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Tests.Sync;

/// <summary>
/// Test-only platform sync host on 127.0.0.1: registers devices, stores pushed changes in order, serves them back on
/// pull and announces each stored change on the <c>/hubs/sync</c> hub.
/// </summary>
internal sealed class SyncTestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private SyncTestServer()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free port; BaseUrl reads the bound address after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSignalR();
        _app = builder.Build();
        _app.MapHub<SyncHub>("/hubs/sync");
        _app.MapPost("/api/v1/sync/push", async (SyncPushRequest request, IHubContext<SyncHub> hub) =>
        {
            var results = new List<SyncPushResult>();
            // Numbering and storing happen under one lock, so version equals position in Stored:
            // the third change stored gets version 3.
            lock (Stored)
            {
                foreach (var change in request.Changes)
                {
                    // The server assigns the version, replacing whatever the client sent.
                    Stored.Add(change with { Version = Stored.Count + 1 });
                    results.Add(new SyncPushResult(SyncPushStatus.Accepted, Version: Stored.Count));
                }
            }

            // Notices are sent after the lock is released, since an await cannot sit inside a lock
            // block.
            foreach (var (change, result) in request.Changes.Zip(results))
                await hub.Clients.All.SendAsync("SyncChanged", new SyncChangedNotification(change.EntityType, result.Version, change.OriginDeviceId ?? ""));
            return new SyncPushResponse(results);
        });
        _app.MapGet("/api/v1/sync/pull", (long since, int limit) =>
        {
            lock (Stored)
            {
                // since is exclusive. With 5 stored, since = 1 and limit = 2 the page holds
                // versions 2 and 3, the cursor is 3 and more is true; an empty page keeps since as
                // the cursor.
                var after = Stored.Where(c => c.Version > since).ToList();
                var page = after.Take(limit).ToList();
                return new SyncPullResponse(page, page.Count > 0 ? page[^1].Version : since, after.Count > page.Count);
            }
        });
        // Key state exists only in private mode; standard mode answers 404.
        _app.MapGet("/api/v1/sync/keys", () => Mode == "private" ? Results.Ok(new { mode = Mode, uskVersion = 1 }) : Results.NotFound());
        _app.MapGet("/api/v1/sync/settings", () => Results.NotFound());
        _app.MapPost("/v1/devices/register", () => new { deviceId = "dev-" + Guid.NewGuid().ToString("N"), deviceApiKey = "dk-" + Guid.NewGuid().ToString("N") });
    }

    public List<SyncChange> Stored { get; } = [];
    public string Mode { get; set; } = "standard";
    /// <summary>
    /// The trailing slash makes relative request paths append to the base instead of replacing its
    /// last segment.
    /// </summary>
    public Uri BaseUrl => new(_app.Urls.First() + "/");

    public static async Task<SyncTestServer> StartAsync()
    {
        var server = new SyncTestServer();
        await server._app.StartAsync();
        return server;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

/// <summary>
/// The hub has no methods; handlers only broadcast through it.
/// </summary>
internal sealed class SyncHub : Hub;
