using System.Net.Http.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Configuration;
using BrasaVik.Shared.Api;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Platform model list (GET /v1/models) and the platform's default models (GET /v1/models/active),
/// kept in memory for <see cref="CacheTtl"/>. A failed fetch returns the last cached list.
/// </summary>
public sealed class PlatformModelCatalogService : IPlatformModelCatalog
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<PlatformModelCatalogService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<PlatformModel> _models = [];
    private DateTime _fetchedAt = DateTime.MinValue;

    public PlatformModelCatalogService(IHttpClientFactory httpClientFactory, ISettingsService settingsService, ILogger<PlatformModelCatalogService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settingsService = settingsService;
        _logger = logger;
    }

    public string? DefaultAudioModelId { get; private set; }
    public string? DefaultTextModelId { get; private set; }

    public IReadOnlyList<PlatformModel> GetCachedModels() => _models;

    public void InvalidateCache() => _fetchedAt = DateTime.MinValue;

    public async Task<List<PlatformModel>> FetchAudioModelsAsync(CancellationToken ct = default) =>
        (await FetchModelsAsync(null, false, ct)).Where(m => m.Type.ToLowerInvariant() is "audio" or "audio_refine" or "both").ToList();

    public Task<List<PlatformModel>> FetchTextModelsAsync(CancellationToken ct = default) => FetchModelsAsync("text", false, ct);

    public async Task<List<PlatformModel>> FetchModelsAsync(string? type = null, bool forceRefresh = false, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (forceRefresh || DateTime.UtcNow - _fetchedAt > CacheTtl)
            {
                try
                {
                    var settings = await _settingsService.LoadAsync();
                    var baseUrl = ApiEnvironmentConfig.GetApiBaseUrl(ApiEnvironmentConfig.Resolve(settings.PlatformAccount?.ApiEnvironment));
                    var http = _httpClientFactory.CreateClient("BrasaVikPlatform");
                    _models = await http.GetFromJsonAsync<List<PlatformModel>>(baseUrl + "/v1/models", ct) ?? [];
                    var active = await http.GetFromJsonAsync<ActiveModelsResponse>(baseUrl + "/v1/models/active", ct);
                    DefaultAudioModelId = active?.SpeechRecognition?.Id;
                    DefaultTextModelId = active?.TextProcessing?.Id;
                    _fetchedAt = DateTime.UtcNow;
                }
                catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Platform model catalog fetch failed; using {Count} cached models", _models.Count);
                }
            }
            return _models.Where(m => type is null || string.Equals(m.Type, type, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }
}
