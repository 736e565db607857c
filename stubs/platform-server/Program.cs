// Stands in for the vendor platform (API on 127.0.0.1:41951, web pages on :41952) and for OpenAI-compatible
// providers (under /openai/v1). Answers the calls the desktop client makes, with the client's own DTOs. Sign-in
// is a plain stand-in; billing and trial answer unpaid/free, licences are always refused; nothing grants a tier.
// PLATFORM_API_PORT, PLATFORM_WEB_PORT and PLATFORM_DATA (uploads) change where it listens and stores.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using BrasaVik.Shared.Api;
using PlatformStandIn;

var data = Environment.GetEnvironmentVariable("PLATFORM_DATA") ?? Path.Combine(Path.GetTempPath(), "brasavik-platform");
StandIn.Create(Port("PLATFORM_API_PORT", 41951), Port("PLATFORM_WEB_PORT", 41952), data).Run();

static int Port(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var p) ? p : fallback;

namespace PlatformStandIn
{
    public static class StandIn
    {
        /// <summary>Builds the server on 127.0.0.1 (port 0 picks a free one; see the app's Urls once started).</summary>
        public static WebApplication Create(int apiPort, int webPort, string dataDir)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, apiPort); k.Listen(IPAddress.Loopback, webPort); });
            builder.Services.AddSignalR();
            builder.Services.AddSingleton(new Store(dataDir));
            var app = builder.Build();
            Platform.Map(app);
            Llm.Map(app);
            Asr.Map(app);
            Sync.Map(app);
            return app;
        }
    }

    public sealed record User(string Id, string Email, string? DisplayName, string? Password, DateTime CreatedAt)
    {
        public string? Industry { get; set; }
    }

    public sealed record Device(string Id, string Fingerprint, string Salt, string Platform)
    {
        public string Key { get; set; } = Store.NewKey("dk");
        public string? UserId { get; set; }
    }

    /// <summary>What the platform keeps, in memory; uploads go under the data folder.</summary>
    public sealed class Store(string dataDir)
    {
        public string DataDir { get; } = Directory.CreateDirectory(dataDir).FullName;
        public ConcurrentDictionary<string, User> Users { get; } = new();
        public ConcurrentDictionary<string, string> Tokens { get; } = new();
        public ConcurrentDictionary<string, Device> Devices { get; } = new();
        public ConcurrentDictionary<string, (string Challenge, string RedirectUri, string UserId)> Codes { get; } = new();
        public ConcurrentDictionary<string, double> UsageSeconds { get; } = new();
        public ConcurrentDictionary<string, SyncAccount> Sync { get; } = new();

        public static string NewKey(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        public User UserByEmail(string email, string? displayName = null, string? password = null) =>
            Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
            ?? Users.GetOrAdd(NewKey("usr"), id => new User(id, email, displayName, password, DateTime.UtcNow));

        public string IssueToken(string userId)
        {
            var token = NewKey("at");
            Tokens[token] = userId;
            return token;
        }

        public User? UserOf(HttpContext ctx) => Bearer(ctx) is { } k && Tokens.TryGetValue(k, out var id) ? Users.GetValueOrDefault(id) : null;

        public Device? DeviceOf(HttpContext ctx) => Bearer(ctx) is { } k ? Devices.Values.FirstOrDefault(d => d.Key == k) : null;

        /// <summary>Whose data a key reaches: the signed-in user, or the user a device is linked to, or the device.</summary>
        public string? Owner(HttpContext ctx) => UserOf(ctx)?.Id ?? (DeviceOf(ctx) is { } d ? d.UserId ?? d.Id : null);

        // SignalR sends the key as access_token in the query on transports that cannot set headers.
        static string? Bearer(HttpContext ctx) =>
            ctx.Request.Headers.Authorization.ToString() is { Length: > 7 } h && h.StartsWith("Bearer ") ? h[7..]
            : ctx.Request.Query["access_token"].FirstOrDefault();

        public static IResult Error(int status, string code, string message) =>
            Results.Json(new PlatformErrorResponse(code, message, null), statusCode: status);
    }
}
