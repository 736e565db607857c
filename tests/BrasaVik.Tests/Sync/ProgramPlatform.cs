using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Tests.Asr;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

/// <summary>Sends the platform client's requests (addressed to the environment's fixed hosts) to a test server.</summary>
internal sealed class ToServer(Uri target) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false }), IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
        return base.SendAsync(request, ct);
    }
}

/// <summary>
/// A device's platform side joined as the program joins it: PlatformAuthService makes the built-in provider in
/// AiProviderService (over the device's database) when it registers or signs in, and the SyncEndpointResolver reads it.
/// </summary>
internal sealed record ProgramPlatform(AiProviderService Providers, PlatformAuthService Auth, SyncEndpointResolver Endpoint)
{
    /// <summary>The program's endpoint at <paramref name="server"/> in place of the environment's fixed address (for the SignalR hub).</summary>
    public SyncEndpointResolver At(Uri server) => new(async () => await Endpoint.ResolveAsync() is { } e ? e with { BaseUrl = server } : null);

    /// <summary>The "browser" of a sign-in enters <paramref name="email"/> on the stand-in's page and follows it back into the deep link.</summary>
    public static ProgramPlatform Create(string db, ISettingsService settings, IHttpClientFactory http, string email = "ada@example.org")
    {
        var providers = new AiProviderService(new SqliteAiProviderRepository($"Data Source={db};Pooling=False"), settings,
            new ApiKeyEncryptionService(new FakeCredentials([]), NullLogger<ApiKeyEncryptionService>.Instance), NullLogger<AiProviderService>.Instance);
        PlatformAuthService auth = null!;
        auth = new PlatformAuthService(http, settings, new DeviceCredentialStore(new FakeCredentials([]), NullLogger<DeviceCredentialStore>.Instance),
            providers, NullLogger<PlatformAuthService>.Instance, url => Task.Run(async () =>
            {
                using var page = await http.CreateClient("browser").GetAsync(url + "&email=" + Uri.EscapeDataString(email));
                await auth.HandleAuthCallbackAsync(page.Headers.Location!);
            }));
        return new ProgramPlatform(providers, auth, new SyncEndpointResolver(settings, providers));
    }

    public static async Task<ProgramPlatform> RegisterAsync(string db, ISettingsService settings, IHttpClientFactory http)
    {
        var platform = Create(db, settings, http);
        Assert.Equal(DeviceRegistrationOutcome.Succeeded, (await platform.Auth.EnsureDeviceRegisteredAsync()).Outcome);
        return platform;
    }
}
