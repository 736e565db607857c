/*
 * Backs the speech recognition settings page. It lists on-device models as cards, builds one
 * picker of platform, on-device and BYOK cloud models, edits the cloud endpoint fields and custom
 * providers, and manages an optional GPU runtime download. The host loads the page through
 * LoadFrom, LoadAsrFrom, LoadAsrApiKeyAsync and LoadProvidersAsync. RefreshModelsAsync then probes
 * GPU capability once, and RebuildAvailableAsrModelsAsync re-reads the account tier so download
 * locks stay current. Save and Cancel compare the live fields with a snapshot, and writing the
 * settings is left to the host's PersistAsync callback. Picker choices, card activation and
 * finished downloads all update SelectedAsrModelStringId and SelectedModelSize.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Account;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Services;
using BrasaVik.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace BrasaVik.UI.ViewModels.Settings
{
    /// <summary>
    /// ViewModel for Whisper local ASR model management page — also holds ASR API provider settings.
    /// </summary>
    public partial class WhisperModelSettingsViewModel : ViewModelBase, ISettingsPage
    {
        /// <summary>
        /// Only handed to each model card built in RefreshModelsAsync; every model lookup and
        /// download in this class goes through _asrModelManager instead.
        /// </summary>
        private readonly IWhisperModelManager _modelManager;
        /// <summary>
        /// Source of the on-device model list for three consumers: the cards, the picker's
        /// on-device section and the display-name lookup in HandleModelDownloadAsync.
        /// </summary>
        private readonly IAsrModelManager _asrModelManager;
        /// <summary>
        /// Holds the cloud ASR key under the name "asr_api_key". The key is kept out of
        /// AsrProviderSettings and is loaded and saved by its own methods.
        /// </summary>
        private readonly ISecureCredentialStore _credentialStore;
        /// <summary>
        /// Supplies providers, their model rows and their API keys, both for BYOK providers and for
        /// the built-in provider whose rows are matched against the platform catalog.
        /// </summary>
        private readonly IAiProviderService _aiProviderService;
        private readonly ILocalizationService _loc;
        private readonly ILogger<WhisperModelSettingsViewModel> _logger;

        // On-device GPU dictation is offered on Windows and macOS.
        public bool IsGpuDictationSupported =>
            OperatingSystem.IsMacOS() || OperatingSystem.IsWindows();

        /// <summary>
        /// RefreshModelsAsync replaces this whole collection rather than editing it, so loops that
        /// set IsActive or the GPU badge always act on whichever collection is current.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<WhisperModelItemViewModel> _models = new();

        /// <summary>
        /// Legacy size key. It is mirrored from Whisper selections and is the fallback match for
        /// cards and the picker when SelectedAsrModelStringId is null.
        /// </summary>
        [ObservableProperty]
        private WhisperModelSize _selectedModelSize;

        /// <summary>
        /// Defaults to on and is read here only by dirty tracking, the snapshot and revert.
        /// </summary>
        [ObservableProperty]
        private bool _useGpuForDictation = true;

        // True when no GPU acceleration was detected on this machine. Probed once when models are first loaded.
        [ObservableProperty]
        private bool _isGpuAccelerationUnavailable;
        /// <summary>
        /// Set before the first await in EnsureGpuCapabilityProbedAsync, so a second refresh that
        /// starts while detection runs returns at once instead of probing again.
        /// </summary>
        private bool _gpuProbeStarted;

        // Optional GPU runtime download; stays hidden when no provisioner is available.
        [ObservableProperty]
        private bool _isGpuRuntimeDownloadable;

        /// <summary>
        /// Written only by RefreshGpuRuntimeStateAsync from the provisioner's answer. It is false
        /// whenever no supported provisioner is registered.
        /// </summary>
        [ObservableProperty]
        private bool _isGpuRuntimeInstalled;

        /// <summary>Suggest the GPU runtime after a model download.</summary>
        [ObservableProperty]
        private bool _isGpuRuntimeSuggested;

        /// <summary>True when a runtime was just installed while the backend was already loaded — it needs
        /// a restart to switch.</summary>
        [ObservableProperty]
        private bool _isGpuRestartRequired;

        /// <summary>
        /// Re-entry guard for DownloadGpuRuntimeAsync; the finally block always clears it, even
        /// when the install throws.
        /// </summary>
        [ObservableProperty]
        private bool _isDownloadingGpuRuntime;

        /// <summary>
        /// Percent from 0 to 100, scaled from the provisioner's fraction; a report of 0.25 shows as
        /// 25.
        /// </summary>
        [ObservableProperty]
        private double _gpuRuntimeProgress;

        /// <summary>
        /// Empty means no error. The attribute re-raises HasGpuRuntimeError so the error area shows
        /// and hides with this text.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasGpuRuntimeError))]
        private string _gpuRuntimeError = string.Empty;

        /// <summary>Human-readable download size shown on the download button.</summary>
        [ObservableProperty]
        private string _gpuRuntimeSize = string.Empty;

        public bool HasGpuRuntimeError => !string.IsNullOrEmpty(GpuRuntimeError);

        // ASR Provider fields
        [ObservableProperty]
        private bool _isCloudMode;
        /// <summary>
        /// Starts empty, and the self-hosted preset also blanks it. A blank value makes
        /// TestAsrConnectionAsync stop at the URL check.
        /// </summary>
        [ObservableProperty]
        private string _asrApiBaseUrl = string.Empty;
        /// <summary>
        /// The default matches the value that preset 1 writes, so a fresh page and that preset
        /// agree.
        /// </summary>
        [ObservableProperty]
        private string _asrModelName = "gpt-transcribe";
        /// <summary>
        /// Compared in IsDirty like the other fields, but persisted only through
        /// SaveAsrApiKeyAsync, never through ToAsrSettings.
        /// </summary>
        [ObservableProperty]
        private string _asrApiKey = string.Empty;
        [ObservableProperty]
        private int _asrTimeoutSeconds = 30;
        /// <summary>
        /// Null or whitespace both mean no fixed language; ToAsrSettings turns either one into
        /// null.
        /// </summary>
        [ObservableProperty]
        private string? _asrLanguage;
        [ObservableProperty]
        private string? _asrTestResult;
        /// <summary>
        /// Read only by ApplyPreset. Indexes 1 to 3 overwrite the URL and model name; any other
        /// index leaves them alone.
        /// </summary>
        [ObservableProperty]
        private int _selectedPresetIndex;
        /// <summary>
        /// Defaults to 30 seconds. Values above 60 turn on IsLocalAsrMaxAudioSecondsWarningVisible.
        /// </summary>
        [ObservableProperty]
        private int _asrMaxAudioSeconds = 30;
        [ObservableProperty]
        private ObservableCollection<CustomProviderItemViewModel> _customProviders = new();
        /// <summary>
        /// Rebuilt as a new collection on each RebuildAvailableAsrModelsAsync. RevertToSnapshot and
        /// FindActiveLocalAsrModel search it by ModelId, so they only find items from the latest
        /// build.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ModelPickerItem> _availableAsrModels = new();
        /// <summary>
        /// Maps each on-device model id to its cleaned display name. OnActiveAsrModelChanged uses
        /// the keys to turn a picker GUID back into a model id. It is refilled in step 2 of each
        /// rebuild, so before the first rebuild an on-device pick cannot be mapped.
        /// </summary>
        private readonly Dictionary<string, string> _whisperSizeToDisplayName = new();

        /// <summary>
        /// Picker selection. Its change hook also switches IsCloudMode and may rewrite the selected
        /// model id and size, so setting it has side effects beyond dirty tracking.
        /// </summary>
        [ObservableProperty]
        private ModelPickerItem? _activeAsrModel;

        /// <summary>
        /// Pro tier gate for the platform speech models. Used in RefreshModelsAsync /
        /// RebuildAvailableAsrModelsAsync to set each item's IsDownloadLocked.
        /// </summary>
        [ObservableProperty]
        private bool _isProTier;

        /// <summary>
        /// A trial counts like Pro for download locks; a model is locked only when both flags are
        /// false and its tier is not "free".
        /// </summary>
        [ObservableProperty]
        private bool _isTrialPro;

        // Snapshot for dirty tracking (page-level Save/Cancel)
        private WhisperSnapshot _snapshot;

        [ObservableProperty]
        private string _pageStatusMessage = string.Empty;

        // ISettingsPage implementation
        public Func<Task>? PersistAsync { get; set; }
        /// <summary>
        /// When null, Cancel reverts straight away with no prompt; when it returns false, nothing
        /// is reverted.
        /// </summary>
        public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

        /// <summary>
        /// Computed on every read. Each backing field's change hook raises PropertyChanged for
        /// IsDirty, so bindings refresh. The active model is compared by ModelId, so a rebuilt
        /// picker item with the same id does not count as a change. TakeSnapshot must run after
        /// loading: a default snapshot holds null strings, so a fresh page with AsrModelName
        /// "gpt-transcribe" would already read as dirty.
        /// </summary>
        public bool IsDirty =>
            SelectedModelSize != _snapshot.SelectedModelSize ||
            IsCloudMode != _snapshot.IsCloudMode ||
            AsrApiBaseUrl != _snapshot.AsrApiBaseUrl ||
            AsrModelName != _snapshot.AsrModelName ||
            AsrApiKey != _snapshot.AsrApiKey ||
            AsrTimeoutSeconds != _snapshot.AsrTimeoutSeconds ||
            AsrLanguage != _snapshot.AsrLanguage ||
            AsrMaxAudioSeconds != _snapshot.AsrMaxAudioSeconds ||
            ActiveAsrModel?.ModelId != _snapshot.ActiveAsrModelId ||
            UseGpuForDictation != _snapshot.UseGpuForDictation;

        public void TakeSnapshot()
        {
            // Stores only the active model's id, not the item, because the picker list is replaced
            // on each rebuild and revert must look the item up again.
            _snapshot = new WhisperSnapshot(
                SelectedModelSize, IsCloudMode, AsrApiBaseUrl, AsrModelName,
                AsrApiKey, AsrTimeoutSeconds, AsrLanguage!, AsrMaxAudioSeconds,
                ActiveAsrModel?.ModelId, UseGpuForDictation);
            OnPropertyChanged(nameof(IsDirty));
        }

        public void RevertToSnapshot()
        {
            // ActiveAsrModel is restored last on purpose. Its change hook then sets IsCloudMode,
            // SelectedAsrModelStringId and SelectedModelSize from that item, which keeps them
            // consistent with the picker. If the saved id is no longer in the list, the picker
            // becomes null and those three fields keep the values restored above.
            SelectedModelSize = _snapshot.SelectedModelSize;
            UseGpuForDictation = _snapshot.UseGpuForDictation;
            IsCloudMode = _snapshot.IsCloudMode;
            AsrApiBaseUrl = _snapshot.AsrApiBaseUrl;
            AsrModelName = _snapshot.AsrModelName;
            AsrApiKey = _snapshot.AsrApiKey;
            AsrTimeoutSeconds = _snapshot.AsrTimeoutSeconds;
            AsrLanguage = _snapshot.AsrLanguage;
            AsrMaxAudioSeconds = _snapshot.AsrMaxAudioSeconds;
            ActiveAsrModel = AvailableAsrModels.FirstOrDefault(m => m.ModelId == _snapshot.ActiveAsrModelId);
            OnPropertyChanged(nameof(IsDirty));
            // Raised explicitly as well, since a property setter raises no change and so no hook
            // when the restored value equals the current one.
            OnPropertyChanged(nameof(IsLocalAsrMaxAudioSecondsWarningVisible));
        }

        [RelayCommand]
        private async Task SavePageAsync()
        {
            // With no callback set, Save only retakes the snapshot. If PersistAsync throws, the
            // exception leaves this method before the snapshot and toast, so the page stays dirty.
            if (PersistAsync is not null)
                await PersistAsync();
            TakeSnapshot();
            ShowSuccessToast(_loc.GetString("status.settingsSaved"));
            OnPropertyChanged(nameof(IsDirty));
        }

        [RelayCommand]
        private async Task CancelPageAsync()
        {
            // A clean page has nothing to revert, so neither the confirmation prompt nor the toast
            // appears.
            if (!IsDirty) return;
            if (ConfirmDiscardAction is not null)
            {
                var confirmed = await ConfirmDiscardAction();
                if (!confirmed) return;
            }
            RevertToSnapshot();
            ShowToast(_loc.GetString("status.changesReverted"), ToastSeverity.Info);
        }

        /// <summary>
        /// Strictly greater than 60: a value of 60 hides the warning and 61 shows it.
        /// </summary>
        public bool IsLocalAsrMaxAudioSecondsWarningVisible => AsrMaxAudioSeconds > 60;

        /// <summary>
        /// The selected ASR model ID (e.g., "whisper-base", "parakeet-v3"). Null for legacy Whisper sizes.
        /// </summary>
        public string? SelectedAsrModelStringId { get; private set; }

        /// <summary>
        /// Resolves the settings service from the static App.Services container rather than through
        /// the constructor. If it is absent, tier changes are not tracked live, and
        /// RebuildAvailableAsrModelsAsync keeps whatever tier flags it last computed.
        /// </summary>
        public WhisperModelSettingsViewModel(
            IWhisperModelManager modelManager,
            IAsrModelManager asrModelManager,
            ISecureCredentialStore credentialStore,
            IAiProviderService aiProviderService,
            ILocalizationService localizationService,
            ILogger<WhisperModelSettingsViewModel> logger)
        {
            _modelManager = modelManager;
            _asrModelManager = asrModelManager;
            _credentialStore = credentialStore;
            _aiProviderService = aiProviderService;
            _loc = localizationService;
            _logger = logger;

            // Recompute Pro/Trial indicators when the platform account settings change so the
            // download lock updates live. A tier change evicts the platform-model catalog cache
            // before the picker is rebuilt.
            var settingsService = App.Services?.GetService<ISettingsService>();
            if (settingsService != null)
            {
                settingsService.SettingsChanged += (_, e) =>
                {
                    var account = e.Settings.PlatformAccount;
                    // Computed here only to detect a change. RebuildAvailableAsrModelsAsync
                    // reloads the account and sets IsProTier and IsTrialPro itself.
                    var isPro = BrasaVik.Core.Account.TierEntitlements.IsProEntitled(account?.Tier, account?.TierSource);
                    var isTrial = BrasaVik.Core.Account.TierEntitlements.IsTrialPro(account?.TierSource);
                    // An unchanged tier, for example another unrelated setting being saved,
                    // triggers no cache eviction and no rebuild.
                    if (IsProTier != isPro || IsTrialPro != isTrial)
                    {
                        if (App.Services?.GetService<PlatformModelCatalogService>() is { } catalog)
                            catalog.InvalidateCache();
                        // The rebuild is posted to the UI dispatcher so the property and
                        // collection updates happen there. The task is discarded, so an exception
                        // thrown by the rebuild is not observed by this handler.
                        Dispatcher.UIThread.Post(
                            () => _ = RebuildAvailableAsrModelsAsync());
                    }
                };
            }
        }

        /// <summary>
        /// Loads models from the View page's loaded configuration.
        /// </summary>
        public void LoadFrom(WhisperModelSize selectedSize, string? selectedAsrModelId = null)
        {
            // Both selection fields are set before the refresh starts because RefreshModelsAsync
            // reads them to decide which card is active. The refresh runs without being awaited.
            SelectedModelSize = selectedSize;
            SelectedAsrModelStringId = selectedAsrModelId;
            _ = RefreshModelsAsync();
        }

        /// <summary>
        /// Loads ASR provider settings from the View page's settings.
        /// </summary>
        public void LoadAsrFrom(AsrProviderSettings settings)
        {
            // Any mode other than CloudApi is shown as local.
            IsCloudMode = settings.Mode == AsrProviderMode.CloudApi;
            AsrApiBaseUrl = settings.ApiBaseUrl;
            AsrModelName = settings.ModelName;
            AsrTimeoutSeconds = settings.TimeoutSeconds;
            AsrLanguage = settings.Language;
            AsrMaxAudioSeconds = settings.MaxAudioSeconds;
        }

        /// <summary>
        /// Loads ASR API key from credential store (async).
        /// </summary>
        public async Task LoadAsrApiKeyAsync()
        {
            // A missing credential becomes an empty string, so validation, dirty tracking and
            // SaveAsrApiKeyAsync all treat "never stored" the same as "blank".
            var key = await _credentialStore.GetCredentialAsync("asr_api_key");
            AsrApiKey = key ?? string.Empty;
        }

        /// <summary>
        /// Saves ASR API key to credential store.
        /// </summary>
        public async Task SaveAsrApiKeyAsync()
        {
            // A blank key deletes the stored credential instead of storing an empty value, so
            // clearing the field removes the key.
            if (!string.IsNullOrEmpty(AsrApiKey))
                await _credentialStore.SetCredentialAsync("asr_api_key", AsrApiKey);
            else
                await _credentialStore.DeleteCredentialAsync("asr_api_key");
        }

        /// <summary>
        /// Gets the current ASR provider settings from the UI controls.
        /// </summary>
        public AsrProviderSettings ToAsrSettings()
        {
            // Builds a fresh settings object from the current fields. The API key is left out and
            // must be saved separately through SaveAsrApiKeyAsync.
            return new AsrProviderSettings
            {
                Mode = IsCloudMode ? AsrProviderMode.CloudApi : AsrProviderMode.Local,
                ApiBaseUrl = AsrApiBaseUrl,
                ModelName = AsrModelName,
                TimeoutSeconds = AsrTimeoutSeconds,
                Language = string.IsNullOrWhiteSpace(AsrLanguage) ? null : AsrLanguage,
                MaxAudioSeconds = AsrMaxAudioSeconds,
            };
        }

        [RelayCommand]
        private void ApplyPreset()
        {
            // Each known preset writes both the URL and the model name. Those setters run the
            // change hooks, so applying a preset marks the page dirty.
            switch (SelectedPresetIndex)
            {
                case 1: // OpenAI
                    AsrApiBaseUrl = "https://api.openai.com/v1";
                    AsrModelName = "gpt-transcribe";
                    break;
                case 2: // Groq
                    AsrApiBaseUrl = "https://api.groq.com/openai/v1";
                    AsrModelName = "whisper-large-v3-turbo";
                    break;
                case 3: // Self-Hosted
                    // The self-hosted preset clears the URL so the user types their own server
                    // address; only the model name is prefilled.
                    AsrApiBaseUrl = "";
                    AsrModelName = "whisper";
                    break;
                default: // Custom
                    // Leave fields as-is so the user can type a custom endpoint
                    break;
            }
        }

        [RelayCommand]
        private Task TestAsrConnectionAsync()
        {
            AsrTestResult = _loc.GetString("status.testing");
            try
            {
                // Only checks that the fields are filled, URL first and then key, and sends no
                // request. With both blank the result names the URL; with both filled it reports
                // the configuration as valid.
                if (string.IsNullOrWhiteSpace(AsrApiBaseUrl))
                {
                    AsrTestResult = _loc.GetString("status.apiUrlRequired");
                    return Task.CompletedTask;
                }
                if (string.IsNullOrWhiteSpace(AsrApiKey))
                {
                    AsrTestResult = _loc.GetString("status.apiKeyRequired");
                    return Task.CompletedTask;
                }
                AsrTestResult = _loc.GetString("status.configValid");
            }
            catch (Exception ex)
            {
                AsrTestResult = _loc.GetString("status.error", ex.Message);
            }
            return Task.CompletedTask;
        }

        [RelayCommand]
        private async Task RefreshModelsAsync()
        {
            try
            {
                // When a platform speech model is active, ASR mode is effectively
                // "cloud" — don't highlight a local Whisper row.
                var settingsService = App.Services?.GetService<ISettingsService>();
                // A non-null active platform speech model id in the stored settings means cloud
                // recognition is in use, so no local card is marked active even when a local size
                // is selected.
                bool platformAsrActive = settingsService != null
                    && (await settingsService.LoadAsync()).ActiveSpeechRecognitionModelId != null;

                var models = await _asrModelManager.GetAllModelsAsync();
                // Builds a new card for every model on each refresh; the old cards are not reused.
                Models = new ObservableCollection<WhisperModelItemViewModel>(
                    models.Select(m =>
                    {
                        var vm = new WhisperModelItemViewModel(m, _asrModelManager, _modelManager, _loc, _logger);
                        // Match by string ASR model ID (for all engine types) or whisper model size (backward compat)
                        vm.IsActive = !IsCloudMode && !platformAsrActive && (SelectedAsrModelStringId != null
                            ? string.Equals(vm.Info.Id, SelectedAsrModelStringId, StringComparison.OrdinalIgnoreCase)
                            : (vm.Info.Engine == "whisper" && vm.WhisperSize == SelectedModelSize));
                        // Any model tier other than "free", including null, is locked unless the
                        // account is Pro or on a trial. The same rule is reapplied to existing
                        // cards in RebuildAvailableAsrModelsAsync.
                        vm.IsDownloadLocked = !IsProTier && !IsTrialPro && m.Tier != "free";
                        // Surface the cached GPU capability so the card can badge GPU models on a
                        // machine that can't run them.
                        vm.IsGpuAccelerationUnavailable = IsGpuAccelerationUnavailable;
                        // These two events link each card back to this page: activation re-targets
                        // the selection, and a finished download may suggest the GPU runtime.
                        vm.ActivateRequested += OnModelActivateRequested;
                        vm.DownloadCompleted += OnModelDownloadCompleted;
                        return vm;
                    }));

                // Probe GPU capability once so the GPU dictation knob reflects reality.
                await EnsureGpuCapabilityProbedAsync();
            }
            catch (Exception ex)
            {
                // A failure before the assignment leaves the previous Models collection in place.
                // The GPU probe is skipped for this refresh and runs on the next successful one.
                _logger.LogError(ex, "Failed to load ASR models");
                ShowErrorToast(_loc.GetString("status.failedToLoadModels"));
            }
        }

        /// <summary>
        /// One-time GPU-capability probe. Hides the GPU knob when no acceleration is available.
        /// No-op after the first call; resets <see cref="_gpuProbeStarted"/> on failure so a later
        /// refresh can retry. The detection itself runs on the threadpool.
        /// </summary>
        public async Task EnsureGpuCapabilityProbedAsync()
        {
            // Later calls return at once once a probe has started or succeeded; only the catch
            // block below re-arms it.
            if (_gpuProbeStarted) return;
            _gpuProbeStarted = true;

            try
            {
                // Detection runs on the thread pool; the flag is set after the await resumes.
                var usable = await Task.Run(DetectGpuAcceleration);
                IsGpuAccelerationUnavailable = !usable;
                // The provisioner's state is read only after detection succeeds; if this call
                // throws, the catch below treats it like a failed detection and re-arms the probe.
                await RefreshGpuRuntimeStateAsync();
            }
            catch (Exception ex)
            {
                // Transient detection failure: assume acceleration is usable so the knob stays
                // visible, and clear the flag so the next page load retries rather than pinning it.
                _logger.LogDebug(ex, "GPU capability probe failed; will retry and assume acceleration for now");
                _gpuProbeStarted = false;
                IsGpuAccelerationUnavailable = false;
            }
        }

        /// <summary>
        /// Whether on-device GPU acceleration is expected to be usable on this machine.
        /// </summary>
        private static bool DetectGpuAcceleration()
        {
            // macOS is always treated as accelerated, with no further check.
            if (OperatingSystem.IsMacOS()) return true;

            // Linux defers wholly to the shared capability check. Any OS that is not macOS, Linux
            // or Windows falls through to false below.
            if (OperatingSystem.IsLinux())
                return BrasaVik.Abstractions.Audio.LinuxGpuCapabilities.CanGpuAccelerate();

            // Windows: an NVIDIA driver or a loadable CUDA runtime makes acceleration usable.
            return OperatingSystem.IsWindows()
                && (BrasaVik.Core.Asr.WhisperNativeLoader.HasNvidiaDriver()
                    || BrasaVik.Core.Asr.WhisperNativeLoader.CanLoadCudaRuntime());
        }

        /// <summary>
        /// Raised by a card after its own download finishes; sender must be the card, or the event
        /// is ignored.
        /// </summary>
        private void OnModelDownloadCompleted(object? sender, EventArgs e)
        {
            // A model just became available — suggest the GPU runtime (whisper only).
            if (sender is WhisperModelItemViewModel vm)
                MaybeSuggestGpuRuntime(vm.Info.Engine);
        }

        private void MaybeSuggestGpuRuntime(string? engine)
        {
            // The engine name is compared ignoring case; a null engine or any non-Whisper engine
            // never triggers the suggestion.
            if (!string.Equals(engine, "whisper", StringComparison.OrdinalIgnoreCase)) return;
            // This method only ever sets the suggestion. It is cleared by dismissal or by
            // RefreshGpuRuntimeStateAsync when the runtime stops being downloadable.
            if (IsGpuRuntimeDownloadable) IsGpuRuntimeSuggested = true;
        }

        [RelayCommand]
        private void DismissGpuRuntimeSuggestion()
        {
            IsGpuRuntimeSuggested = false;
        }

        private async Task RefreshGpuRuntimeStateAsync()
        {
            // A missing provisioner, or one that reports itself unsupported, hides both the
            // installed state and the download button.
            var provisioner = App.Services?.GetService<IGpuRuntimeProvisioner>();
            if (provisioner is null || !provisioner.IsSupported)
            {
                IsGpuRuntimeInstalled = false;
                IsGpuRuntimeDownloadable = false;
                return;
            }

            // Both checks run together on the thread pool and come back as a tuple.
            var (installed, hardwareCapable) = await Task.Run(() =>
                (provisioner.IsInstalled(), provisioner.IsHardwareCapable()));
            IsGpuRuntimeInstalled = installed;

            // Downloadable only when the runtime is missing and the hardware can use it.
            // Installed, or not capable, hides the button.
            IsGpuRuntimeDownloadable = !installed && hardwareCapable;
            // Empty when the provisioner offers no download descriptor.
            GpuRuntimeSize = provisioner.GetDownloadDescriptor()?.DisplaySize ?? string.Empty;
            // Drops any pending suggestion once the runtime can no longer be downloaded, for
            // example right after installing it.
            if (!IsGpuRuntimeDownloadable) IsGpuRuntimeSuggested = false;
        }

        [RelayCommand]
        private async Task DownloadGpuRuntimeAsync()
        {
            var provisioner = App.Services?.GetService<IGpuRuntimeProvisioner>();
            // Silently does nothing when no provisioner is registered or a download is already
            // running.
            if (provisioner is null || IsDownloadingGpuRuntime) return;

            IsDownloadingGpuRuntime = true;
            // Clears the previous attempt's error and progress before starting.
            GpuRuntimeError = string.Empty;
            GpuRuntimeProgress = 0;

            try
            {
                // Each report is posted to the UI dispatcher and scaled to percent, so progress
                // lands on the UI thread.
                var progress = new Progress<GpuRuntimeDownloadProgress>(p =>
                    Dispatcher.UIThread.Post(() => GpuRuntimeProgress = p.Fraction * 100));

                await provisioner.EnsureInstalledAsync(progress);
                // Re-reads the installed state so the download button hides after a successful
                // install.
                await RefreshGpuRuntimeStateAsync();

                // If a backend was already loaded, the new DLLs can't take effect until restart —
                // tell the user instead of recomputing state that pretends it's live.
                IsGpuRestartRequired = WhisperEngine.LoadedLibrary is not null && !WhisperEngine.IsGpuActive;
                // Cases: a backend already loaded without GPU asks for a restart; one already
                // running on GPU needs nothing; no backend loaded clears the restart flag and
                // unloads the resident Whisper model so its next load uses the new runtime.
                if (WhisperEngine.LoadedLibrary is null)
                {
                    // No backend loaded yet: unload any resident ASR model so the next load
                    // picks up the new runtime.
                    var lifecycle = App.Services?.GetService<BrasaVik.Abstractions.Services.IModelLifecycleManager>();
                    if (lifecycle is not null)
                        await lifecycle.UnloadAsync(BrasaVik.Abstractions.Services.ManagedModelKind.Whisper);
                }
                _logger.LogInformation("GPU runtime installed (restart required: {Restart}, backend already loaded: {Loaded})",
                    IsGpuRestartRequired, WhisperEngine.LoadedLibrary ?? "none");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download the GPU runtime");
                // Only the localized message is shown on the page; the exception details go to the
                // log.
                GpuRuntimeError = _loc.GetString("settings.onDeviceModels.gpuRuntime.failed");
            }
            finally
            {
                IsDownloadingGpuRuntime = false;
            }
        }

        private void OnModelActivateRequested(object? sender, EventArgs e)
        {
            // Adopt the item's model id, then mirror a legacy Whisper size into SelectedModelSize for
            // any consumers still keyed by size. Non-Whisper models have no corresponding size preset.
            if (sender is not WhisperModelItemViewModel vm) return;
            // Adopts the card's string id first, so the loop below and later refreshes match by
            // id.
            SelectedAsrModelStringId = vm.Info.Id;
            if (vm.Info.Engine == "whisper")
                SelectedModelSize = vm.WhisperSize;
            // Leaves exactly the cards whose Id equals the chosen id, ignoring case, marked
            // active. IsCloudMode is not changed here.
            foreach (var m in Models)
                m.IsActive = string.Equals(m.Info.Id, SelectedAsrModelStringId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the providers that expose ASR models.
        /// </summary>
        public async Task LoadProvidersAsync()
        {
            try
            {
                // Unlike step 3 of the picker rebuild, this list includes the built-in provider
                // whenever it has speech models.
                var allProviders = await _aiProviderService.GetAllProvidersAsync();
                var providerVms = new ObservableCollection<CustomProviderItemViewModel>();

                foreach (var provider in allProviders)
                {
                    // Load models for this provider and filter to ASR models
                    var allModels = await _aiProviderService.GetModelsAsync(provider.Id);
                    var asrModels = allModels.Where(m => m.Capabilities.HasFlag(ModelCapability.SpeechRecognition)).ToList();

                    // Providers with no speech recognition model get no card on this page.
                    if (asrModels.Count == 0) continue; // Skip providers with no ASR models

                    // The factory wires the card's save, delete and cancel events to this page's
                    // handlers.
                    var vm = CreateProviderItemViewModel();
                    vm.LoadFrom(provider, asrModels);

                    // Load API key
                    var apiKey = await _aiProviderService.GetApiKeyAsync(provider.Id);
                    vm.ApiKey = apiKey ?? string.Empty;

                    providerVms.Add(vm);
                }

                // Swapped in as one new collection, then the picker is rebuilt so its BYOK section
                // matches.
                CustomProviders = providerVms;
                await RebuildAvailableAsrModelsAsync();
            }
            catch (Exception ex)
            {
                // An error from any provider aborts the whole load, and CustomProviders keeps its
                // previous value.
                _logger.LogError(ex, "Failed to load ASR providers");
                ShowErrorToast(_loc.GetString("status.failedToLoadModels"));
            }
        }

        /// <summary>
        /// Rebuilds the flat list of all ASR models for the Model picker:
        /// platform audio models, on-device models and BYOK provider models.
        /// </summary>
        public async Task RebuildAvailableAsrModelsAsync()
        {
            // Reloads the tier first and relocks the existing cards, so lock state is current even
            // when this runs alone, as it does after a tier change.
            var settingsService = App.Services?.GetService<ISettingsService>();
            if (settingsService is not null)
            {
                var account = settingsService.LoadSync().PlatformAccount;
                IsProTier = TierEntitlements.IsProEntitled(account?.Tier, account?.TierSource);
                IsTrialPro = TierEntitlements.IsTrialPro(account?.TierSource);
                foreach (var m in Models)
                    m.IsDownloadLocked = !IsProTier && !IsTrialPro && m.Info.Tier != "free";
            }

            // Filled in section order (platform, on-device, BYOK) and assigned once at the end, so
            // the picker sees a single list swap in that order.
            var items = new ObservableCollection<ModelPickerItem>();

            // 1. Platform cloud audio models
            var platformCatalog = App.Services?.GetService<PlatformModelCatalogService>();
            if (platformCatalog is not null)
            {
                try
                {
                    // A failure anywhere in this section is logged at debug level and the section
                    // is skipped; the other two sections still build.
                    var apiModels = await platformCatalog.FetchAudioModelsAsync();
                    // The log counts only models marked available, but every fetched model,
                    // available or not, becomes a picker item.
                    _logger.LogInformation("Picker: fetched {Count} audio models from platform API", apiModels.Count(m => m.IsAvailable));
                    var builtIn = await _aiProviderService.GetBuiltInProviderAsync();
                    // Reuses the built-in provider's stored row id when its ModelId matches the
                    // catalog id; otherwise an id is derived from the catalog id.
                    var platformDbModels = builtIn is not null
                        ? await _aiProviderService.GetModelsAsync(builtIn.Id)
                        : Array.Empty<AiModel>();

                    foreach (var pm in apiModels)
                    {
                        var dbModel = platformDbModels.FirstOrDefault(db => db.ModelId == pm.Id);
                        var id = dbModel?.Id ?? OnDeviceModelId.ForPlatform(pm.Id);
                        // Models of type "audio_refine" or "both", ignoring case, are flagged as
                        // supporting refinement.
                        var isAudioRefine = pm.Type.Equals("audio_refine", StringComparison.OrdinalIgnoreCase)
                            || pm.Type.Equals("both", StringComparison.OrdinalIgnoreCase);
                        items.Add(new ModelPickerItem(
                            id,
                            pm.DisplayName,
                            pm.Provider,
                            IsLocal: false,
                            ModelCategory.Cloud,
                            IsDownloaded: true,
                            SpeedRating: pm.Metadata?.SpeedRating ?? 0,
                            AccuracyRating: pm.Metadata?.AccuracyRating ?? 0,
                            Creator: pm.Creator,
                            SupportsRefinement: isAudioRefine,
                            Tier: pm.Tier,
                            IsAvailable: pm.IsAvailable));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not fetch platform audio models from API");
                }
            }

            // 2. On-device ASR models
            _whisperSizeToDisplayName.Clear();
            // The map was cleared just above, so a failure here leaves it empty and on-device
            // picks cannot be mapped until the next successful rebuild.
            try
            {
                var models = await _asrModelManager.GetAllModelsAsync();
                // Ordered largest first by size in bytes.
                foreach (var m in models.OrderByDescending(m => m.SizeBytes))
                {
                    var rawName = m.DisplayName;
                    // Example: a raw name "Large v3 — Recommended" becomes "Large v3", and
                    // isRecommended is true because the raw name contains "Recommended".
                    var displayName = CleanModelName(rawName);
                    var isRecommended = rawName.Contains("Recommended", StringComparison.OrdinalIgnoreCase);
                    _whisperSizeToDisplayName[m.Id] = displayName;

                    // Known engines get a fixed group label; any other engine string is used as
                    // the label unchanged.
                    var creator = m.Engine == "whisper" ? "Whisper"
                                : m.Engine == "parakeet" ? "Parakeet"
                                : m.Engine == "qwen3-asr" ? "Qwen"
                                : m.Engine;

                    // Every on-device engine, not only Whisper, gets its id from ForWhisper.
                    // FindActiveLocalAsrModel and OnActiveAsrModelChanged derive ids the same way,
                    // so all three must keep matching.
                    items.Add(new ModelPickerItem(
                        OnDeviceModelId.ForWhisper(m.Id),
                        displayName,
                        GroupName: creator,
                        IsLocal: true,
                        Category: ModelCategory.OnDevice,
                        IsDownloaded: m.IsDownloaded,
                        SizeDisplay: FormatBytes(m.SizeBytes),
                        HintText: isRecommended ? _loc.GetString("settings.modelSelector.recommended") : null,
                        SpeedRating: m.Speed,
                        AccuracyRating: m.Accuracy,
                        Tier: m.Tier,
                        IsAvailable: true));
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not load on-device ASR models for picker");
            }

            // 3. BYOK ASR providers
            var allProviders = await _aiProviderService.GetAllProvidersAsync();
            // Built-in providers are excluded here. This section has no try block, so an error
            // propagates to the caller and AvailableAsrModels is not replaced.
            foreach (var provider in allProviders.Where(p => !p.IsBuiltIn))
            {
                var allModels = await _aiProviderService.GetModelsAsync(provider.Id);
                foreach (var m in allModels.Where(m => m.Capabilities.HasFlag(ModelCapability.SpeechRecognition)))
                {
                    items.Add(new ModelPickerItem(
                        m.Id, m.DisplayName, provider.Name,
                        IsLocal: false, Category: ModelCategory.Byok, IsDownloaded: true));
                }
            }

            _logger.LogInformation("Rebuilt ASR model picker: {Count} items", items.Count);
            // Replacing the list can drop the item ActiveAsrModel points to; the selection itself
            // is left unchanged.
            AvailableAsrModels = items;
        }

        private static string FormatBytes(long bytes)
        {
            // Uses decimal gigabytes and the current culture: 1_500_000_000 bytes shows as "1.50
            // GB", and 75_000_000 as "0.08 GB".
            double gb = bytes / 1_000_000_000.0;
            return $"{gb:F2} GB";
        }

        private static string CleanModelName(string name)
        {
            // Both markers are cut only when found after position 0, so a name starting with a
            // marker is kept whole. Example: "Small (quantized 8-bit)" becomes "Small".
            var idx = name.IndexOf("(quantized", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) name = name[..idx].TrimEnd();
            idx = name.IndexOf("— Recommended", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) name = name[..idx].TrimEnd();
            return name;
        }

        /// <summary>
        /// Finds the active local ASR model in the picker by matching against SelectedModelSize.
        /// Used by the View page on Cancel to revert the picker.
        /// </summary>
        public ModelPickerItem? FindActiveLocalAsrModel()
        {
            // Match by SelectedAsrModelStringId first (e.g., "parakeet-v3")
            if (SelectedAsrModelStringId != null)
            {
                // Tries the id-derived picker GUID first, which covers non-Whisper engines such as
                // the one named in the comment above.
                var expectedGuid = OnDeviceModelId.ForWhisper(SelectedAsrModelStringId);
                var match = AvailableAsrModels.FirstOrDefault(m => m.ModelId == expectedGuid);
                if (match != null) return match;
            }
            // Fall back to match by WhisperModelSize (for legacy Whisper sizes)
            var legacyGuid = OnDeviceModelId.ForWhisper(SelectedModelSize.ToString());
            // Legacy fallback: the size enum's name is used as the model id. It returns null when
            // neither id matches, for example before the picker has been built.
            return AvailableAsrModels.FirstOrDefault(m => m.ModelId == legacyGuid);
        }

        [RelayCommand]
        private void AddProvider()
        {
            // Starts in edit mode and marked new, so Save creates it and Cancel removes it instead
            // of updating it.
            var newVm = CreateProviderItemViewModel();
            newVm.IsNew = true;
            newVm.IsEditing = true;
            newVm.DefaultCapability = ModelCapability.SpeechRecognition;  // Default to ASR for this page
            CustomProviders.Add(newVm);
        }

        /// <summary>
        /// Built fresh for each provider card: a mix of localized labels and two fixed strings.
        /// </summary>
        private List<string> BuildAsrPresetOptions() => new()
        {
            _loc.GetString("settings.whisper.custom"),
            _loc.GetString("settings.whisper.openai"),
            _loc.GetString("settings.whisper.groqFastest"),
            "Anthropic",
            _loc.GetString("settings.whisper.azureOpenai"),
            "OpenAI-Compatible",
        };

        private CustomProviderItemViewModel CreateProviderItemViewModel()
        {
            var vm = new CustomProviderItemViewModel
            {
                DefaultCapability = ModelCapability.SpeechRecognition,  // Default capability for ASR providers
                PresetOptions = BuildAsrPresetOptions()  // ASR-specific preset options
            };

            // Each handler casts the sender back to the card, so these events must be raised by
            // the card itself.
            vm.SaveRequested += async (s, _) => await SaveProviderAsync((CustomProviderItemViewModel)s!);
            vm.DeleteRequested += async (s, _) => await DeleteProviderAsync((CustomProviderItemViewModel)s!);
            vm.CancelRequested += (s, _) => CancelProvider((CustomProviderItemViewModel)s!);

            return vm;
        }

        private async Task SaveProviderAsync(CustomProviderItemViewModel vm)
        {
            try
            {
                // The timestamp is set here on every save, whether the provider is new or
                // existing.
                var provider = vm.ToProvider();
                provider.UpdatedAtUtc = DateTime.UtcNow;

                // Create or update provider
                if (vm.IsNew)
                {
                    await _aiProviderService.CreateProviderAsync(provider);
                    // IsNew is cleared only after the create succeeds, so a failed save keeps the
                    // card new and the next save tries to create it again.
                    vm.IsNew = false;
                }
                else
                {
                    await _aiProviderService.UpdateProviderAsync(provider);
                }

                // Save API key
                if (!string.IsNullOrEmpty(vm.ApiKey))
                {
                    // A blank key leaves any stored key as it is; unlike SaveAsrApiKeyAsync,
                    // nothing is deleted.
                    await _aiProviderService.SaveApiKeyAsync(provider.Id, vm.ApiKey);
                }

                // Sync models: delete removed ones, create/update the rest
                var existingModels = await _aiProviderService.GetModelsAsync(provider.Id);
                // Lines still marked new are excluded because they have no stored row yet, so only
                // saved lines protect rows from deletion.
                var currentIds = vm.Models
                    .Where(m => !m.IsNew)
                    .Select(m => m.Id)
                    .ToHashSet();

                foreach (var existing in existingModels)
                {
                    // Stored rows with no matching saved line were removed in the editor and are
                    // deleted here.
                    if (!currentIds.Contains(existing.Id))
                        await _aiProviderService.DeleteModelAsync(existing.Id);
                }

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
                        MaxAudioSeconds = lineItem.MaxAudioSeconds,
                    };

                    // Three cases: a new line is created; an existing row is updated only when a
                    // compared field differs; a saved line with no stored row is neither created
                    // nor updated.
                    if (lineItem.IsNew)
                    {
                        await _aiProviderService.CreateModelAsync(model);
                        lineItem.IsNew = false;
                    }
                    else if (existingById.TryGetValue(model.Id, out var existing))
                    {
                        // Only push the row when its persisted fields changed — otherwise a
                        // page-wide Save rewrites every model row and bumps UpdatedAt.
                        if (existing.ModelId != model.ModelId ||
                            existing.DisplayName != model.DisplayName ||
                            existing.Capabilities != model.Capabilities ||
                            existing.Temperature != model.Temperature ||
                            existing.MaxAudioSeconds != model.MaxAudioSeconds)
                        {
                            await _aiProviderService.UpdateModelAsync(model);
                        }
                    }
                }

                // Edit mode ends only when every step succeeded. On an exception the card stays in
                // edit mode with the error shown in its TestResult.
                vm.IsEditing = false;
                await RebuildAvailableAsrModelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save provider {ProviderId}", vm.Id);
                vm.TestResult = _loc.GetString("status.error", ex.Message);
            }
        }

        private async Task DeleteProviderAsync(CustomProviderItemViewModel vm)
        {
            try
            {
                // A card that was never saved has no stored row, so it is only removed from the
                // list.
                if (!vm.IsNew)
                {
                    await _aiProviderService.DeleteProviderAsync(vm.Id);
                }
                // Removed from the list only after the store delete succeeds, so a failed delete
                // keeps the card visible with its error.
                CustomProviders.Remove(vm);
                await RebuildAvailableAsrModelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete provider {ProviderId}", vm.Id);
                vm.TestResult = _loc.GetString("status.error", ex.Message);
            }
        }

        /// <summary>
        /// Raised by the card's cancel action. It does not restore the card's field values; it only
        /// removes or closes the card.
        /// </summary>
        private void CancelProvider(CustomProviderItemViewModel vm)
        {
            // A provider that was never saved is dropped; an existing one just leaves edit mode.
            if (vm.IsNew)
            {
                CustomProviders.Remove(vm);
                return;
            }
            vm.IsEditing = false;
        }

        /// <summary>
        /// Handles a model download request from the ModelSelectorFlyout ItemDownloadRequested event.
        /// Downloads the ASR model for on-device engines (Whisper, Parakeet, Qwen),
        /// then signals the caller via the Completion TCS.
        /// </summary>
        public async Task HandleModelDownloadAsync(ModelDownloadEventArgs e)
        {
            try
            {
                var allModels = await _asrModelManager.GetAllModelsAsync();
                // Matches by display name because the picker item carries only a cleaned name.
                // This works only while picker names come from the same CleanModelName call.
                var info = allModels.FirstOrDefault(m => CleanModelName(m.DisplayName) == e.Model.DisplayName);

                if (info is null)
                {
                    _logger.LogWarning("Could not find ASR model matching {DisplayName}", e.Model.DisplayName);
                    // An unknown model completes the flyout with false, while a failed download
                    // completes it with the exception.
                    e.Completion.TrySetResult(false);
                    return;
                }

                // The flyout's progress reporter is passed straight through to the manager.
                await _asrModelManager.DownloadModelAsync(info.Id, e.Progress);

                // Only ids that parse as a Whisper size are activated here; other engines are
                // downloaded, and the picker and cards are refreshed without changing the
                // selection.
                if (Enum.TryParse<WhisperModelSize>(info.Id, ignoreCase: true, out var size))
                {
                    SelectedModelSize = size;
                    SelectedAsrModelStringId = info.Id;
                    foreach (var m in Models)
                        m.IsActive = m.WhisperSize == size;
                }

                // The picker is rebuilt before the cards so both show the new downloaded state.
                // RefreshModelsAsync then recomputes IsActive from the selection just set.
                await RebuildAvailableAsrModelsAsync();
                await RefreshModelsAsync();
                MaybeSuggestGpuRuntime(info.Engine);
                _logger.LogInformation("Downloaded and activated ASR model {ModelId}", info.Id);
                // Completes the flyout's task only after the lists are refreshed, so the flyout
                // closes on current data.
                e.Completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download ASR model {Model}", e.Model.DisplayName);
                e.Completion.TrySetException(ex);
            }
        }

        /// <summary>
        /// Each change hook below raises IsDirty so the Save and Cancel state updates with every
        /// edit.
        /// </summary>
        partial void OnSelectedModelSizeChanged(WhisperModelSize value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnUseGpuForDictationChanged(bool value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        /// <summary>
        /// The probe can finish after the cards are built, so each card is updated as the value
        /// changes; cards built later copy it in RefreshModelsAsync.
        /// </summary>
        partial void OnIsGpuAccelerationUnavailableChanged(bool value)
        {
            // Cascade to all model cards so the GPU badge appears/disappears live with probe timing.
            foreach (var model in Models)
                model.IsGpuAccelerationUnavailable = value;
        }

        partial void OnIsCloudModeChanged(bool value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnAsrApiBaseUrlChanged(string value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnAsrModelNameChanged(string value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnAsrApiKeyChanged(string value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnAsrTimeoutSecondsChanged(int value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnAsrLanguageChanged(string? value)
        {
            OnPropertyChanged(nameof(IsDirty));
        }

        partial void OnAsrMaxAudioSecondsChanged(int value)
        {
            OnPropertyChanged(nameof(IsDirty));
            // The warning depends only on this field, so it is refreshed here too.
            OnPropertyChanged(nameof(IsLocalAsrMaxAudioSecondsWarningVisible));
        }

        partial void OnActiveAsrModelChanged(ModelPickerItem? value)
        {
            OnPropertyChanged(nameof(IsDirty));
            // An on-device pick is turned back into a model id through the name map, which holds
            // only ids from the latest successful rebuild.
            if (value?.Category == ModelCategory.OnDevice && value.ModelId is { } id)
            {
                // Find matching Whisper model size
                var match = _whisperSizeToDisplayName.FirstOrDefault(kvp =>
                    OnDeviceModelId.ForWhisper(kvp.Key) == id).Key;
                if (match != null)
                {
                    SelectedAsrModelStringId = match;
                    if (Enum.TryParse<WhisperModelSize>(match, ignoreCase: true, out var size))
                        SelectedModelSize = size;
                }
                // Local mode is chosen even when no id was found, so an unmapped on-device pick
                // still switches away from cloud.
                IsCloudMode = false;
            }
            else if (value != null)
            {
                // Any non-on-device pick, platform or BYOK, clears the local id and switches to
                // cloud. A null pick changes neither.
                SelectedAsrModelStringId = null;
                IsCloudMode = true;
            }
        }

        /// <summary>
        /// A value type holding the last saved page state. Before the first TakeSnapshot it is the
        /// default instance, with null strings, zeros and false.
        /// </summary>
        private record struct WhisperSnapshot(
            WhisperModelSize SelectedModelSize, bool IsCloudMode, string AsrApiBaseUrl, string AsrModelName,
            string AsrApiKey, int AsrTimeoutSeconds, string AsrLanguage, int AsrMaxAudioSeconds,
            Guid? ActiveAsrModelId, bool UseGpuForDictation);
    }
}
