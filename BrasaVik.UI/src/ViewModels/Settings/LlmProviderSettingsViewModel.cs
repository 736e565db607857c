/*
 * Backs the settings page for text refinement. It edits provider mode, API endpoint, model name,
 * key, timeout and local context size, and builds one model picker from a built-in rule entry,
 * platform catalog models, on-device models and user-defined provider models. Edits are measured
 * against a private snapshot: every change hook re-raises IsDirty, SavePageAsync runs the host's
 * PersistAsync and then re-snapshots, and CancelPageAsync restores the snapshot. LoadFrom fills
 * the fields from stored settings and fetches the API key on a background task, posting it back to
 * the UI thread. Custom provider rows raise save, delete and cancel events, which this class turns
 * into provider and model writes followed by a picker rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Account;
using BrasaVik.Core.Services;
using BrasaVik.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class LlmProviderSettingsViewModel : ViewModelBase, ISettingsPage
{
    private readonly ISecureCredentialStore _credentialStore;
    private readonly ISettingsService _settingsService;
    private readonly ILlmRefinementService _refinementService;
    private readonly ILocalModelManager _localModelManager;
    private readonly IAiProviderService _aiProviderService;
    private readonly ILocalizationService _loc;

    private readonly ILogger<LlmProviderSettingsViewModel> _logger;

    [ObservableProperty] private LlmProviderMode _providerMode = LlmProviderMode.Local;
    [ObservableProperty] private string _apiBaseUrl = string.Empty;
    [ObservableProperty] private string _modelName = string.Empty;
    [ObservableProperty] private string _apiKey = string.Empty;
    [ObservableProperty] private int _timeoutSeconds = 10;
    [ObservableProperty] private bool _isTestingConnection;
    [ObservableProperty] private string? _connectionTestResult;
    [ObservableProperty] private bool _connectionTestSuccess;
    [ObservableProperty] private bool _isApiMode;
    [ObservableProperty] private int _selectedPresetIndex;
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<LlmModelItemViewModel> _localModels = new();
    [ObservableProperty] private string? _activeLocalModelName;
    [ObservableProperty] private string? _activeLocalModelId;
    /// <summary>
    /// The picker selection; its hook derives ProviderMode, the active local model and the token
    /// slider value from the chosen item's category and limits.
    /// </summary>
    [ObservableProperty] private ModelPickerItem? _activeTextModel;
    /// <summary>
    /// Default only; LoadFrom overwrites it with the stored LocalContextSize.
    /// </summary>
    [ObservableProperty] private int _localContextSize = 8192;
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<CustomProviderItemViewModel> _customProviders = new();
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<ModelPickerItem> _availableTextModels = [];

    /// <summary>
    /// True when the account's tier grants Pro entitlement; unlocks the
    /// download button on the local model rows.
    /// </summary>
    [ObservableProperty]
    private bool _isProTier;

    /// <summary>
    /// True when the account is on a Pro trial.
    /// </summary>
    [ObservableProperty]
    private bool _isTrialPro;

    /// <summary>
    /// Starts at 50,000, which is also the lower clamp bound used wherever this value is set or
    /// persisted.
    /// </summary>
    [ObservableProperty] private int _activeTextModelMaxContextTokens = 50_000;

    /// <summary>
    /// Baseline for IsDirty and RevertToSnapshot. Until the first TakeSnapshot its strings are
    /// null, so any text field holding a non-null string compares as changed.
    /// </summary>
    private LlmSnapshot _snapshot;

    [ObservableProperty] private bool _masterRefinementEnabled = true;

    /// <summary>
    /// Maps local model id to display name. It is filled by RebuildAvailableTextModelsAsync and
    /// used by OnActiveTextModelChanged to turn an on-device picker Guid back into a local model
    /// id.
    /// </summary>
    private readonly Dictionary<string, string> _localModelIdToDisplayName = new();

    [ObservableProperty] private string _pageStatusMessage = string.Empty;

    /// <summary>
    /// Stores the selected model as a Guid rather than as the picker item, so a revert can find the
    /// matching entry again after AvailableTextModels has been rebuilt.
    /// </summary>
    private record struct LlmSnapshot(
        BrasaVik.Abstractions.Llm.LlmProviderMode ProviderMode,
        bool IsApiMode,
        string ApiBaseUrl,
        string ModelName,
        string ApiKey,
        int TimeoutSeconds,
        int LocalContextSize,
        Guid? ActiveTextModelId,
        int ActiveTextModelMaxContextTokens);

    /// <summary>
    /// These two derived flags are re-raised from OnMasterRefinementEnabledChanged, not by the
    /// generated setter.
    /// </summary>
    public bool ShowMasterOffHint => !MasterRefinementEnabled;
    public bool TextModelControlsEnabled => MasterRefinementEnabled;

    public LlmProviderSettingsViewModel(
        ISecureCredentialStore credentialStore,
        ISettingsService settingsService,
        ILlmRefinementService refinementService,
        ILocalModelManager localModelManager,
        IAiProviderService aiProviderService,
        ILocalizationService localizationService,
        ILogger<LlmProviderSettingsViewModel> logger)
    {
        _credentialStore = credentialStore;
        _settingsService = settingsService;
        _refinementService = refinementService;
        _localModelManager = localModelManager;
        _aiProviderService = aiProviderService;
        _loc = localizationService;
        _logger = logger;

        // The handler may run off the UI thread, so writes to bound properties are posted to the
        // dispatcher. IsProTier and IsTrialPro are only assigned by
        // RebuildAvailableTextModelsAsync, so this compares the new tier against the last rebuild.
        _settingsService.SettingsChanged += (_, e) =>
        {
            // Only repopulate the catalog when the tier actually changed.
            var pa = e.Settings.PlatformAccount;
            var nowPro = TierEntitlements.IsProEntitled(pa?.Tier, pa?.TierSource);
            var nowTrial = TierEntitlements.IsTrialPro(pa?.TierSource);
            if (IsProTier != nowPro || IsTrialPro != nowTrial)
            {
                // App.Services can be null, in which case only the rebuild is queued.
                var sp = App.Services;
                if (sp is not null)
                {
                    var platformCatalog = sp.GetService<PlatformModelCatalogService>();
                    // Cleared before the rebuild is queued, so the rebuild's FetchTextModelsAsync
                    // call runs after the invalidation.
                    platformCatalog?.InvalidateCache();
                }

                // The rebuild task is discarded, so an exception it throws is not observed here.
                Dispatcher.UIThread.Post(() => _ = RebuildAvailableTextModelsAsync());
            }

            // Keep the toggle in sync if MasterRefinementEnabled changes elsewhere.
            if (e.HasChanges(SettingsChangeKind.Dictation))
            {
                // Checked before posting to skip a redundant assignment; the posted lambda reads
                // e.Settings when it runs.
                if (e.Settings.AiRefinementEnabled != MasterRefinementEnabled)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        MasterRefinementEnabled = e.Settings.AiRefinementEnabled;
                    });
                }
            }
        };
    }

    public void LoadFrom(LlmProviderSettings settings)
    {
        // Setting ProviderMode also sets IsApiMode through its hook; the explicit IsApiMode
        // assignment below gives the same value, so no further change fires.
        ProviderMode = settings.Mode;
        ApiBaseUrl = settings.ApiBaseUrl;
        ModelName = settings.ModelName;
        TimeoutSeconds = settings.TimeoutSeconds;
        IsApiMode = settings.Mode == LlmProviderMode.Api;
        ActiveLocalModelId = settings.ActiveLocalModelId;
        LocalContextSize = settings.LocalContextSize;
        // Reads the whole settings object synchronously just for the master refinement flag, which
        // lives outside LlmProviderSettings. LoadFrom does not call TakeSnapshot itself.
        MasterRefinementEnabled = _settingsService.LoadSync().AiRefinementEnabled;

        _ = Task.Run(async () =>
        {
            try
            {
                // The key is read off the UI thread and written back through the dispatcher. A
                // null result becomes an empty string.
                var storedKey = await _credentialStore.GetCredentialAsync("llm_api_key");
                Dispatcher.UIThread.Post(() =>
                {
                    ApiKey = storedKey ?? string.Empty;
                    // The snapshot is patched together with the field, so loading the stored key
                    // does not make the page look edited.
                    _snapshot = _snapshot with { ApiKey = ApiKey };
                    // Setting ApiKey already raised IsDirty, but before the snapshot was patched;
                    // this raise reports the patched state.
                    OnPropertyChanged(nameof(IsDirty));
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load stored LLM API key");
            }
        });

        // Local model rows are only loaded here when the stored mode is Local.
        if (settings.Mode == LlmProviderMode.Local)
            _ = RefreshLocalModelsAsync();
    }

    /// <summary>
    /// The API key is not part of these settings; it goes to the credential store instead. A null
    /// ActiveLocalModelId is written as an empty string.
    /// </summary>
    public LlmProviderSettings ToSettings()
    {
        _logger.LogDebug(
            "ToSettings: Mode={Mode}, IsApiMode={IsApiMode}, BaseUrl={Url}, Model={Model}, ActiveLocal={ActiveLocal}",
            ProviderMode, IsApiMode, ApiBaseUrl, ModelName, ActiveLocalModelId);

        return new LlmProviderSettings
        {
            Mode = ProviderMode,
            ApiBaseUrl = ApiBaseUrl,
            ModelName = ModelName,
            TimeoutSeconds = TimeoutSeconds,
            ActiveLocalModelId = ActiveLocalModelId ?? string.Empty,
            LocalContextSize = LocalContextSize,
        };
    }

    /// <summary>
    /// Both delegates are supplied by the host. When PersistAsync is null, saving only
    /// re-snapshots; when ConfirmDiscardAction is null, cancel reverts without asking.
    /// </summary>
    public Func<Task>? PersistAsync { get; set; }
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    /// <summary>
    /// The selection is compared by ModelId. MasterRefinementEnabled is not compared, so toggling
    /// it never marks the page dirty.
    /// </summary>
    public bool IsDirty =>
        ProviderMode != _snapshot.ProviderMode ||
        IsApiMode != _snapshot.IsApiMode ||
        ApiBaseUrl != _snapshot.ApiBaseUrl ||
        ModelName != _snapshot.ModelName ||
        ApiKey != _snapshot.ApiKey ||
        TimeoutSeconds != _snapshot.TimeoutSeconds ||
        LocalContextSize != _snapshot.LocalContextSize ||
        ActiveTextModel?.ModelId != _snapshot.ActiveTextModelId ||
        ActiveTextModelMaxContextTokens != _snapshot.ActiveTextModelMaxContextTokens;

    public void TakeSnapshot()
    {
        _snapshot = new LlmSnapshot(
            ProviderMode,
            IsApiMode,
            ApiBaseUrl,
            ModelName,
            ApiKey,
            TimeoutSeconds,
            LocalContextSize,
            ActiveTextModel?.ModelId,
            ActiveTextModelMaxContextTokens);
        // _snapshot is a plain field, so bindings must be told that IsDirty may have changed.
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        // Several of these assignments fire hooks that set other fields.
        ProviderMode = _snapshot.ProviderMode;
        IsApiMode = _snapshot.IsApiMode;
        ApiBaseUrl = _snapshot.ApiBaseUrl;
        ModelName = _snapshot.ModelName;
        ApiKey = _snapshot.ApiKey;
        TimeoutSeconds = _snapshot.TimeoutSeconds;
        LocalContextSize = _snapshot.LocalContextSize;
        // If the saved id is no longer in the rebuilt list, the selection becomes null.
        ActiveTextModel = AvailableTextModels.FirstOrDefault(m =>
            m.ModelId == _snapshot.ActiveTextModelId);
        // Restored after ActiveTextModel because that assignment's hook resets the token value
        // from the picked item.
        ActiveTextModelMaxContextTokens = _snapshot.ActiveTextModelMaxContextTokens;
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// PersistAsync runs before TakeSnapshot, so if it throws, the baseline does not move and the
    /// page stays dirty.
    /// </summary>
    [RelayCommand]
    private async Task SavePageAsync()
    {
        if (PersistAsync is not null)
            await PersistAsync();

        TakeSnapshot();
        ShowSuccessToast(_loc.GetString("status.settingsSaved"));
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task CancelPageAsync()
    {
        // A clean page returns without showing the confirmation.
        if (!IsDirty) return;

        // A false answer from the confirmation keeps the current edits.
        if (ConfirmDiscardAction is not null && !await ConfirmDiscardAction())
            return;

        RevertToSnapshot();
        ShowToast(_loc.GetString("status.changesReverted"), ToastSeverity.Info);
    }

    /// <summary>
    /// Upper bound for the per-model token limit slider: 100K for platform
    /// models, 1M for everything else.
    /// </summary>
    public int ActiveTextModelTokenLimitMaximum =>
        ActiveTextModel?.Category == ModelCategory.Platform ? 100_000 : 1_000_000;

    /// <summary>
    /// Visibility binding for the "Maximum Context Window" slider. Shows for
    /// platform and BYOK models unless the user has picked the built-in
    /// rule-based fallback (which has no token ceiling to tune).
    /// </summary>
    public bool IsActiveTextModelTokenLimitVisible
    {
        get
        {
            // The built-in entry also uses the Platform category, so the ModelId check is what
            // hides the slider for it. On-device entries never show it.
            var category = ActiveTextModel?.Category;
            var selectable = category == ModelCategory.Platform
                             || category == ModelCategory.Byok;
            return selectable && ActiveTextModel?.ModelId != BuiltInRefinement.ModelId;
        }
    }

    public bool IsBuiltInRefinementSelected =>
        ActiveTextModel?.ModelId == BuiltInRefinement.ModelId;

    /// <summary>
    /// ProviderMode and IsApiMode set each other. The generated setters ignore equal values, so the
    /// exchange stops after one round. For example, IsApiMode = true sets ProviderMode = Api, whose
    /// hook assigns IsApiMode = true again, which is unchanged and raises nothing.
    /// </summary>
    partial void OnProviderModeChanged(LlmProviderMode value)
    {
        IsApiMode = value == LlmProviderMode.Api;
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnApiBaseUrlChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnModelNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnApiKeyChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnTimeoutSecondsChanged(int value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnIsApiModeChanged(bool value)
    {
        ProviderMode = value ? LlmProviderMode.Api : LlmProviderMode.Local;
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnLocalContextSizeChanged(int value) => OnPropertyChanged(nameof(IsDirty));

    /// <summary>
    /// Reflects a user pick in <see cref="AvailableTextModels"/>. Drives the
    /// dependent token-limit slider, the active-LLM bookkeeping (which on-
    /// device model + provider mode the rest of the pipeline should use),
    /// and forces the not-yet-saved badge to light up.
    /// </summary>
    partial void OnActiveTextModelChanged(ModelPickerItem? value)
    {
        // ActiveTextModelTokenLimitMaximum reads ActiveTextModel directly, so by this point it
        // already reflects the new pick.
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsActiveTextModelTokenLimitVisible));
        OnPropertyChanged(nameof(IsBuiltInRefinementSelected));
        OnPropertyChanged(nameof(ActiveTextModelTokenLimitMaximum));
        // For example, a platform item with 200,000 tokens gives 100,000, a BYOK item with 300,000
        // keeps 300,000, and a null item or null limit gives 50,000. The assignment fires the
        // token hook, which raises IsDirty.
        ActiveTextModelMaxContextTokens = Math.Clamp(
            value?.MaxContextTokens ?? 50_000,
            50_000,
            ActiveTextModelTokenLimitMaximum);

        // Keep the on-device LLM bookkeeping in sync so the rest of the app
        // (and the runtime MainViewModel) still see the right model id.
        if (value?.Category == ModelCategory.OnDevice)
        {
            // Category decides the mode: on-device sets Local, any other non-null pick sets Api
            // (including the built-in entry, whose category is Platform), and null leaves the mode
            // unchanged.
            ProviderMode = LlmProviderMode.Local;
            // Match the picker entry to a local model id if we can;
            // otherwise leave the active local model unchanged.
            var localId = _localModelIdToDisplayName
                .FirstOrDefault(kvp => OnDeviceModelId.ForLlm(kvp.Key) == value.ModelId)
                .Key;
            
            if (localId is not null)
            {
                ActiveLocalModelId = localId;
                ActiveLocalModelName = value.DisplayName;
            }
        }
        else if (value is not null)
        {
            ProviderMode = LlmProviderMode.Api;
        }
    }

    /// <summary>
    /// Clamps the slider value to the allowed range for the active model
    /// and marks the page dirty.
    /// </summary>
    partial void OnActiveTextModelMaxContextTokensChanged(int value)
    {
        // Assigning a clamped value re-enters this hook with an in-range value, and that pass
        // raises IsDirty, so returning early loses no notification. For example, 1,500,000 on a
        // BYOK model becomes 1,000,000 and then marks the page dirty.
        var maximum = ActiveTextModelTokenLimitMaximum;
        var clamped = Math.Clamp(value, 50_000, maximum);
        if (clamped != value)
        {
            ActiveTextModelMaxContextTokens = clamped;
            return;
        }

        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Only derived bindings are refreshed here. The value is saved through the settings service,
    /// not through this page's snapshot.
    /// </summary>
    partial void OnMasterRefinementEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMasterOffHint));
        OnPropertyChanged(nameof(TextModelControlsEnabled));
    }

    [RelayCommand]
    private void ApplyPreset()
    {
        // Only indices 1 to 4 change the fields; any other index, including 0, leaves the URL and
        // model untouched. Each assignment marks the page dirty through the change hooks.
        switch (SelectedPresetIndex)
        {
            case 1: // OpenAI
                ApiBaseUrl = "https://api.openai.com/v1";
                ModelName = "gpt-4o";
                break;
            case 2: // Groq
                ApiBaseUrl = "https://api.groq.com/openai/v1";
                ModelName = "openai/gpt-oss-120b";
                break;
            case 3: // Anthropic
                ApiBaseUrl = "https://api.anthropic.com/v1";
                ModelName = "claude-sonnet-4-5-20250514";
                break;
            case 4: // Azure OpenAI
                ApiBaseUrl = "https://<unique_id>.openai.azure.com/openai/v1";
                ModelName = "gpt-4o";
                break;
        }
    }

    [RelayCommand]
    private async Task RefreshLocalModelsAsync()
    {
        try
        {
            // A row shows as active only when it is downloaded and its id matches
            // ActiveLocalModelId. Downloads are locked unless the tier flags, as last set by
            // RebuildAvailableTextModelsAsync, grant Pro or a trial.
            var recommended = await _localModelManager.GetRecommendedModelsAsync();
            var items = recommended.Select(m =>
            {
                var vm = new LlmModelItemViewModel(m, _localModelManager, _loc, _logger)
                {
                    IsActive = m.IsDownloaded && m.Id == ActiveLocalModelId,
                    IsDownloadLocked = !IsProTier && !IsTrialPro
                };
                vm.ActivateRequested += OnModelActivateRequested;
                return vm;
            }).ToList();
            
            // The collection is replaced rather than edited in place, so bindings see a single
            // property change.
            LocalModels = new System.Collections.ObjectModel.ObservableCollection<LlmModelItemViewModel>(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load local LLM models");
            ShowErrorToast(_loc.GetString("status.failedToLoadModels"));
        }
    }

    /// <summary>
    /// Called when user clicks "Activate" on a model item. Persists the
    /// choice and loads the model so the pipeline uses the newly-activated
    /// model.
    /// </summary>
    private async void OnModelActivateRequested(object? sender, EventArgs e)
    {
        // This async void handler keeps all awaited work inside the try below, so failures end in
        // a log entry and a toast rather than escaping.
        if (sender is not LlmModelItemViewModel activated)
            return;

        ActiveLocalModelId = activated.Info.Id;
        ActiveLocalModelName = activated.Info.DisplayName;

        // Exactly one row ends up marked active.
        foreach (var m in LocalModels)
            m.IsActive = m.Info.Id == activated.Info.Id;

        _logger.LogInformation("Active local LLM model set to {ModelId}", activated.Info.Id);

        try
        {
            // Persist the active id before loading the model.
            var latestSettings = await _settingsService.LoadAsync();
            // The latest full settings are reloaded and only the LlmProvider section is replaced.
            // ToSettings includes any unsaved page edits, and the snapshot is not retaken, so the
            // page stays dirty.
            latestSettings.LlmProvider = ToSettings();
            await _settingsService.SaveAsync(latestSettings, "User", SettingsChangeKind.LlmProvider, "OnModelActivateRequested");

            // If MainViewModel is not registered, only the setting is saved and no model is
            // loaded.
            var mainViewModel = App.Services.GetService<MainViewModel>();
            if (mainViewModel is not null)
                await mainViewModel.InitializeLocalLlmAsync(activated.Info.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to activate and load model {ModelId}", activated.Info.Id);
            ShowErrorToast(_loc.GetString("status.failedToLoadModel", ex.Message));
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // The busy flag is cleared in finally, so the indicator resets on both success and
        // failure.
        IsTestingConnection = true;
        ConnectionTestResult = _loc.GetString("status.testing");

        // An empty key field leaves the stored key as it was. The test also saves the provider
        // section with any unsaved edits, without retaking the snapshot.
        try
        {
            // Save API key first
            if (!string.IsNullOrEmpty(ApiKey))
                await _credentialStore.SetCredentialAsync("llm_api_key", ApiKey);

            // Persist settings
            var latestSettings = await _settingsService.LoadAsync();
            latestSettings.LlmProvider = ToSettings();
            await _settingsService.SaveAsync(latestSettings, "User", SettingsChangeKind.LlmProvider, "TestConnectionAsync");

            // A false result and a thrown exception both leave ConnectionTestSuccess false; only
            // the message differs.
            var success = await _refinementService.TestConnectionAsync();
            ConnectionTestSuccess = success;
            ConnectionTestResult = success
                ? _loc.GetString("status.connectionSuccess")
                : _loc.GetString("status.connectionFailed");
        }
        catch (Exception ex)
        {
            ConnectionTestSuccess = false;
            ConnectionTestResult = _loc.GetString("status.error", ex.Message);
            _logger.LogError(ex, "Connection test failed");
        }
        finally
        {
            IsTestingConnection = false;
        }
    }

    [RelayCommand]
    private async Task SaveCredentialAsync()
    {
        // An empty key does nothing and shows no toast.
        if (!string.IsNullOrEmpty(ApiKey))
        {
            await _credentialStore.SetCredentialAsync("llm_api_key", ApiKey);
            ShowSuccessToast(_loc.GetString("status.apiKeySaved"));
        }
    }

    /// <summary>
    /// Loads text-capable custom providers from DB and populates CustomProviders and AvailableTextModels.
    /// </summary>
    public async Task LoadProvidersAsync()
    {
        try
        {
            // Unlike the picker rebuild, all providers are listed here, including built-in ones,
            // as long as they have a model with the TextProcessing capability bit.
            var providers = await _aiProviderService.GetAllProvidersAsync();
            var providerVms = new System.Collections.ObjectModel.ObservableCollection<CustomProviderItemViewModel>();

            foreach (var provider in providers)
            {
                var models = await _aiProviderService.GetModelsAsync(provider.Id);
                var textModels = models
                    .Where(m => (m.Capabilities & ModelCapability.TextProcessing) != 0)
                    .ToList();

                // A provider with no text-capable model gets no row.
                if (textModels.Count == 0)
                    continue;

                var vm = CreateProviderItemViewModel();
                vm.LoadFrom(provider, textModels);
                // A missing stored key becomes an empty string.
                vm.ApiKey = await _aiProviderService.GetApiKeyAsync(provider.Id) ?? string.Empty;
                providerVms.Add(vm);
            }

            // The list is replaced only after every provider has loaded, and then the picker is
            // rebuilt from the same service.
            CustomProviders = providerVms;
            await RebuildAvailableTextModelsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load text providers");
            ShowErrorToast(_loc.GetString("status.failedToLoadModels"));
        }
    }

    /// <summary>
    /// Rebuilds the unified text-model list shown by the picker. Order:
    /// built-in refinement, platform models, on-device LLMs, then BYOK providers.
    /// </summary>
    public async Task RebuildAvailableTextModelsAsync()
    {
        // Refresh tier flags first so the per-row download-button lock
        // reads the latest PlatformAccount state.
        var settingsSvc = App.Services.GetService<Abstractions.Settings.ISettingsService>();
        // Tier flags are refreshed from the container's settings service; a null PlatformAccount
        // passes nulls to TierEntitlements.
        if (settingsSvc is not null)
        {
            var pa = settingsSvc.LoadSync().PlatformAccount;
            IsProTier = TierEntitlements.IsProEntitled(pa?.Tier, pa?.TierSource);
            IsTrialPro = TierEntitlements.IsTrialPro(pa?.TierSource);
        }

        // Entries are added in picker order, and the list is published with a single assignment at
        // the end.
        var items = new System.Collections.ObjectModel.ObservableCollection<ModelPickerItem>();

        // Built-in rule refinement is always available (no download, no key, no platform).
        items.Add(new ModelPickerItem(
            ModelId: BuiltInRefinement.ModelId,
            DisplayName: _loc.GetString("settings.modelSelector.noTextModel"),
            GroupName: _loc.GetString("settings.modelSelector.builtInGroup"),
            IsLocal: false,
            Category: ModelCategory.Platform,
            IsDownloaded: true,
            HintText: _loc.GetString("settings.modelSelector.noTextModelHint")));

        // Platform-served text models — fetched live from the API so the catalog always
        // matches what the server is actually returning right now. Falls through silently
        // when there's no connection / no platform configured.
        var platformCatalog = App.Services.GetService<PlatformModelCatalogService>();
        // If the fetch or the database lookup throws, the rest of the platform section is skipped,
        // but entries already added stay in the list.
        if (platformCatalog is not null)
        {
            try
            {
                var apiModels = await platformCatalog.FetchTextModelsAsync();
                // Only available models are counted in the log; unavailable ones are still added,
                // with IsAvailable false.
                _logger.LogInformation("Picker: fetched {Count} text models from platform API", apiModels.Count(m => m.IsAvailable));

                var builtInProvider = await _aiProviderService.GetBuiltInProviderAsync();
                var dbModels = builtInProvider is not null
                    ? await _aiProviderService.GetModelsAsync(builtInProvider.Id)
                    : Array.Empty<AiModel>();

                foreach (var m in apiModels)
                {
                    // When the built-in provider has a stored row for this catalog id, the row's
                    // Guid and MaxContextTokens are used, so a limit saved by
                    // PersistActiveTextModelTokenLimitAsync shows up here. Otherwise the id comes
                    // from OnDeviceModelId.ForPlatform, and no row exists for the slider to
                    // persist to.
                    var db = dbModels.FirstOrDefault(db => db.ModelId == m.Id);
                    
                    var synthId = db?.Id ?? OnDeviceModelId.ForPlatform(m.Id);
                    
                    // Missing metadata gives speed and accuracy ratings of 0.
                    items.Add(new ModelPickerItem(
                        ModelId: synthId,
                        DisplayName: m.DisplayName,
                        GroupName: m.Provider,
                        IsLocal: false,
                        Category: ModelCategory.Platform,
                        IsDownloaded: true,
                        SizeDisplay: null,
                        HintText: null,
                        SpeedRating: m.Metadata?.SpeedRating ?? 0,
                        AccuracyRating: m.Metadata?.AccuracyRating ?? 0,
                        Creator: m.Creator,
                        Tier: m.Tier,
                        IsAvailable: m.IsAvailable,
                        MaxContextTokens: db?.MaxContextTokens ?? m.MaxContextTokens));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not fetch platform text models from API — picker will only show on-device/BYOK models");
            }
        }

        // On-device text LLMs.
        _localModelIdToDisplayName.Clear();
        // The map was cleared just before this, so if loading fails it stays empty and on-device
        // picks can no longer update ActiveLocalModelId.
        try
        {
            var localModels = await _localModelManager.GetRecommendedModelsAsync();
            // Larger models are listed first. A null MaxContextTokens makes the selection hook
            // fall back to 50,000.
            foreach (var m in localModels.OrderByDescending(m => m.SizeBytes))
            {
                _localModelIdToDisplayName[m.Id] = m.DisplayName;
                items.Add(new ModelPickerItem(
                    ModelId: OnDeviceModelId.ForLlm(m.Id),
                    DisplayName: m.DisplayName,
                    GroupName: "LlamaSharp",
                    IsLocal: true,
                    Category: ModelCategory.OnDevice,
                    IsDownloaded: m.IsDownloaded,
                    SizeDisplay: FormatBytes(m.SizeBytes),
                    HintText: null,
                    SpeedRating: m.SpeedRating,
                    AccuracyRating: m.AccuracyRating,
                    Creator: null,
                    Tier: null,
                    IsAvailable: true,
                    MaxContextTokens: null));
            }
        }
        catch (Exception ex)
        {
            // Logged at Debug only; the picker simply has no on-device rows.
            _logger.LogDebug(ex, "Could not load local LLM models for picker");
        }

        // BYOK providers — non-built-in rows in the providers DB.
        var allProviders = await _aiProviderService.GetAllProvidersAsync();
        // This section has no catch, so a failure here propagates to the caller and
        // AvailableTextModels keeps its previous list.
        foreach (var provider in allProviders.Where(p => !p.IsBuiltIn))
        {
            var models = await _aiProviderService.GetModelsAsync(provider.Id);
            foreach (var aiModel in models.Where(m => (m.Capabilities & ModelCapability.TextProcessing) != 0))
            {
                items.Add(new ModelPickerItem(
                    ModelId: aiModel.Id,
                    DisplayName: aiModel.DisplayName,
                    GroupName: provider.Name,
                    IsLocal: false,
                    Category: ModelCategory.Byok,
                    IsDownloaded: true,
                    MaxContextTokens: aiModel.MaxContextTokens));
            }
        }

        // Replaced in one assignment so bindings refresh once.
        AvailableTextModels = items;
    }

    /// <summary>
    /// Decimal gigabytes with two places, in the current culture's format; for example,
    /// 4,370,000,000 bytes gives "4.37 GB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        $"{bytes / 1_000_000_000.0:F2} GB";

    /// <summary>
    /// Resolves the currently active local model into its picker entry, so the
    /// page can pre-select it on load. Returns null when no local model is
    /// active or the saved id no longer matches any picker entry.
    /// </summary>
    public ModelPickerItem? FindActiveLocalTextModel()
    {
        if (string.IsNullOrEmpty(ActiveLocalModelId)) return null;
        // The saved string id is turned into the picker's Guid form with the same ForLlm mapping
        // the rebuild uses, so this finds nothing until the list has been rebuilt.
        var expectedGuid = OnDeviceModelId.ForLlm(ActiveLocalModelId);
        return AvailableTextModels.FirstOrDefault(m => m.ModelId == expectedGuid);
    }

    [RelayCommand]
    private void AddProvider()
    {
        // New rows start in edit mode and are flagged IsNew, so cancelling removes them instead of
        // just closing the editor.
        var vm = CreateProviderItemViewModel();
        vm.IsNew = true;
        vm.IsEditing = true;
        vm.DefaultCapability = ModelCapability.TextProcessing;
        CustomProviders.Add(vm);
    }

    /// <summary>
    /// The order of the labels is the order in which the preset options appear on each provider
    /// row.
    /// </summary>
    private System.Collections.Generic.List<string> BuildLlmPresetOptions() =>
    [
        _loc.GetString("settings.llm.custom"),
        _loc.GetString("settings.llm.openai"),
        _loc.GetString("settings.llm.groqFast"),
        _loc.GetString("settings.llm.anthropic"),
        _loc.GetString("settings.whisper.azureOpenai"),
        _loc.GetString("settings.llm.openaiCompatible"),
    ];

    private CustomProviderItemViewModel CreateProviderItemViewModel()
    {
        var vm = new CustomProviderItemViewModel
        {
            DefaultCapability = ModelCapability.TextProcessing,
            PresetOptions = BuildLlmPresetOptions(),
        };
        // Save and delete catch their own exceptions, so these async lambdas do not pass failures
        // back to the raising row.
        vm.SaveRequested += async (s, _) => await SaveProviderAsync((CustomProviderItemViewModel)s!);
        vm.DeleteRequested += async (s, _) => await DeleteProviderAsync((CustomProviderItemViewModel)s!);
        vm.CancelRequested += (s, _) => CancelProvider((CustomProviderItemViewModel)s!);
        return vm;
    }

    private async Task SaveProviderAsync(CustomProviderItemViewModel vm)
    {
        try
        {
            var provider = vm.ToProvider();
            // The timestamp is set before either the create or the update path.
            provider.UpdatedAtUtc = DateTime.UtcNow;

            if (vm.IsNew)
            {
                await _aiProviderService.CreateProviderAsync(provider);
                vm.IsNew = false;
            }
            else
            {
                await _aiProviderService.UpdateProviderAsync(provider);
            }

            // An empty key field leaves the provider's stored key in place.
            if (!string.IsNullOrEmpty(vm.ApiKey))
            {
                await _aiProviderService.SaveApiKeyAsync(provider.Id, vm.ApiKey);
            }

            var existingModels = await _aiProviderService.GetModelsAsync(provider.Id);
            // New rows are left out because they have no stored row yet. Any stored model whose id
            // is missing from this set is deleted.
            var currentModelIds = vm.Models.Where(m => !m.IsNew).Select(m => m.Id).ToHashSet();

            // Delete models that were removed
            foreach (var model in existingModels)
            {
                if (!currentModelIds.Contains(model.Id))
                {
                    await _aiProviderService.DeleteModelAsync(model.Id);
                }
            }

            // Upsert current model lines — but only touch the DB when the
            // content actually changed.
            var existingById = existingModels.ToDictionary(m => m.Id);

            foreach (var lineItem in vm.Models)
            {
                var model = new AiModel
                {
                    Id = lineItem.Id,
                    ProviderId = provider.Id,
                    ModelId = lineItem.ModelId,
                    DisplayName = lineItem.DisplayName,
                    Capabilities = lineItem.Capabilities,
                    Temperature = lineItem.GetTemperature(),
                    MaxContextTokens = lineItem.GetClampedMaxContextTokens(),
                };

                // Rows that are neither new nor found among the stored models are neither created
                // nor updated.
                if (lineItem.IsNew)
                {
                    await _aiProviderService.CreateModelAsync(model);
                    lineItem.IsNew = false;
                }
                else if (existingById.TryGetValue(model.Id, out var prev))
                {
                    // All five fields are compared. For example, a temperature change from 0.7 to
                    // 0.2 triggers an update, while identical values skip the write.
                    if (prev.ModelId == model.ModelId
                        && prev.DisplayName == model.DisplayName
                        && prev.Capabilities == model.Capabilities
                        && prev.Temperature == model.Temperature
                        && prev.MaxContextTokens == model.MaxContextTokens)
                    {
                        // No-op save — skip the DB round trip.
                        continue;
                    }

                    await _aiProviderService.UpdateModelAsync(model);
                }
            }

            // The editor closes only after every write succeeds. On failure the row stays in edit
            // mode and shows the error in TestResult.
            vm.IsEditing = false;
            await RebuildAvailableTextModelsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save provider {ProviderId}", vm.Id);
            vm.TestResult = _loc.GetString("status.error", ex.Message);
        }
    }

    /// <summary>
    /// Writes <see cref="ActiveTextModelMaxContextTokens"/> back to the
    /// underlying <c>AiModel</c> row when the picked text model shows the
    /// token-limit slider, so the per-model cap survives across restarts.
    /// Does nothing for other picks or when no model row exists.
    /// </summary>
    public async Task PersistActiveTextModelTokenLimitAsync()
    {
        // For example, the built-in entry or an on-device pick returns here, and a platform pick
        // without a stored row returns at the null check below.
        if (!IsActiveTextModelTokenLimitVisible) return;
        var modelId = ActiveTextModel?.ModelId;
        if (modelId is null) return;

        var aiModel = await _aiProviderService.GetModelAsync(modelId.Value);
        if (aiModel is null) return;

        var maximum = ActiveTextModelTokenLimitMaximum;
        // The value is re-clamped to the same 50,000-to-maximum range the hook enforces, and the
        // write is skipped when the stored value already matches.
        var clamped = Math.Clamp(ActiveTextModelMaxContextTokens, 50_000, maximum);
        if (aiModel.MaxContextTokens == clamped) return;

        aiModel.MaxContextTokens = clamped;
        await _aiProviderService.UpdateModelAsync(aiModel);
    }

    private async Task DeleteProviderAsync(CustomProviderItemViewModel vm)
    {
        try
        {
            // A row that was never saved is only removed from the list.
            if (!vm.IsNew)
                await _aiProviderService.DeleteProviderAsync(vm.Id);

            CustomProviders.Remove(vm);
            await RebuildAvailableTextModelsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete provider {ProviderId}", vm.Id);
            vm.TestResult = _loc.GetString("status.error", ex.Message);
        }
    }

    private void CancelProvider(CustomProviderItemViewModel vm)
    {
        // Existing rows only leave edit mode; their edited fields are not reset here.
        if (vm.IsNew)
            CustomProviders.Remove(vm);
        else
            vm.IsEditing = false;
    }

    /// <summary>
    /// Called by SettingsViewModel. Handles the download of a local LLM model.
    /// </summary>
    public async Task HandleModelDownloadAsync(ModelDownloadEventArgs e)
    {
        try
        {
            var localModels = await _localModelManager.GetRecommendedModelsAsync();
            // The model is matched by display name, not by id.
            var info = localModels.FirstOrDefault(m => m.DisplayName == e.Model.DisplayName);
            if (info is null)
            {
                _logger.LogWarning("Could not find local model matching {DisplayName}", e.Model.DisplayName);
                // The completion source gets false when no model matches, true on success, and the
                // exception on failure. TrySet tolerates a completion that has already been set.
                e.Completion.TrySetResult(false);
                return;
            }

            await _localModelManager.DownloadModelAsync(info.Id, e.Progress);
            // Unlike OnModelActivateRequested, nothing here saves settings or loads the model; the
            // new id reaches storage through a later save that uses ToSettings.
            ActiveLocalModelId = info.Id;
            ActiveLocalModelName = info.DisplayName;
            foreach (var m in LocalModels)
                m.IsActive = m.Info.Id == info.Id;

            // Refresh picker so the freshly downloaded model shows as available.
            await RebuildAvailableTextModelsAsync();
            // The rebuild runs first because it refreshes the tier flags that the refreshed rows
            // use for IsDownloadLocked.
            await RefreshLocalModelsAsync();

            _logger.LogInformation("Downloaded and activated LLM model {ModelId}", info.Id);
            e.Completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download LLM model {Model}", e.Model.DisplayName);
            e.Completion.TrySetException(ex);
        }
    }

}
