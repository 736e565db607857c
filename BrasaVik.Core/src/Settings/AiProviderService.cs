/*
 * Manages AI providers and models on top of a SQLite repository. It keeps an in-memory snapshot of
 * all providers and all models, and records each provider or model create, update and delete with
 * an optional intranet version tracker and sync server. It encrypts API keys into each provider's
 * Extras JSON and keeps one built-in platform provider in step with a platform model catalog. For
 * a capability, it resolves a saved model choice into a ready-to-call configuration. It falls back
 * to the catalog's admin default, or returns null so callers use on-device routing. The catalog
 * and sync collaborators are attached after construction and are null-checked wherever used.
 */
using BrasaVik.Abstractions.IntranetSync;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.IntranetSync;
using BrasaVik.Core.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Facade service for AI provider and model management.
/// Delegates persistence to <see cref="SqliteAiProviderRepository"/> and encryption to <see cref="ApiKeyEncryptionService"/>.
/// </summary>
public class AiProviderService : IAiProviderService, IDisposable
{
    /// <summary>
    /// Owned by this service: it is disposed in Dispose, and its remote-change event clears the
    /// caches.
    /// </summary>
    private readonly SqliteAiProviderRepository _repository;
    private readonly ISettingsService _settingsService;
    private readonly ApiKeyEncryptionService _encryptionService;
    private readonly ILogger<AiProviderService> _logger;

    /// <summary>
    /// Both sync collaborators stay null until SetSyncInfrastructure is called; until then, writes
    /// are not tracked or pushed.
    /// </summary>
    private IntranetVersionTracker? _versionTracker;
    private IIntranetSyncServer? _syncServer;

    /// <summary>
    /// Null until SetCatalogService is called; every catalog-dependent path then returns early,
    /// with null or without syncing.
    /// </summary>
    private IPlatformModelCatalog? _catalogService;

    /// <summary>
    /// Whole-table snapshots; null means "not loaded". They are read without the lock, and readers
    /// take a local copy before testing it so one check and one use see the same list.
    /// </summary>
    private volatile IReadOnlyList<AiProvider>? _cachedProviders;
    private volatile IReadOnlyList<AiModel>? _cachedModels;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Bumped on every invalidation, so a load that began before a write does not store its older
    /// result afterwards.
    /// </summary>
    private int _cacheGeneration;

    internal AiProviderService(
        SqliteAiProviderRepository repository,
        ISettingsService settingsService,
        ApiKeyEncryptionService encryptionService,
        ILogger<AiProviderService> logger)
    {
        _repository = repository;
        _settingsService = settingsService;
        _encryptionService = encryptionService;
        _logger = logger;

        // Changes applied by the repository from a remote source bypass this service's write
        // methods, so they must clear the snapshots here.
        _repository.RemoteChangeApplied += (_, _) => InvalidateCaches();
    }

    /// <summary>
    /// Optional wiring; without it, admin-default fallback, the catalog membership check and
    /// catalog-driven model seeding are skipped.
    /// </summary>
    internal void SetCatalogService(IPlatformModelCatalog catalogService)
    {
        _catalogService = catalogService;
    }

    internal void SetSyncInfrastructure(IntranetVersionTracker versionTracker, IIntranetSyncServer syncServer)
    {
        _versionTracker = versionTracker;
        _syncServer = syncServer;
    }

    private void InvalidateCaches()
    {
        // The lock pairs with the generation check in the loaders, so clearing and storing a
        // snapshot cannot interleave.
        lock (_cacheLock)
        {
            _cacheGeneration++;
            _cachedProviders = null;
            _cachedModels = null;
        }
    }

    #region IAiProviderService — Provider CRUD

    public async Task<IReadOnlyList<AiProvider>> GetAllProvidersAsync()
    {
        var cached = _cachedProviders;
        if (cached is not null) return cached;
        // Generation is read before the await. Example: a load starts at generation 3, a write
        // during the query bumps it to 4, and the now-stale result is returned to this caller but
        // not cached.
        var generation = Volatile.Read(ref _cacheGeneration);
        var result = await _repository.GetAllProvidersAsync();
        lock (_cacheLock)
        {
            if (generation == _cacheGeneration)
                _cachedProviders = result;
        }
        return result;
    }

    /// <summary>
    /// Uses the snapshot only when it is already loaded; a miss falls through to the repository and
    /// does not fill the cache.
    /// </summary>
    public async Task<AiProvider?> GetProviderAsync(Guid id)
    {
        var cached = _cachedProviders;
        if (cached is not null)
            return cached.FirstOrDefault(p => p.Id == id);
        return await _repository.GetProviderByIdAsync(id);
    }

    public async Task CreateProviderAsync(AiProvider provider)
    {
        _logger.LogInformation("Creating AI provider: {ProviderName}", provider.Name);
        await _repository.CreateProviderAsync(provider);
        // Invalidation comes before the sync push, so reads that follow the push see the new row.
        // Sync failures are swallowed in TrackAndPushAsync, so the database write stands even if
        // the push fails.
        InvalidateCaches();
        await TrackAndPushAsync("ai_provider", provider.Id.ToString(), "upsert");
    }

    public async Task UpdateProviderAsync(AiProvider provider)
    {
        provider.UpdatedAtUtc = DateTime.UtcNow;
        _logger.LogInformation("Updating AI provider: {ProviderId} ({ProviderName})", provider.Id, provider.Name);
        await _repository.UpdateProviderAsync(provider);
        InvalidateCaches();
        await TrackAndPushAsync("ai_provider", provider.Id.ToString(), "upsert");
    }

    public async Task DeleteProviderAsync(Guid id)
    {
        // A missing provider (null) is not rejected here; only a provider found and marked
        // built-in blocks the delete.
        var provider = await GetProviderAsync(id);
        if (provider?.IsBuiltIn == true)
        {
            _logger.LogWarning("Attempted to delete built-in provider {ProviderId} ({ProviderName}), rejected", id, provider.Name);
            throw new InvalidOperationException("Built-in providers cannot be deleted.");
        }

        _logger.LogInformation("Deleting AI provider: {ProviderId}", id);
        await _repository.DeleteProviderAsync(id);
        InvalidateCaches();
        await TrackAndPushAsync("ai_provider", id.ToString(), "delete");
    }

    #endregion

    #region IAiProviderService — Model CRUD

    /// <summary>
    /// The filter builds a new list from the cached snapshot. When the snapshot is not loaded, the
    /// query goes to the repository without filling the cache.
    /// </summary>
    public async Task<IReadOnlyList<AiModel>> GetModelsAsync(Guid providerId)
    {
        var cached = _cachedModels;
        if (cached is not null)
            return [.. cached.Where(m => m.ProviderId == providerId)];
        return await _repository.GetModelsByProviderIdAsync(providerId);
    }

    public async Task<IReadOnlyList<AiModel>> GetAllModelsAsync()
    {
        var cached = _cachedModels;
        if (cached is not null) return cached;
        var generation = Volatile.Read(ref _cacheGeneration);
        var result = await _repository.GetAllModelsAsync();
        lock (_cacheLock)
        {
            if (generation == _cacheGeneration)
                _cachedModels = result;
        }
        return result;
    }

    public async Task<AiModel?> GetModelAsync(Guid modelId)
    {
        var cached = _cachedModels;
        if (cached is not null)
            return cached.FirstOrDefault(m => m.Id == modelId);
        return await _repository.GetModelByIdAsync(modelId);
    }

    public async Task CreateModelAsync(AiModel model)
    {
        _logger.LogInformation("Creating AI model: {ModelId} for provider {ProviderId}", model.ModelId, model.ProviderId);
        await _repository.CreateModelAsync(model);
        InvalidateCaches();
        await TrackAndPushAsync("ai_model", model.Id.ToString(), "upsert");
    }

    public async Task UpdateModelAsync(AiModel model)
    {
        _logger.LogInformation("Updating AI model: {ModelDbId} ({ModelId})", model.Id, model.ModelId);
        await _repository.UpdateModelAsync(model);
        InvalidateCaches();
        await TrackAndPushAsync("ai_model", model.Id.ToString(), "upsert");
    }

    /// <summary>
    /// Unlike provider deletion, there is no built-in guard, so catalog-seeded models can be
    /// deleted here too.
    /// </summary>
    public async Task DeleteModelAsync(Guid modelId)
    {
        _logger.LogInformation("Deleting AI model: {ModelId}", modelId);
        await _repository.DeleteModelAsync(modelId);
        InvalidateCaches();
        await TrackAndPushAsync("ai_model", modelId.ToString(), "delete");
    }

    #endregion

    #region IAiProviderService — Built-in Provider

    public async Task<AiProvider?> GetBuiltInProviderAsync()
    {
        var providers = await GetAllProvidersAsync();
        // Only the first built-in provider is returned, if the table holds more than one.
        return providers.FirstOrDefault(p => p.IsBuiltIn);
    }

    /// <summary>
    /// Creates or refreshes the single built-in platform provider. The base URL is rebuilt each
    /// call from the current API environment with "/v1" appended, so an environment change takes
    /// effect on the next sign-in.
    /// </summary>
    public async Task EnsureBuiltInProviderAsync(string apiKey, string userId)
    {
        var existing = await GetBuiltInProviderAsync();
        if (existing != null)
        {
            _logger.LogInformation("Updating API key for built-in provider {ProviderId}", existing.Id);
            existing.PlatformUserId = userId;
            var env = await ResolveEnvironmentAsync();
            existing.ApiBaseUrl = Configuration.ApiEnvironmentConfig.GetApiBaseUrl(env) + "/v1";
            await UpdateProviderAsync(existing);
            // The key is saved after the provider update, so the update does not overwrite the
            // encrypted key in Extras.
            await SaveApiKeyAsync(existing.Id, apiKey);
        }
        else
        {
            var env = await ResolveEnvironmentAsync();
            var provider = new AiProvider
            {
                Name = "BrasaVik",
                ApiBaseUrl = Configuration.ApiEnvironmentConfig.GetApiBaseUrl(env) + "/v1",
                IsBuiltIn = true,
                PlatformUserId = userId
            };
            // The provider must exist before SaveApiKeyAsync runs, because that method silently
            // returns when the provider is not found.
            await CreateProviderAsync(provider);
            await SaveApiKeyAsync(provider.Id, apiKey);
            _logger.LogInformation("Created built-in BrasaVik Platform provider {ProviderId}", provider.Id);

            existing = provider;
            // A new provider takes the platform catalog at once, so its models resolve before the next catalog sync.
            if (_catalogService != null)
                await SyncBuiltInModelsFromCatalogAsync((await _catalogService.FetchModelsAsync())
                    .Select(m => (m.Id, m.DisplayName, m.Provider, m.Tier, m.Type, m.MaxAudioSeconds, m.MaxContextTokens)).ToList());
        }

        InvalidateCaches();
    }

    /// <summary>
    /// Syncs the built-in provider's models from a platform catalog snapshot.
    /// Existing temperature and context-size overrides are kept, models missing from a non-empty snapshot are deleted,
    /// and the catalog models are upserted.
    /// </summary>
    public async Task SyncBuiltInModelsFromCatalogAsync(IReadOnlyList<(string ModelId, string DisplayName, string UpstreamProvider, string Tier, string Capability, int? MaxAudioSeconds, int? ContextSize)> catalogModels)
    {
        var builtIn = await GetBuiltInProviderAsync();
        if (builtIn == null)
            return;

        var existingModels = await GetModelsAsync(builtIn.Id);
        var modelsToUpsert = new List<AiModel>();

        foreach (var (modelId, displayName, upstreamProvider, tier, capability, maxAudioSeconds, contextSize) in catalogModels)
        {
            // Matching is case-insensitive, and any unrecognised capability string, including an
            // empty one, becomes TextProcessing.
            var capabilityFlags = capability.ToLowerInvariant() switch
            {
                "audio" => ModelCapability.SpeechRecognition,
                "both" => ModelCapability.Both,
                "audio_refine" => ModelCapability.AudioRefine,
                _ => ModelCapability.TextProcessing
            };

            // Existing rows are matched by public model ID with ordinal string equality. A match
            // keeps its database ID, so saved active-model GUIDs stay valid.
            var existing = existingModels.FirstOrDefault(m => m.ModelId == modelId);

            modelsToUpsert.Add(new AiModel
            {
                Id = existing?.Id ?? DeterministicModelId.ForPlatform(modelId),
                ProviderId = builtIn.Id,
                ModelId = modelId,
                DisplayName = displayName,
                Capabilities = capabilityFlags,
                UpstreamProvider = upstreamProvider,
                Temperature = existing?.Temperature,
                MaxContextTokens = existing?.MaxContextTokens ?? NormalizeMaxContextTokens(contextSize, isBuiltIn: true),
                Tier = tier,
                MaxAudioSeconds = maxAudioSeconds
            });
        }

        // An empty snapshot deletes nothing, so a failed or empty catalog fetch cannot wipe the
        // built-in model list.
        if (catalogModels.Count > 0)
        {
            var freshIds = catalogModels.Select(c => c.ModelId).ToHashSet(StringComparer.Ordinal);
            foreach (var obsolete in existingModels.Where(m => !freshIds.Contains(m.ModelId)))
            {
                // Deletes and the batch upsert go straight to the repository, so catalog syncs are
                // not recorded with the version tracker or pushed to sync clients.
                await _repository.DeleteModelAsync(obsolete.Id);
            }
        }

        await _repository.BatchUpsertModelsAsync(modelsToUpsert);
        InvalidateCaches();

        _logger.LogInformation("Synced {Count} models from platform catalog to built-in provider", catalogModels.Count);
    }

    #endregion

    #region IAiProviderService — Model Resolution

    /// <summary>
    /// Returns null to mean "use on-device routing" or "nothing usable". Only SpeechRecognition and
    /// TextProcessing have a saved ID and a local-mode flag; any other capability goes straight to
    /// the admin default.
    /// </summary>
    public async Task<ResolvedModelConfig?> ResolveActiveModelAsync(ModelCapability capability)
    {
        var settings = await _settingsService.LoadAsync();

        var activeModelId = capability switch
        {
            ModelCapability.SpeechRecognition => settings.ActiveSpeechRecognitionModelId,
            ModelCapability.TextProcessing => settings.ActiveTextProcessingModelId,
            _ => (Guid?)null
        };

        var isLocalMode = capability switch
        {
            ModelCapability.SpeechRecognition => settings.AsrProvider.Mode == AsrProviderMode.Local,
            ModelCapability.TextProcessing => settings.LlmProvider.Mode == Abstractions.Llm.LlmProviderMode.Local,
            _ => false
        };

        if (activeModelId == null)
        {
            // In Local mode with an explicit on-device model chosen, cloud resolution is skipped
            // entirely. Without such a choice, even Local mode falls through to the admin default.
            if (isLocalMode && capability switch
            {
                ModelCapability.SpeechRecognition => !string.IsNullOrEmpty(settings.SelectedAsrModelId),
                ModelCapability.TextProcessing => !string.IsNullOrEmpty(settings.LlmProvider.ActiveLocalModelId),
                _ => false
            })
            {
                _logger.LogDebug(
                    "No active model ID for {Capability} but user has an explicit on-device selection — skipping cloud resolution",
                    capability);
                return null;
            }

            _logger.LogDebug("No active model ID saved for {Capability}; honoring admin/platform default", capability);
            return await TryResolveAdminDefaultAsync(capability);
        }

        _logger.LogDebug("Resolving {Capability}: saved model GUID = {ModelId}", capability, activeModelId.Value);
        var resolved = await ResolveModelAsync(activeModelId.Value);

        // A saved ID that resolves to nothing is taken to be an on-device model when in Local
        // mode. Otherwise the model is treated as removed or unusable, which includes a provider
        // with no API key.
        if (resolved == null)
        {
            if (isLocalMode)
            {
                _logger.LogDebug(
                    "Active {Capability} model {ModelId} is an on-device selection (Local mode) — using on-device routing",
                    capability, activeModelId.Value);
                return null;
            }

            _logger.LogWarning(
                "Active {Capability} model {ModelId} not found in the local store — falling back to admin default",
                capability, activeModelId.Value);
            return await TryResolveAdminDefaultAsync(capability);
        }

        // Only built-in models are checked against the platform catalog, and only against its
        // cached copy, so no network call happens here.
        if (resolved.IsBuiltIn && _catalogService != null)
        {
            var catalog = _catalogService.GetCachedModels();
            // An empty cached catalog skips the check, so a catalog not yet fetched does not
            // reject every built-in model.
            if (catalog.Count > 0 && !catalog.Any(m => m.Id == resolved.ModelApiId))
            {
                _logger.LogWarning(
                    "Active {Capability} model {ModelId} is no longer in the platform catalog — falling back to admin default",
                    capability, resolved.ModelApiId);
                var fallback = await TryResolveAdminDefaultAsync(capability);
                if (fallback != null)
                {
                    return fallback;
                }
                _logger.LogWarning(
                    "Admin default model not available either — returning null for {Capability}", capability);
                return null;
            }
        }

        return resolved;
    }

    private async Task<ResolvedModelConfig?> TryResolveAdminDefaultAsync(ModelCapability capability)
    {
        if (_catalogService == null)
            return null;

        // Every capability other than SpeechRecognition, Both included, uses the text default.
        var defaultApiId = capability == ModelCapability.SpeechRecognition
            ? _catalogService.DefaultAudioModelId
            : _catalogService.DefaultTextModelId;

        if (defaultApiId == null)
            return null;

        // The default is looked up by the deterministic GUID. ResolveModelAsync's fallback also
        // finds a built-in row stored under a preserved, non-derived ID.
        var deterministicGuid = DeterministicModelId.ForPlatform(defaultApiId);
        var resolved = await ResolveModelAsync(deterministicGuid);
        if (resolved != null)
        {
            _logger.LogInformation(
                "Falling back to admin default model {ModelId} for {Capability}",
                defaultApiId, capability);
        }
        return resolved;
    }

    public async Task UpdateActiveAsrModelAsync(
        Guid modelDbId,
        string? upstreamProvider,
        CancellationToken ct = default)
    {
        // The model row is written only when the upstream provider actually differs. This goes
        // straight to the repository, so it is not tracked or pushed to sync clients.
        var model = await GetModelAsync(modelDbId);
        if (model is not null && model.UpstreamProvider != upstreamProvider)
        {
            model.UpstreamProvider = upstreamProvider;
            await _repository.UpdateModelAsync(model);
            InvalidateCaches();
        }

        var settings = await _settingsService.LoadAsync();
        // Settings are saved only on a real change, which avoids a redundant save and its change
        // notification.
        if (settings.ActiveSpeechRecognitionModelId != modelDbId)
        {
            settings.ActiveSpeechRecognitionModelId = modelDbId;
            await _settingsService.SaveAsync(settings, "System",
                SettingsChangeKind.AdminApplied, "UpdateActiveAsrModelAsync");
        }

        _logger.LogInformation(
            "Active ASR model updated: modelDbId={ModelDbId}, upstreamProvider={UpstreamProvider}",
            modelDbId, upstreamProvider ?? "(null)");
    }

    public async Task<AiModel?> FindModelByPublicIdAsync(
        string publicModelId,
        CancellationToken ct = default)
    {
        // Loads (and caches) every model across all providers. Returns the first ordinal match,
        // whichever provider it belongs to.
        var models = await GetAllModelsAsync();
        return models.FirstOrDefault(m =>
            string.Equals(m.ModelId, publicModelId, StringComparison.Ordinal));
    }

    public async Task<string?> FindEnabledProviderForModelAsync(
        string modelId,
        CancellationToken ct = default)
    {
        if (_catalogService == null)
        {
            _logger.LogDebug("FindEnabledProviderForModelAsync: no catalog service wired — returning null");
            return null;
        }

        // Asks the catalog service for a model snapshot on each call, and returns the upstream
        // provider of the first entry whose ID matches exactly, or null.
        var snapshot = await _catalogService.FetchModelsAsync(null, true, ct);

        return snapshot
            .Where(m => string.Equals(m.Id, modelId, StringComparison.Ordinal))
            .Select(m => m.Provider)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns null when the model, its provider or its API key cannot be found, and callers treat
    /// that as a reason to fall back.
    /// </summary>
    public async Task<ResolvedModelConfig?> ResolveModelAsync(Guid modelId)
    {
        var model = await GetModelAsync(modelId);

        if (model == null)
        {
            // Second chance: a GUID that is not a database ID may be a built-in model's
            // deterministic GUID. That model may have kept an older database ID through a catalog
            // sync.
            var builtIn = await GetBuiltInProviderAsync();
            if (builtIn != null)
            {
                var builtInModels = await GetModelsAsync(builtIn.Id);
                model = builtInModels.FirstOrDefault(m =>
                    !string.IsNullOrEmpty(m.ModelId) &&
                    DeterministicModelId.ForPlatform(m.ModelId) == modelId);
            }

            if (model == null)
            {
                _logger.LogDebug("Model {ModelId} not found in provider database — on-device model or removed", modelId);
                return null;
            }

            _logger.LogDebug("Resolved model {ModelId} via deterministic GUID fallback → {DbId}", modelId, model.Id);
        }

        var provider = await GetProviderAsync(model.ProviderId);
        if (provider == null)
        {
            _logger.LogWarning("Provider {ProviderId} not found for model {ModelId}, falling back to local", model.ProviderId, modelId);
            return null;
        }

        // Decrypted on each resolve; the plain key is never cached by this service.
        var apiKey = await GetApiKeyAsync(provider.Id);
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("No API key found for provider {ProviderName}, falling back to local", provider.Name);
            return null;
        }

        _logger.LogInformation(
            "Resolved model {ModelDisplayName} (publicId={ModelApiId}) from provider {ProviderName} ({ApiBaseUrl}) for {Capability}",
            model.DisplayName, model.ModelId, provider.Name, provider.ApiBaseUrl, model.Capabilities);
        // A per-model temperature overrides the provider's; both may be null.
        var temperature = model.Temperature ?? provider.Temperature;

        return new ResolvedModelConfig(
            ProviderId: provider.Id,
            ProviderName: provider.Name,
            ApiBaseUrl: provider.ApiBaseUrl,
            ApiKey: apiKey,
            TimeoutSeconds: provider.TimeoutSeconds,
            ModelId: model.Id,
            ModelApiId: model.ModelId,
            Capabilities: model.Capabilities,
            Temperature: temperature,
            IsBuiltIn: provider.IsBuiltIn,
            UpstreamProvider: provider.IsBuiltIn ? model.UpstreamProvider : null,
            DisplayName: model.DisplayName,
            MaxAudioSeconds: model.MaxAudioSeconds,
            MaxContextTokens: NormalizeMaxContextTokens(model.MaxContextTokens, provider.IsBuiltIn));
    }

    /// <summary>
    /// Null becomes 50,000, then the value is clamped to 50,000 up to the cap. Examples: built-in
    /// 200,000 gives 100,000; custom 8,000 gives 50,000; custom 2,000,000 gives 1,000,000.
    /// </summary>
    private static int NormalizeMaxContextTokens(int? requested, bool isBuiltIn)
    {
        var cap = isBuiltIn ? 100_000 : 1_000_000;
        return Math.Clamp(requested ?? 50_000, 50_000, cap);
    }

    private async Task<Configuration.ApiEnvironment> ResolveEnvironmentAsync()
    {
        var appSettings = await _settingsService.LoadAsync();
        // With no platform account, Resolve receives null and picks its own environment.
        return Configuration.ApiEnvironmentConfig.Resolve(appSettings.PlatformAccount?.ApiEnvironment);
    }

    #endregion

    #region API Key Management

    /// <summary>
    /// An unknown provider is ignored without error. The key is encrypted with its own nonce and
    /// both are stored as strings in the Extras JSON, alongside any other entries already there.
    /// </summary>
    public async Task SaveApiKeyAsync(Guid providerId, string apiKey)
    {
        var provider = await GetProviderAsync(providerId);
        if (provider == null) return;

        var (encrypted, nonce) = await _encryptionService.EncryptAsync(apiKey);

        // If Extras cannot be parsed, it starts from an empty map, so this save replaces the
        // unparseable content with only the key entries.
        var extrasDict = ParseExtras(provider.Extras);
        extrasDict["encryptedApiKey"] = encrypted;
        extrasDict["apiKeyNonce"] = nonce;
        provider.Extras = JsonSerializer.Serialize(extrasDict);
        provider.UpdatedAtUtc = DateTime.UtcNow;

        // Written through the repository directly, not through UpdateProviderAsync, so key changes
        // are not tracked or pushed to sync clients.
        await _repository.UpdateProviderAsync(provider);
        InvalidateCaches();
    }

    public async Task<string?> GetApiKeyAsync(Guid providerId)
    {
        var provider = await GetProviderAsync(providerId);
        if (provider == null) return null;

        var extras = ParseExtras(provider.Extras);
        // Both the ciphertext and its nonce must be present; either one alone yields null.
        if (extras.TryGetValue("encryptedApiKey", out var encrypted) &&
            extras.TryGetValue("apiKeyNonce", out var nonce))
        {
            return await _encryptionService.DecryptAsync(encrypted, nonce);
        }

        return null;
    }

    /// <summary>
    /// Any parse failure, or a JSON literal null, gives an empty map instead of an exception, so a
    /// provider with bad Extras reads as having no API key.
    /// </summary>
    private static Dictionary<string, string> ParseExtras(string extras)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(extras) ?? new();
        }
        catch
        {
            return new();
        }
    }

    #endregion

    #region Intranet Sync Helpers

    /// <summary>
    /// Tracks a local change in IntranetVersionTracker and pushes it
    /// to connected intranet sync clients.
    /// </summary>
    private async Task TrackAndPushAsync(string entityType, string entityId, string operation)
    {
        try
        {
            // Track version locally
            if (_versionTracker != null)
            {
                // Only the two known entity types bump a version counter. Any other type still
                // gets pushed if a sync server is attached.
                if (entityType == "ai_provider")
                    await _versionTracker.IncrementProviderVersionAsync(entityId);
                else if (entityType == "ai_model")
                    await _versionTracker.IncrementModelVersionAsync(entityId);
            }

            // Push to sync clients
            if (_syncServer != null)
            {
                // The trailing argument is passed as null, so only the entity reference and
                // operation are sent.
                await _syncServer.PushChangeToClientsAsync(entityType, entityId, operation, null);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a sync outage never fails the local write that
            // triggered it.
            _logger.LogWarning(ex, "Failed to track/push intranet sync for {EntityType}/{EntityId}", entityType, entityId);
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Disposes only the repository.
    /// </summary>
    public void Dispose()
    {
        _repository.Dispose();
    }

    #endregion
}
