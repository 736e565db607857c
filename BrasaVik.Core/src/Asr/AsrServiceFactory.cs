/*
 * Chooses the speech recognition service for each request, trying these in order: the override
 * model, the active speech-recognition model from the AI provider service, then the AsrProvider
 * settings mode. That mode leads either to a local engine (Parakeet, Qwen3-ASR or Whisper) or to a
 * cloud service that uses a stored credential. Two caches work together: a route cache keyed by
 * the override id and the active model id, and one CloudAsrService instance reused while its base
 * URL, model name and key stay the same. Each resolution records a backend label, display name and
 * audio limit in the LastResolved properties, which are restored from the route cache on a hit.
 * InvalidateCloudService resets both caches.
 */
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Asr;

public class AsrServiceFactory : IAsrServiceFactory, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly ISecureCredentialStore _credentialStore;
    private readonly WhisperEngine _whisperAsrService;
    private readonly IWhisperModelManager _whisperModelManager;
    private readonly IAsrModelManager _asrModelManager;
    private readonly Microsoft.Extensions.Logging.ILogger<CloudAsrService> _cloudAsrLogger;
    private readonly IAiProviderService? _aiProviderService;
    private readonly ParakeetEngine? _parakeetEngine;
    private readonly QwenAsrEngine? _qwenAsrEngine;

    /// <summary>
    /// The single cloud instance shared by the provider-model path and the settings path; the three
    /// fields below are the values it was built with.
    /// </summary>
    private CloudAsrService? _cachedCloudService;
    private string? _cachedApiBaseUrl;
    private string? _cachedModelName;
    private string? _cachedApiKey;
    /// <summary>
    /// Keys of the route cache; a hit needs both to equal the current call's override id and the
    /// settings' active id.
    /// </summary>
    private Guid? _lastRoutedOverrideId;
    private Guid? _lastRoutedActiveId;
    private IAsrService? _cachedRoutedService;
    private bool _routeCacheValid;
    private string? _cachedRoutedBackend;
    private string? _cachedRoutedDisplayName;
    private int? _cachedRoutedMaxAudioSeconds;

    /// <summary>
    /// Set as a side effect of resolution, so they describe the service returned by the most recent
    /// GetServiceAsync or GetLocalFallbackServiceAsync call.
    /// </summary>
    public string? LastResolvedBackend { get; private set; }
    public string? LastResolvedDisplayName { get; private set; }
    public int? LastResolvedMaxAudioSeconds { get; private set; }

    public AsrServiceFactory(
        ISettingsService settingsService,
        ISecureCredentialStore credentialStore,
        WhisperEngine whisperAsrService,
        IWhisperModelManager whisperModelManager,
        IAsrModelManager asrModelManager,
        Microsoft.Extensions.Logging.ILogger<CloudAsrService> cloudAsrLogger,
        IAiProviderService? aiProviderService = null,
        ParakeetEngine? parakeetEngine = null,
        QwenAsrEngine? qwenAsrEngine = null)
    {
        _settingsService = settingsService;
        _credentialStore = credentialStore;
        _whisperAsrService = whisperAsrService;
        _whisperModelManager = whisperModelManager;
        _asrModelManager = asrModelManager;
        _cloudAsrLogger = cloudAsrLogger;
        _aiProviderService = aiProviderService;
        _parakeetEngine = parakeetEngine;
        _qwenAsrEngine = qwenAsrEngine;
    }

    public async Task<IAsrService> GetServiceAsync(Guid? overrideModelId = null)
    {
        var settings = await _settingsService.LoadAsync();
        var currentActiveId = settings.ActiveSpeechRecognitionModelId;

        // Only the two ids are compared, so changes to provider keys, AsrProvider mode or the
        // selected local model take effect only after InvalidateCloudService clears
        // _routeCacheValid.
        if (_routeCacheValid &&
            overrideModelId == _lastRoutedOverrideId &&
            currentActiveId == _lastRoutedActiveId &&
            _cachedRoutedService is not null)
        {
            LastResolvedBackend = _cachedRoutedBackend;
            LastResolvedDisplayName = _cachedRoutedDisplayName;
            LastResolvedMaxAudioSeconds = _cachedRoutedMaxAudioSeconds;
            return _cachedRoutedService;
        }

        // ResolveServiceCoreAsync fills the LastResolved properties, which are copied into the
        // route cache below so a later hit can restore them.
        var resolved = await ResolveServiceCoreAsync(overrideModelId, settings);

        _lastRoutedOverrideId = overrideModelId;
        _lastRoutedActiveId = currentActiveId;
        _cachedRoutedService = resolved;
        _cachedRoutedBackend = LastResolvedBackend;
        _cachedRoutedDisplayName = LastResolvedDisplayName;
        _cachedRoutedMaxAudioSeconds = LastResolvedMaxAudioSeconds;
        _routeCacheValid = true;

        return resolved;
    }

    private async Task<IAsrService> ResolveServiceCoreAsync(Guid? overrideModelId, AppSettings currentSettings)
    {
        // If the override id does not resolve to a model, control falls through to the active
        // model and then to settings.
        if (overrideModelId.HasValue && _aiProviderService is not null)
        {
            var overrideModel = await _aiProviderService.ResolveModelAsync(overrideModelId.Value);
            if (overrideModel is not null)
            {
                LastResolvedBackend = $"{overrideModel.ProviderName}/{overrideModel.ModelApiId}";
                LastResolvedDisplayName = overrideModel.DisplayName;
                // A missing or non-positive limit is stored as null.
                LastResolvedMaxAudioSeconds = overrideModel.MaxAudioSeconds is > 0 ? overrideModel.MaxAudioSeconds : null;
                return GetOrCreateCloudService(
                    overrideModel.ApiBaseUrl,
                    overrideModel.ModelApiId,
                    overrideModel.ApiKey,
                    overrideModel.TimeoutSeconds,
                    overrideModel.UpstreamProvider);
            }
        }

        if (_aiProviderService is not null)
        {
            var activeModel = await _aiProviderService.ResolveActiveModelAsync(ModelCapability.SpeechRecognition);
            if (activeModel is not null)
            {
                LastResolvedBackend = $"{activeModel.ProviderName}/{activeModel.ModelApiId}";
                LastResolvedDisplayName = activeModel.DisplayName;
                LastResolvedMaxAudioSeconds = activeModel.MaxAudioSeconds is > 0 ? activeModel.MaxAudioSeconds : null;
                return GetOrCreateCloudService(
                    activeModel.ApiBaseUrl,
                    activeModel.ModelApiId,
                    activeModel.ApiKey,
                    activeModel.TimeoutSeconds,
                    activeModel.UpstreamProvider);
            }
        }

        // The settings-based paths start with cleared values: the local path later sets a backend
        // and display name but no audio limit, and the cloud settings path sets neither.
        LastResolvedBackend = null;
        LastResolvedDisplayName = null;
        LastResolvedMaxAudioSeconds = null;

        var asrSettings = currentSettings.AsrProvider;

        if (asrSettings.Mode == AsrProviderMode.Local)
        {
            return await GetLocalServiceAsync(currentSettings);
        }
        else
        {
            return await GetCloudServiceAsync(asrSettings);
        }
    }

    /// <summary>
    /// Bypasses the route cache and does not update it, but still overwrites the LastResolved
    /// properties.
    /// </summary>
    public async Task<IAsrService> GetLocalFallbackServiceAsync()
    {
        var settings = await _settingsService.LoadAsync();
        return await GetLocalServiceAsync(settings);
    }

    private async Task<IAsrService> GetLocalServiceAsync(AppSettings settings)
    {
        if (settings.SelectedAsrModelId is not null && _asrModelManager is not null)
        {
            var modelInfo = await _asrModelManager.GetModelAsync(settings.SelectedAsrModelId);
            // Engine names are compared exactly; an unknown engine, a missing model or an absent
            // optional engine falls through to the default Whisper path below.
            if (modelInfo is not null && modelInfo.Engine == "parakeet" && _parakeetEngine is not null)
            {
                // An engine that is already initialized is returned as is, without loading the
                // currently selected model's path.
                if (!_parakeetEngine.IsInitialized)
                {
                    // A model with no LocalPath is downloaded first, and the returned path is used
                    // for initialization.
                    var modelPath = modelInfo.LocalPath
                        ?? await _asrModelManager.DownloadModelAsync(settings.SelectedAsrModelId);
                    await _parakeetEngine.InitializeAsync(modelPath);
                }
                LastResolvedBackend = $"Local Parakeet ({modelInfo.DisplayName ?? settings.SelectedAsrModelId})";
                LastResolvedDisplayName = modelInfo.DisplayName;
                return _parakeetEngine;
            }

            if (modelInfo is not null && modelInfo.Engine == "qwen3-asr" && _qwenAsrEngine is not null)
            {
                // There is no IsInitialized check here, so Qwen3-ASR is initialized on every
                // resolution that reaches this branch; route cache hits skip it.
                var modelPath = modelInfo.LocalPath
                    ?? await _asrModelManager.DownloadModelAsync(settings.SelectedAsrModelId);
                await _qwenAsrEngine.InitializeAsync(modelPath);
                LastResolvedBackend = $"Local Qwen3-ASR ({modelInfo.DisplayName ?? settings.SelectedAsrModelId})";
                LastResolvedDisplayName = modelInfo.DisplayName;
                return _qwenAsrEngine;
            }

            if (modelInfo is not null && modelInfo.Engine == "whisper")
            {
                if (!_whisperAsrService.IsInitialized)
                {
                    var modelPath = modelInfo.LocalPath
                        ?? await _asrModelManager.DownloadModelAsync(settings.SelectedAsrModelId);
                    await _whisperAsrService.InitializeAsync(modelPath);
                }
                LastResolvedBackend = $"Local Whisper ({modelInfo.DisplayName ?? settings.SelectedAsrModelId})";
                LastResolvedDisplayName = modelInfo.DisplayName;
                return _whisperAsrService;
            }
        }

        // This default uses the WhisperModel setting, downloading the model only when no local
        // path exists.
        if (!_whisperAsrService.IsInitialized)
        {
            var modelPath = await _whisperModelManager.GetLocalModelPathAsync(settings.WhisperModel);
            if (modelPath == null)
            {
                modelPath = await _whisperModelManager.DownloadModelAsync(settings.WhisperModel);
            }
            await _whisperAsrService.InitializeAsync(modelPath);
        }

        // The path is looked up again after initialization to build the label; "unknown" is shown
        // when no local file is found.
        var localPath = await _whisperModelManager.GetLocalModelPathAsync(settings.WhisperModel);
        var modelFilename = localPath is not null ? Path.GetFileName(localPath) : "unknown";
        LastResolvedBackend = $"Local Whisper {settings.WhisperModel} ({modelFilename})";
        LastResolvedDisplayName = settings.WhisperModel.ToString();
        return _whisperAsrService;
    }

    private async Task<IAsrService> GetCloudServiceAsync(AsrProviderSettings asrSettings)
    {
        // A missing credential throws InvalidOperationException, which reaches the GetServiceAsync
        // caller uncached.
        var apiKey = await _credentialStore.GetCredentialAsync("asr_api_key")
            ?? throw new InvalidOperationException("Cloud ASR API key not configured. Store it with credential key 'asr_api_key'.");

        // Timeout is not part of this comparison, so a settings change that alters only the
        // timeout keeps the existing instance.
        if (_cachedCloudService == null ||
            _cachedApiBaseUrl != asrSettings.ApiBaseUrl ||
            _cachedModelName != asrSettings.ModelName ||
            _cachedApiKey != apiKey)
        {
            // The previous instance is disposed before its replacement is created.
            _cachedCloudService?.Dispose();
            _cachedCloudService = new CloudAsrService(asrSettings, apiKey, _cloudAsrLogger);
            _cachedApiBaseUrl = asrSettings.ApiBaseUrl;
            _cachedModelName = asrSettings.ModelName;
            _cachedApiKey = apiKey;
        }

        return _cachedCloudService;
    }

    private IAsrService GetOrCreateCloudService(string apiBaseUrl, string modelName, string apiKey, int timeoutSeconds, string? upstreamProvider = null)
    {
        // Timeout and upstream provider are not compared, so models that differ only in those
        // reuse the cached instance.
        if (_cachedCloudService == null ||
            _cachedApiBaseUrl != apiBaseUrl ||
            _cachedModelName != modelName ||
            _cachedApiKey != apiKey)
        {
            _cachedCloudService?.Dispose();
            // Turns the provider model's values into settings so the same CloudAsrService
            // constructor serves both cloud paths.
            var tempSettings = new AsrProviderSettings
            {
                Mode = AsrProviderMode.CloudApi,
                ApiBaseUrl = apiBaseUrl,
                ModelName = modelName,
                TimeoutSeconds = timeoutSeconds,
            };
            _cachedCloudService = new CloudAsrService(tempSettings, apiKey, _cloudAsrLogger, upstreamProvider: upstreamProvider);
            _cachedApiBaseUrl = apiBaseUrl;
            _cachedModelName = modelName;
            _cachedApiKey = apiKey;
        }

        return _cachedCloudService;
    }

    /// <summary>
    /// Clears the cloud instance and the route cache, so the next GetServiceAsync resolves from
    /// scratch.
    /// </summary>
    public void InvalidateCloudService()
    {
        _cachedCloudService?.Dispose();
        _cachedCloudService = null;
        _cachedApiBaseUrl = null;
        _cachedModelName = null;
        _cachedApiKey = null;
        _routeCacheValid = false;
        _cachedRoutedService = null;
        _cachedRoutedBackend = null;
        _cachedRoutedDisplayName = null;
        _cachedRoutedMaxAudioSeconds = null;
    }

    /// <summary>
    /// Disposes the cloud instance and the Qwen3-ASR engine; the Whisper and Parakeet engines are
    /// not disposed here.
    /// </summary>
    public void Dispose()
    {
        _cachedCloudService?.Dispose();
        _cachedCloudService = null;
        _routeCacheValid = false;
        _cachedRoutedService = null;
        _cachedRoutedBackend = null;
        _cachedRoutedDisplayName = null;
        _cachedRoutedMaxAudioSeconds = null;
        _qwenAsrEngine?.Dispose();
    }
}
