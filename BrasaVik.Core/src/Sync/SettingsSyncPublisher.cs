using System.Net.Http.Headers;
using System.Net.Http.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Shared.Sync;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Sync;

/// <summary>
/// PUTs the synced-settings snapshot to the platform with the device API key; does nothing while sync
/// has no endpoint (signed out or no device key). Failures throw so the store keeps the snapshot owed.
/// </summary>
public sealed class SettingsSyncPublisher : ISettingsSyncPublisher
{
    private readonly SyncEndpointResolver _endpoint;
    private readonly Func<HttpClient> _http;
    private readonly ILogger<SettingsSyncPublisher> _logger;

    public SettingsSyncPublisher(ISettingsService settings, IAiProviderService aiProviders,
        IHttpClientFactory httpFactory, ILogger<SettingsSyncPublisher> logger)
        : this(new SyncEndpointResolver(settings, aiProviders), () => httpFactory.CreateClient("BrasaVikPlatform"), logger) { }

    internal SettingsSyncPublisher(SyncEndpointResolver endpoint, Func<HttpClient> http, ILogger<SettingsSyncPublisher> logger)
    {
        _endpoint = endpoint;
        _http = http;
        _logger = logger;
    }

    public async Task PublishAsync(SyncedSettingsData snapshot, CancellationToken ct = default)
    {
        if (await _endpoint.ResolveAsync().ConfigureAwait(false) is not { } endpoint) return;
        using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(endpoint.BaseUrl, "api/v1/sync/settings"))
        {
            Content = JsonContent.Create(snapshot),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.ApiKey);
        using var response = await _http().SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        _logger.LogDebug("Synced settings published");
    }
}
