// Stands in for the vendor platform's account API: browser sign-in (PKCE code on the web page, token exchange),
// me/profile, subscription (unpaid), devices, licences (always refused), trial (free, none), usage, model
// catalog and diagnostic upload (stored under the data folder).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Shared.Api;

namespace PlatformStandIn;

static class Platform
{
    sealed record SignupRequest(string Email, string Password, string DisplayName);
    sealed record DeviceRegisterRequest(string DeviceFingerprint, string InstallSalt, string Platform, string? LicenseKey = null);
    sealed record DeviceRegisterResponse(string DeviceId, string DeviceApiKey, string? Tier = null, string? LicenseKeyPrefix = null);

    public static readonly PlatformModel[] Models =
    [
        new("pocketsphinx-en-us", "Pocketsphinx (US English)", "standin", "CMU Sphinx", "audio", "Open-vocabulary pocketsphinx recognition", "free", true, null,
            new(null, 1, null, null, 1, 1, null, null, false, null, null, 600, null)),
        new("echo", "Echo (no model)", "standin", "stand-in", "text", "Returns the text it is given", "free", true, null,
            new(null, null, null, null, 1, 1, null, null, false, null, null, null, 8192)),
    ];

    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();

        // The browser page of the sign-in: asks for an e-mail address, then hands a code back to the desktop.
        app.MapGet("/auth/desktop", (string code_challenge, string state, string redirect_uri, string? email) =>
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                string Hidden(string n, string v) => $"<input type=hidden name={n} value=\"{WebUtility.HtmlEncode(v)}\">";
                return Results.Content($"<!doctype html><title>Sign in</title><form><p>BrasaVik sign-in (stand-in)</p><input name=email type=email required>"
                    + Hidden("code_challenge", code_challenge) + Hidden("state", state) + Hidden("redirect_uri", redirect_uri) + "<button>Sign in</button></form>", "text/html");
            }
            var code = Store.NewKey("code");
            s.Codes[code] = (code_challenge, redirect_uri, s.UserByEmail(email.Trim()).Id);
            return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/v1/auth/token", (ExchangeCodeRequest r) =>
        {
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(r.CodeVerifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (!s.Codes.TryRemove(r.Code, out var c)) return Store.Error(400, PlatformErrorCodes.CodeInvalid, "Unknown or used code.");
            if (c.RedirectUri != r.RedirectUri) return Store.Error(400, PlatformErrorCodes.InvalidRedirectUri, "Redirect URI does not match.");
            return c.Challenge == challenge ? Token(s, c.UserId) : Store.Error(400, PlatformErrorCodes.CodeInvalid, "Code verifier does not match.");
        });
        app.MapPost("/v1/auth/signup", (SignupRequest r) =>
            s.Users.Values.Any(u => string.Equals(u.Email, r.Email, StringComparison.OrdinalIgnoreCase))
                ? Store.Error(409, PlatformErrorCodes.EmailAlreadyExists, "An account with this e-mail exists.")
                : Token(s, s.UserByEmail(r.Email, r.DisplayName, r.Password).Id));
        app.MapPost("/v1/auth/login", (LoginRequest r) =>
            s.Users.Values.FirstOrDefault(u => string.Equals(u.Email, r.Email, StringComparison.OrdinalIgnoreCase) && u.Password == r.Password) is { } u
                ? Token(s, u.Id) : Store.Error(401, PlatformErrorCodes.InvalidCredentials, "E-mail or password is wrong."));

        app.MapGet("/v1/me", (HttpContext ctx) => s.UserOf(ctx) is { } u
            ? Results.Ok(new MeResponse(u.Id, u.Email, u.DisplayName, "free", "free", "desktop", false, false, u.CreatedAt, u.CreatedAt,
                s.Sync.GetValueOrDefault(u.Id)?.Envelope is not null, s.Sync.GetValueOrDefault(u.Id)?.UskVersion ?? 0, "desktop", u.Industry))
            : Unauthorized());
        app.MapMethods("/v1/platform/auth/me", ["PATCH"], (HttpContext ctx, Dictionary<string, string> body) =>
        {
            if (s.UserOf(ctx) is not { } u) return Unauthorized();
            u.Industry = body.GetValueOrDefault("industry");
            return Results.NoContent();
        });
        app.MapGet("/v1/me/subscription", (HttpContext ctx) => s.UserOf(ctx) is null ? Unauthorized() : Results.Ok(new SubscriptionInfo("none", null, null)));

        app.MapPost("/v1/devices/register", (DeviceRegisterRequest r) =>
        {
            if (r.LicenseKey is not null) return LicenceRefused();
            var device = s.Devices.Values.FirstOrDefault(d => d.Fingerprint == r.DeviceFingerprint && d.Salt == r.InstallSalt);
            if (device is null) s.Devices[(device = new Device(Store.NewKey("dev"), r.DeviceFingerprint, r.InstallSalt, r.Platform)).Id] = device;
            else device.Key = Store.NewKey("dk");
            return Results.Ok(new DeviceRegisterResponse(device.Id, device.Key));
        });
        app.MapGet("/v1/devices/me", (HttpContext ctx) => s.DeviceOf(ctx) is { } d
            ? Results.Ok(new { deviceId = d.Id, platform = d.Platform, userId = d.UserId }) : Unauthorized());
        app.MapPost("/v1/devices/{id}/link", (HttpContext ctx, string id) =>
        {
            if (s.UserOf(ctx) is not { } u) return Unauthorized();
            if (!s.Devices.TryGetValue(id, out var d)) return Store.Error(404, "device_not_found", "No such device.");
            d.UserId = u.Id;
            return Results.NoContent();
        });
        app.MapPost("/v1/devices/reclaim", () => LicenceRefused());
        app.MapPost("/v1/licenses/{*action}", () => LicenceRefused());

        app.MapGet("/v1/trial", (HttpContext ctx) => s.Owner(ctx) is { } o
            ? Results.Ok(new TrialStatusInfo(false, DateTime.UtcNow, DateTime.UtcNow, (decimal)s.UsageSeconds.GetValueOrDefault(o), 0, 0, null))
            : Unauthorized());
        app.MapPost("/v1/usage", (HttpContext ctx, List<UsageEvent> events) =>
        {
            if (s.Owner(ctx) is not { } o) return Unauthorized();
            s.UsageSeconds.AddOrUpdate(o, events.Sum(e => e.Quantity), (_, v) => v + events.Sum(e => e.Quantity));
            return Results.NoContent();
        });

        app.MapGet("/v1/models", () => Models);
        app.MapGet("/v1/models/active", () => new ActiveModelsResponse(
            new(Models[0].Id, Models[0].DisplayName, Models[0].Provider, Models[0].Creator, "platform"),
            new(Models[1].Id, Models[1].DisplayName, Models[1].Provider, Models[1].Creator, "platform")));

        app.MapPost("/v1/platform/diagnostics", async (HttpRequest r) =>
        {
            var id = "diag-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
            var body = r.Headers.ContentEncoding == "gzip" ? new GZipStream(r.Body, CompressionMode.Decompress) : r.Body;
            await using (var file = File.Create(Path.Combine(Directory.CreateDirectory(Path.Combine(s.DataDir, "diagnostics")).FullName, id + ".json")))
                await body.CopyToAsync(file);
            return Results.Ok(new DiagnosticReportResponse(id, 30));
        });
    }

    static IResult Token(Store s, string userId) =>
        Results.Ok(new AuthTokenResponse(s.IssueToken(userId), Store.NewKey("rt"), DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds()));

    static IResult Unauthorized() => Store.Error(401, PlatformErrorCodes.TokenInvalid, "Unknown or missing key.");

    static IResult LicenceRefused() => Store.Error(403, PlatformErrorCodes.ApiKeyInvalid, "Licence key not valid.");
}
