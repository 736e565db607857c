// Stands in for the platform's cloud sync: entity changes (push, pull by version), the synced-settings snapshot,
// the private-sync key escrow, and the SignalR hub (/hubs/sync) that tells an owner's devices of new changes.
// Kept per owner (the signed-in user, or the device a key belongs to) and handed back as pushed.
using System.Text.Json;
using BrasaVik.Shared.Api;
using BrasaVik.Shared.Sync;
using Microsoft.AspNetCore.SignalR;

namespace PlatformStandIn;

public sealed class SyncHub(Store store) : Hub
{
    public override async Task OnConnectedAsync()
    {
        if (store.Owner(Context.GetHttpContext()!) is { } owner) await Groups.AddToGroupAsync(Context.ConnectionId, owner);
        else Context.Abort();
    }
}

public sealed class SyncAccount
{
    public List<SyncChange> Changes { get; } = [];
    public JsonElement? Settings { get; set; }
    public string Mode { get; set; } = "standard";
    public int UskVersion { get; set; }
    public string? Envelope { get; set; }
    public (string Envelope, int UskVersion)? Pending { get; set; }
    public bool ToStandard { get; set; }
}

static class Sync
{
    sealed record EnvelopeDto(string Envelope, int UskVersion);

    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        var hub = app.Services.GetRequiredService<IHubContext<SyncHub>>();
        app.MapHub<SyncHub>("/hubs/sync");
        var api = app.MapGroup("/api/v1/sync");
        Task Notify(string owner, string type, long version, string? device) =>
            hub.Clients.Group(owner).SendAsync("SyncChanged", new { entityType = type, version, originDeviceId = device ?? "" });

        api.MapPost("/push", async (HttpContext ctx, SyncPushRequest r) =>
        {
            if (s.Owner(ctx) is not { } o) return Unauthorized();
            var a = s.Sync.GetOrAdd(o, _ => new());
            List<SyncChange> stored;
            lock (a) stored = r.Changes.Select(c => { a.Changes.Add(c = c with { Version = a.Changes.Count + 1 }); return c; }).ToList();
            foreach (var c in stored) await Notify(o, c.EntityType, c.Version, c.OriginDeviceId);
            return Results.Ok(new SyncPushResponse(stored.Select(c => new SyncPushResult(SyncPushStatus.Accepted, Version: c.Version)).ToList()));
        });
        api.MapGet("/pull", (HttpContext ctx, long since, int? limit) =>
        {
            if (Account(s, ctx) is not { } a) return Unauthorized();
            lock (a)
            {
                var after = a.Changes.Where(c => c.Version > since).ToList();
                var page = after.Take(limit ?? 500).ToList();
                return Results.Ok(new SyncPullResponse(page, page.Count > 0 ? page[^1].Version : since, after.Count > page.Count));
            }
        });

        api.MapGet("/settings", (HttpContext ctx) => Account(s, ctx) is { } a
            ? a.Settings is { } j ? Results.Json(j) : Store.Error(404, PlatformErrorCodes.SettingsNotFound, "No settings were pushed yet.")
            : Unauthorized());
        api.MapPut("/settings", async (HttpContext ctx, JsonElement body) =>
        {
            if (s.Owner(ctx) is not { } o) return Unauthorized();
            s.Sync.GetOrAdd(o, _ => new()).Settings = body.Clone();
            await Notify(o, "settings", 0, null);
            return Results.NoContent();
        });

        api.MapGet("/keys", (HttpContext ctx) => Account(s, ctx) is { } a
            ? Results.Ok(new { mode = a.Mode, uskVersion = a.UskVersion, envelope = a.Envelope }) : Unauthorized());
        api.MapPut("/keys/pending", (HttpContext ctx, EnvelopeDto e) => Keys(s, ctx, a =>
        {
            if (e.UskVersion != a.UskVersion + 1) return false;
            a.Pending = (e.Envelope, e.UskVersion);
            return true;
        }));
        api.MapPost("/keys/commit", (HttpContext ctx) => Keys(s, ctx, a =>
        {
            if (a.Pending is not { } p) return false;
            (a.Mode, a.Envelope, a.UskVersion, a.Pending) = ("private", p.Envelope, p.UskVersion, null);
            return true;
        }));
        api.MapPost("/keys/to-standard", (HttpContext ctx) => Keys(s, ctx, a => a.Mode == "private" && (a.ToStandard = true)));
        api.MapDelete("/keys/to-standard", (HttpContext ctx) => Keys(s, ctx, a => !(a.ToStandard = false)));
        api.MapDelete("/keys", (HttpContext ctx) => Keys(s, ctx, a =>
        {
            (a.Mode, a.Envelope, a.ToStandard) = ("standard", null, false);
            return true;
        }));
    }

    static SyncAccount? Account(Store s, HttpContext ctx) => s.Owner(ctx) is { } o ? s.Sync.GetOrAdd(o, _ => new()) : null;

    static IResult Keys(Store s, HttpContext ctx, Func<SyncAccount, bool> change)
    {
        if (Account(s, ctx) is not { } a) return Unauthorized();
        lock (a) return change(a) ? Results.NoContent() : Store.Error(409, PlatformErrorCodes.VersionConflict, "The key state does not allow this.");
    }

    static IResult Unauthorized() => Store.Error(401, PlatformErrorCodes.TokenInvalid, "Unknown or missing key.");
}
