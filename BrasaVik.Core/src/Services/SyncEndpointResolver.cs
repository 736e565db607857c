using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Configuration;

namespace BrasaVik.Core.Services;

/// <summary>
/// Resolves where the realtime channel should connect and which credentials it
/// presents. Kept separate from the hub client for one reason only: "is sync
/// configured right now?" changes at runtime (sign-in, API key rotation,
/// environment switch), and the channel has to follow those without being
/// restarted — so resolution is deferred to the moment of each (re)connect
/// rather than frozen at startup.
/// </summary>
public sealed class SyncEndpointResolver
{
    private readonly ISettingsService _settingsService;
    private readonly IAiProviderService _aiProviderService;
    /// <summary>
    /// When set, this alone decides the result and the services are never consulted.
    /// </summary>
    private readonly Func<Task<SyncEndpoint?>>? _testResolver;

    public SyncEndpointResolver(ISettingsService settingsService, IAiProviderService aiProviderService)
    {
        _settingsService = settingsService;
        _aiProviderService = aiProviderService;
    }

    /// <summary>
    /// With this constructor the services stay null, so ResolveAsync must not reach them.
    /// </summary>
    internal SyncEndpointResolver(Func<Task<SyncEndpoint?>> testResolver)
    {
        _testResolver = testResolver;
    }

    /// <summary>
    /// The current endpoint, or null when sync credentials are absent — the
    /// same gate <c>SyncApiClient</c> applies, so the channel and the HTTP
    /// surface agree on whether sync is configured at all.
    /// </summary>
    public async Task<SyncEndpoint?> ResolveAsync()
    {
        if (_testResolver != null)
        {
            return await _testResolver().ConfigureAwait(false);
        }

        var builtInProvider = await _aiProviderService.GetBuiltInProviderAsync().ConfigureAwait(false);
        // No built-in provider means sync is treated as not configured, never as an error.
        if (builtInProvider is null)
        {
            return null;
        }

        var apiKey = await _aiProviderService.GetApiKeyAsync(builtInProvider.Id).ConfigureAwait(false);
        // An empty key counts as absent, the same as null.
        if (string.IsNullOrEmpty(apiKey))
        {
            return null;
        }

        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        // DeviceId may be null when the account has no registered device; the endpoint is still
        // returned.
        return new SyncEndpoint(
            new Uri(ApiEnvironmentConfig.GetApiBaseUrl(ApiEnvironmentConfig.Resolve(settings.PlatformAccount?.ApiEnvironment))),
            apiKey,
            settings.PlatformAccount?.RegisteredDeviceId);
    }
}

/// <summary>Immutable resolved connection target for the realtime channel.</summary>
public sealed record SyncEndpoint(Uri BaseUrl, string ApiKey, string? DeviceId);
