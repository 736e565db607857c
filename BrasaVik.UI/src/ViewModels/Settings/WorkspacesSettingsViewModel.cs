/*
 * Backs the workspaces settings page, which has a grid of all workspaces and a detail editor for
 * the one in SelectedWorkspace. LoadFrom restores the page-level options, and LoadWorkspacesAsync
 * loads the workspace list and then the model picker options. Selecting a workspace syncs the
 * language and model pickers, then loads its entries in the background and takes the
 * dirty-tracking snapshot. Each command writes its change straight to the workspace service and
 * then updates the item view models, so the screen matches what is stored without a reload.
 * Dialogs, clipboard access, scrolling and persistence go through delegates that the host view
 * sets. Sync pushes from the service reload the list on the UI thread unless the open workspace
 * has unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Shared.Sync;
using BrasaVik.Core.Account;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Services;
using BrasaVik.Core.Sync;
using BrasaVik.Core.ViewModels;
using BrasaVik.Core.Workspaces;
using BrasaVik.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class WorkspacesSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly IWorkspaceService _workspaceService;
    private readonly IWorkspaceContentExtractor _contentExtractor;
    private readonly ILogger<WorkspacesSettingsViewModel> _logger;
    private readonly ILocalizationService _loc;
    private readonly IAiProviderService _aiProviderService;
    private readonly IWhisperModelManager _whisperModelManager;
    private readonly ILocalModelManager _localModelManager;
    private readonly ISyncedSettingsStore _syncedSettingsStore;

    // ─────────────────────────────────────────────
    // Pinned Workspace
    // ─────────────────────────────────────────────
    [ObservableProperty] private Guid? _pinnedWorkspaceId;
    /// <summary>
    /// Display name of the pinned workspace. ResolvePinnedName fills it after a load, and the pin,
    /// delete and save paths keep it current.
    /// </summary>
    [ObservableProperty] private string? _pinnedWorkspaceName;

    /// <summary>
    /// The toolkit generates ToggleDetailExpandedCommand from this method.
    /// OnSelectedWorkspaceChanged resets the flag to false, so each workspace opens with the detail
    /// section collapsed.
    /// </summary>
    [RelayCommand]
    private void ToggleDetailExpanded()
    {
        IsDetailExpanded = !IsDetailExpanded;
    }

    // ─────────────────────────────────────────────
    // Workspace List
    // ─────────────────────────────────────────────
    public ObservableCollection<WorkspaceItemViewModel> Workspaces { get; } = new();

    // ─────────────────────────────────────────────
    // Master-Detail Navigation
    // ─────────────────────────────────────────────
    [ObservableProperty] private bool _isDetailExpanded;
    /// <summary>
    /// Cleared each time a workspace is selected, so the global-layer section always starts
    /// collapsed in the detail view.
    /// </summary>
    [ObservableProperty] private bool _isGlobalLayerExpanded;
    [ObservableProperty] private WorkspaceItemViewModel? _selectedWorkspace;

    /// <summary>
    /// These flags are computed and raise no notifications of their own. OnSelectedWorkspaceChanged
    /// raises them by name, and the CollectionChanged handler in the constructor raises
    /// HasWorkspaces.
    /// </summary>
    public bool IsDetailMode => SelectedWorkspace is not null;
    public bool IsGridMode => !IsDetailMode;
    public bool HasWorkspaces => Workspaces.Count > 0;

    /// <summary>
    /// Builds a new list on every read and holds every workspace except the selected one. With
    /// nothing selected the lambda fails for every item, so the list is empty.
    /// </summary>
    public IReadOnlyList<WorkspaceItemViewModel> OtherWorkspaces =>
        Workspaces.Where(w => SelectedWorkspace is not null && w.Id != SelectedWorkspace.Id).ToList();

    // ─────────────────────────────────────────────
    // Language & Model Pickers
    // ─────────────────────────────────────────────
    [ObservableProperty] private LanguagePickerItem? _selectedWorkspaceLanguage;

    /// <summary>
    /// Built once in the constructor. Index 0 is always LanguagePickerItem.Auto, and
    /// OnSelectedWorkspaceChanged uses that slot as its fallback.
    /// </summary>
    public IReadOnlyList<LanguagePickerItem> WorkspaceLanguageOptions { get; }

    /// <summary>
    /// Built lazily on the first read and then reused. CreateEntryViewModel hands this same list to
    /// every entry view model, so its localized names are fixed at the first access.
    /// </summary>
    private IReadOnlyList<CategoryPickerItem>? _entryCategoryItems;
    public IReadOnlyList<CategoryPickerItem> EntryCategoryItems =>
        _entryCategoryItems ??= BuildEntryCategoryItems();

    /// <summary>
    /// Cached after the first read, like EntryCategoryItems. It groups the preset library by
    /// category for the add-preset menu.
    /// </summary>
    private IReadOnlyList<CategoryPresetItem>? _categoryPresetMenuItems;
    public IReadOnlyList<CategoryPresetItem> CategoryPresetMenuItems =>
        _categoryPresetMenuItems ??= BuildCategoryPresetMenuItems();

    // ─────────────────────────────────────────────
    // Model Pickers
    // ─────────────────────────────────────────────
    [ObservableProperty] private bool _isProTier;
    /// <summary>
    /// LoadModelOptionsAsync sets this and IsProTier from the stored platform account. If no
    /// ISettingsService is registered, both keep their earlier values.
    /// </summary>
    [ObservableProperty] private bool _isTrialPro;
    [ObservableProperty] private ModelPickerItem? _selectedAsrModel;
    [ObservableProperty] private ModelPickerItem? _selectedTextModel;

    /// <summary>
    /// Refilled in place by LoadModelOptionsAsync. TextModelOptions below is replaced as a whole
    /// collection instead, so its change arrives as one property notification.
    /// </summary>
    public ObservableCollection<ModelPickerItem> AsrModelOptions { get; } = new();

    [ObservableProperty]
    private ObservableCollection<ModelPickerItem> _textModelOptions = new();

    // ─────────────────────────────────────────────
    // Workspaces settings (smart injection + max chars)
    // ─────────────────────────────────────────────
    [ObservableProperty] private bool _smartInjectionEnabled = true;
    /// <summary>
    /// These defaults apply only until LoadFrom copies in the stored values. A change to either one
    /// starts AutoPersistAsync through the partial hooks below.
    /// </summary>
    [ObservableProperty] private int _maxContentCharacters = 40000;

    // ─────────────────────────────────────────────
    // Collapsible Card Expand/Collapse
    // ─────────────────────────────────────────────
    [ObservableProperty] private bool _isSpeechExpanded = true;
    /// <summary>
    /// UI expand state of the speech and AI cards. It is never persisted or reset here.
    /// </summary>
    [ObservableProperty] private bool _isAiExpanded = true;

    /// <summary>
    /// The workspace cap for accounts that are neither Pro-entitled nor on a Pro trial. With 5
    /// workspaces already loaded, CreateWorkspaceAsync refuses a sixth.
    /// </summary>
    private const int FreeWorkspaceLimit = 5;

    /// <summary>
    /// Hooks that the host view sets. When a hook is null, its step is skipped rather than blocked.
    /// A missing ConfirmAction deletes without asking, a missing ConfirmDiscardAction reverts
    /// without asking, a missing ShowTagConflictAsync saves despite conflicts, and a missing
    /// ShowWizardAsync creates a workspace with a numbered default name.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmAction { get; set; }
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }
    public Func<Task>? AutoPersistAsync { get; set; }
    public Func<Task<string?>>? GetClipboardText { get; set; }
    public Action? ScrollToEntriesAction { get; set; }
    public Action? ScrollToTopAction { get; set; }
    public Func<List<(string Tag, string ConflictingWorkspaceName)>, Task<TagConflictResolution>>? ShowTagConflictAsync { get; set; }
    public Func<Task<WorkspaceWizardResult?>>? ShowWizardAsync { get; set; }

    /// <summary>
    /// Shared vocabulary from the synced settings store. It is handed to each item view model so
    /// their counters include it, and it stays empty if the load fails.
    /// </summary>
    private IReadOnlyList<VocabEntry> _globalVocabulary = Array.Empty<VocabEntry>();

    /// <summary>
    /// Dependencies come from the container. The constructor also subscribes to WorkspacesChanged,
    /// which keeps this instance reachable from the service until Dispose removes the handler.
    /// </summary>
    public WorkspacesSettingsViewModel(
        IWorkspaceService workspaceService,
        IWorkspaceContentExtractor contentExtractor,
        ILogger<WorkspacesSettingsViewModel> logger,
        ILocalizationService localizationService,
        IAiProviderService aiProviderService,
        IWhisperModelManager whisperModelManager,
        ILocalModelManager localModelManager,
        ISyncedSettingsStore syncedSettingsStore)
    {
        _workspaceService = workspaceService;
        _loc = localizationService;
        _contentExtractor = contentExtractor;
        _logger = logger;
        _aiProviderService = aiProviderService;
        _whisperModelManager = whisperModelManager;
        _localModelManager = localModelManager;
        _syncedSettingsStore = syncedSettingsStore;

        // Static assignment, so every WorkspaceItemViewModel uses the localizer from the most
        // recently built settings view model.
        WorkspaceItemViewModel.Loc = localizationService;

        // Raises HasWorkspaces on every add, remove, move or clear, because the computed property
        // cannot notify by itself.
        Workspaces.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasWorkspaces));

        _workspaceService.WorkspacesChanged += OnWorkspacesChangedFromSync;

        // Language options
        var languages = new List<LanguagePickerItem> { LanguagePickerItem.Auto };
        // Sorts by the dictionary value, not the code, ignoring case, and puts Auto ahead of the
        // sorted list. For example, entries valued "german" and "English" come out as Auto,
        // English, german.
        foreach (var kv in LanguagePickerItem.KnownLanguages.OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase))
            languages.Add(LanguagePickerItem.FromCode(kv.Key));
        WorkspaceLanguageOptions = languages;
    }

    /// <summary>
    /// Persistence is fire-and-forget, and the returned task is not awaited. The toolkit runs these
    /// hooks only when the value actually changes, so LoadFrom with equal values does not trigger a
    /// write.
    /// </summary>
    partial void OnSmartInjectionEnabledChanged(bool value) => AutoPersistAsync?.Invoke();

    partial void OnMaxContentCharactersChanged(int value) => AutoPersistAsync?.Invoke();

    /// <summary>
    /// Pinning and unpinning, through TogglePin, wizard creation or deletion, all go through this
    /// setter, so each pin change is persisted.
    /// </summary>
    partial void OnPinnedWorkspaceIdChanged(Guid? value) => AutoPersistAsync?.Invoke();

    /// <summary>
    /// Runs whenever SelectedWorkspace changes. It moves the IsSelected highlight, switches between
    /// grid and detail mode, and for a non-null workspace loads the pickers and entries.
    /// </summary>
    partial void OnSelectedWorkspaceChanged(WorkspaceItemViewModel? oldValue, WorkspaceItemViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;

        // Collapsed on every change, including deselection, so the detail section never stays open
        // across workspaces.
        IsDetailExpanded = false;
        OnPropertyChanged(nameof(IsDetailMode));
        OnPropertyChanged(nameof(IsGridMode));

        // Deselection ends here. The pickers keep their last values, but their change handlers
        // write nothing back while SelectedWorkspace is null.
        if (newValue is null)
            return;

        IsGlobalLayerExpanded = false;
        // Matches the stored code against the options ignoring case. A null code or a code that is
        // not in the list selects Auto at index 0. Setting the property writes the chosen code
        // back through OnSelectedWorkspaceLanguageChanged, so an unknown code is replaced by
        // Auto's code.
        SelectedWorkspaceLanguage = newValue.PreferredLanguage is not null
            ? WorkspaceLanguageOptions.FirstOrDefault(l =>
                  string.Equals(l.Code, newValue.PreferredLanguage, StringComparison.OrdinalIgnoreCase))
              ?? WorkspaceLanguageOptions[0]
            : WorkspaceLanguageOptions[0];

        // Runs before the text-model lookup, so a workspace holding the built-in refinement id
        // ends up on the default entry with refinement switched off.
        NormalizeLegacyBuiltInRefinementSelection(newValue);

        // A stored id that is not in the options falls back to the first entry, the "use global
        // default" item with a null ModelId. That null is then written back into the workspace.
        // Because this happens before the snapshot, the change does not count as an edit.
        SelectedAsrModel = AsrModelOptions.FirstOrDefault(m => m.ModelId == newValue.PreferredAsrModelId)
                           ?? AsrModelOptions.FirstOrDefault();
        SelectedTextModel = TextModelOptions.FirstOrDefault(m => m.ModelId == newValue.PreferredTextModelId)
                            ?? TextModelOptions.FirstOrDefault();

        // The entries load is deliberately not awaited; it takes the dirty-tracking snapshot once the
        // entries are added. It starts after the pickers above wrote back into the workspace, because a
        // load that finishes at once would otherwise snapshot before them and leave the workspace dirty.
        _ = LoadEntriesForWorkspaceAsync(newValue);
    }

    /// <summary>
    /// Writes the picked language into the selected workspace, where dirty tracking can see it. A
    /// null item stores a null code.
    /// </summary>
    partial void OnSelectedWorkspaceLanguageChanged(LanguagePickerItem? value)
    {
        if (SelectedWorkspace is null)
            return;

        SelectedWorkspace.PreferredLanguage = value?.Code;
    }

    /// <summary>
    /// Both model pickers write the chosen id back the same way. The default item stores null,
    /// which means the workspace follows the global setting.
    /// </summary>
    partial void OnSelectedAsrModelChanged(ModelPickerItem? value)
    {
        if (SelectedWorkspace is not null)
            SelectedWorkspace.PreferredAsrModelId = value?.ModelId;
    }

    partial void OnSelectedTextModelChanged(ModelPickerItem? value)
    {
        if (SelectedWorkspace is not null)
            SelectedWorkspace.PreferredTextModelId = value?.ModelId;
    }

    // A text-model selection that points at the built-in refinement sentinel is cleared
    // and AI refinement is switched off for that workspace instead.
    private static void NormalizeLegacyBuiltInRefinementSelection(WorkspaceItemViewModel workspace)
    {
        // Only an exact match with BuiltInRefinement.ModelId is rewritten. Every other id,
        // including null, is left alone.
        if (workspace.PreferredTextModelId != BuiltInRefinement.ModelId)
            return;

        workspace.PreferredTextModelId = null;
        workspace.AiRefinementDisabled = true;
    }

    /// <summary>
    /// Does nothing when the id is not in the loaded list, so it must run after LoadWorkspacesAsync
    /// has filled Workspaces.
    /// </summary>
    public void SelectWorkspaceById(Guid workspaceId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace is not null)
            SelectedWorkspace = workspace;
    }

    // -------------------------------------------------
    // Settings Persistence
    // -------------------------------------------------

    /// <summary>
    /// Loads workspaces settings and pinned workspace state from AppSettings.
    /// Call LoadWorkspacesAsync() separately to load execution data.
    /// </summary>
    public void LoadFrom(AppSettings settings)
    {
        // Each assignment goes through a generated setter, so a changed value also fires
        // AutoPersistAsync if the host has already set it.
        SmartInjectionEnabled = settings.Workspaces.SmartInjectionEnabled;
        MaxContentCharacters = settings.Workspaces.MaxContentCharacters;
        PinnedWorkspaceId = settings.Workspaces.PinnedWorkspaceId;
    }

    /// <summary>
    /// Exports the current Smart Injection settings to a WorkspacesSettings DTO.
    /// </summary>
    public WorkspacesSettings ToSettings()
    {
        return new WorkspacesSettings
        {
            SmartInjectionEnabled = SmartInjectionEnabled,
            MaxContentCharacters = MaxContentCharacters,
            PinnedWorkspaceId = PinnedWorkspaceId
        };
    }

    /// <summary>
    /// Rebuilds the whole list from the service, and afterwards the model options. Any failure,
    /// including one from a custom provider's model query, is logged and shown as one error toast
    /// instead of being thrown.
    /// </summary>
    public async Task LoadWorkspacesAsync()
    {
        try
        {
            // Load global vocabulary first so workspace counters include it
            try
            {
                // Loaded before the item view models are built, so each one receives the
                // vocabulary when it is created. A failure here is logged and the previous value
                // is kept.
                var synced = await _syncedSettingsStore.LoadAsync();
                _globalVocabulary = synced.CustomVocabulary;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load global vocabulary for workspace counters — continuing without it");
            }

            var workspaces = await _workspaceService.GetAllWorkspacesAsync();

            // Clearing replaces every item instance. SelectedWorkspace can still point at an old
            // instance afterwards, which is why RefreshFromSyncAsync selects again by id.
            Workspaces.Clear();
            // The pinned workspace comes first, then the rest sorted by name ignoring case. With
            // "beta", "Alpha" and pinned "Zed", the order is Zed, Alpha, beta. UpdatePinStates
            // keeps the same order later on.
            foreach (var w in workspaces
                .OrderByDescending(w => w.Id == PinnedWorkspaceId)
                .ThenBy(w => w.Name, StringComparer.OrdinalIgnoreCase))
            {
                // IsPinned is set here from the id alone. If no loaded workspace matches
                // PinnedWorkspaceId, nothing is marked pinned.
                var vm = new WorkspaceItemViewModel(w)
                {
                    IsPinned = w.Id == PinnedWorkspaceId,
                    GlobalVocabulary = _globalVocabulary
                };
                Workspaces.Add(vm);
                _logger.LogDebug(
                    "Loaded workspace '{Name}': {VocabCount} vocabularies ({VocabChars} chars), {TagCount} tags",
                    w.Name, w.Vocabularies.Count, string.Join(", ", w.Vocabularies).Length, w.Tags.Count);
            }
            // Runs after the list is filled, because it looks up the pinned name among the new
            // items.
            ResolvePinnedName();

            _logger.LogInformation("Loaded {Count} workspaces", workspaces.Count);

            // Inside the same try block, so a failure while building model options is reported as
            // a failure to load workspaces.
            await LoadModelOptionsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load workspaces");
            ShowErrorToast(_loc.GetString("status.failedToLoadWorkspaces"));
        }
    }

    /// <summary>
    /// Builds two picker lists, speech models and text models. Each one starts with a "use global
    /// default" item with a null id, followed by downloaded on-device models, platform catalog
    /// models and then models from the non-built-in providers. On-device and catalog failures are
    /// only logged at debug level. A failing provider query propagates to the caller.
    /// </summary>
    public async Task LoadModelOptionsAsync()
    {
        var providers = await _aiProviderService.GetAllProvidersAsync();

        // Models registered under the built-in provider
        var builtInProvider = providers.FirstOrDefault(p => p.IsBuiltIn);
        // Ids of models registered under the built-in provider. A catalog model whose ModelId
        // matches one of these uses the registered id, so stored preferences match what the
        // provider service knows.
        var builtInDbModels = builtInProvider is not null
            ? await _aiProviderService.GetModelsAsync(builtInProvider.Id)
            : (IReadOnlyList<AiModel>)Array.Empty<AiModel>();

        // Tier flags are resolved by service lookup rather than constructor injection. If the
        // settings service is missing, the flags are left as they were.
        var settingsService = App.Services.GetService<ISettingsService>();
        if (settingsService is not null)
        {
            var account = settingsService.LoadSync().PlatformAccount;
            IsProTier = TierEntitlements.IsProEntitled(account?.Tier, account?.TierSource);
            IsTrialPro = TierEntitlements.IsTrialPro(account?.TierSource);
        }

        // May be null when the catalog service is not registered. In that case no platform models
        // are offered in either picker.
        var platformCatalog = App.Services.GetService<PlatformModelCatalogService>();

        // ASR model options — all downloaded ASR models
        AsrModelOptions.Clear();
        // The first item is always the null-id default. OnSelectedWorkspaceChanged falls back to
        // this item when a stored model is unavailable.
        AsrModelOptions.Add(new ModelPickerItem(
            null,
            _loc.GetString("common.useGlobalDefault"),
            _loc.GetString("settings.modelSelector.defaultGroup"),
            false, ModelCategory.Platform));

        try
        {
            // Only models reported as downloaded are offered. Their ids are wrapped with
            // OnDeviceModelId.ForWhisper so they are distinct from provider model ids.
            var allAsrModels = await _whisperModelManager.GetAvailableModelsAsync();
            var downloadedAsrModels = allAsrModels.Where(m => m.IsDownloaded);
            foreach (var model in downloadedAsrModels)
            {
                AsrModelOptions.Add(new ModelPickerItem(
                    OnDeviceModelId.ForWhisper(model.Id),
                    model.DisplayName,
                    _loc.GetString("settings.modelSelector.onDeviceGroup"),
                    true, ModelCategory.OnDevice));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not load on-device Whisper models for workspace picker");
        }

        if (platformCatalog is not null)
        {
            try
            {
                var platformAudioModels = await platformCatalog.FetchAudioModelsAsync();
                foreach (var m in platformAudioModels)
                {
                    // Looks for a registered built-in model with the same catalog id. If there is
                    // none, the id is wrapped with ForPlatform, and refinement support defaults to
                    // false because there are no registered capabilities to check.
                    var dbModel = builtInDbModels.FirstOrDefault(db => db.ModelId == m.Id);
                    var id = dbModel?.Id ?? OnDeviceModelId.ForPlatform(m.Id);
                    var supportsRefinement = dbModel?.Capabilities.SupportsBuiltInRefinement() ?? false;
                    AsrModelOptions.Add(new ModelPickerItem(
                        id, m.DisplayName, m.Provider,
                        false, ModelCategory.Platform,
                        true, null, null,
                        m.Metadata?.SpeedRating ?? 0, m.Metadata?.AccuracyRating ?? 0, m.Creator,
                        supportsRefinement));
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not fetch platform audio models for workspace picker");
            }
        }

        // Only custom providers are added here, and only their models flagged for speech
        // recognition. Their refinement support comes from their own capabilities.
        foreach (var provider in providers.Where(p => !p.IsBuiltIn))
        {
            var models = await _aiProviderService.GetModelsAsync(provider.Id);
            foreach (var m in models.Where(m => m.Capabilities.HasFlag(ModelCapability.SpeechRecognition)))
            {
                var supportsRefinement = m.Capabilities.SupportsBuiltInRefinement();
                AsrModelOptions.Add(new ModelPickerItem(m.Id, m.DisplayName, provider.Name,
                    false, ModelCategory.Byok,
                    true, null, null, 0, 0, null,
                    supportsRefinement));
            }
        }

        // Text refinement model options — all downloaded LLMs
        var llmOptions = new ObservableCollection<ModelPickerItem>();
        // Built into a fresh collection and assigned at the end, so the picker sees one complete
        // list instead of items arriving one by one.
        llmOptions.Add(new ModelPickerItem(
            null,
            _loc.GetString("common.useGlobalDefault"),
            _loc.GetString("settings.modelSelector.defaultGroup"),
            false, ModelCategory.Platform));

        try
        {
            var allLocalModels = await _localModelManager.GetRecommendedModelsAsync();
            foreach (var model in allLocalModels.Where(m => m.IsDownloaded))
            {
                llmOptions.Add(new ModelPickerItem(
                    OnDeviceModelId.ForLlm(model.Id),
                    model.DisplayName,
                    _loc.GetString("settings.modelSelector.onDeviceGroup"),
                    true, ModelCategory.OnDevice));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not load on-device LLM models for workspace picker");
        }

        if (platformCatalog is not null)
        {
            try
            {
                var platformTextModels = await platformCatalog.FetchTextModelsAsync();
                foreach (var m in platformTextModels)
                {
                    // Same id rule as the speech catalog models, but no refinement flag is passed
                    // for text models.
                    var id = builtInDbModels.FirstOrDefault(db => db.ModelId == m.Id)?.Id
                             ?? OnDeviceModelId.ForPlatform(m.Id);
                    llmOptions.Add(new ModelPickerItem(
                        id, m.DisplayName, m.Provider,
                        false, ModelCategory.Platform,
                        true, null, null,
                        m.Metadata?.SpeedRating ?? 0, m.Metadata?.AccuracyRating ?? 0, m.Creator));
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not fetch platform text models for workspace picker");
            }
        }

        // Custom providers are queried again for this second pass, and the models flagged for text
        // processing become BYOK text options.
        foreach (var provider in providers.Where(p => !p.IsBuiltIn))
        {
            var models = await _aiProviderService.GetModelsAsync(provider.Id);
            foreach (var m in models.Where(m => m.Capabilities.HasFlag(ModelCapability.TextProcessing)))
            {
                llmOptions.Add(new ModelPickerItem(m.Id, m.DisplayName, provider.Name,
                    false, ModelCategory.Byok));
            }
        }

        // Replacing the collection raises a single TextModelOptions change.
        // OnSelectedWorkspaceChanged looks up the selection in this new collection.
        TextModelOptions = llmOptions;
    }

    /// <summary>
    /// Fills the workspace's Entries from the service and wires each entry to report dirty and
    /// category changes to its parent. TakeSnapshot is called last, so the loaded state becomes the
    /// clean baseline.
    /// </summary>
    private async Task LoadEntriesForWorkspaceAsync(WorkspaceItemViewModel workspaceVm)
    {
        try
        {
            var entries = await _workspaceService.GetEntriesAsync(workspaceVm.Id);
            // Cleared first, so selecting the same workspace again replaces its entries instead of
            // duplicating them.
            workspaceVm.Entries.Clear();
            foreach (var entry in entries)
            {
                var entryVm = CreateEntryViewModel(entry);
                // These callbacks let an edit inside an entry update the parent workspace's dirty
                // state and category grouping.
                entryVm.DirtyChanged = () => workspaceVm.NotifyDirtyChanged();
                entryVm.CategoryGroupChanged = () => workspaceVm.NotifyCategoryEntriesChanged();
                workspaceVm.Entries.Add(entryVm);
            }
            _logger.LogDebug("Loaded {Count} entries for workspace {Name}", entries.Count, workspaceVm.Name);
            // Not reached when loading fails. The workspace then keeps its earlier snapshot, and
            // the error toast is shown instead.
            workspaceVm.TakeSnapshot();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load entries for workspace {WorkspaceId}", workspaceVm.Id);
            ShowErrorToast(_loc.GetString("status.failedToLoadEntries"));
        }
    }

    // -----------------------------------------------
    // Master-Detail Navigation Commands
    // -----------------------------------------------

    [RelayCommand]
    private void NavigateToDetail(WorkspaceItemViewModel? space)
    {
        // A null parameter from the binding is ignored. Otherwise selection triggers the whole
        // load in OnSelectedWorkspaceChanged.
        if (space is null)
            return;

        SelectedWorkspace = space;
    }

    /// <summary>
    /// Returns to the grid. Unsaved workspace changes are reverted to the snapshot first, and the
    /// user is asked only when ConfirmDiscardAction is set.
    /// </summary>
    [RelayCommand]
    private async Task CloseDetailAsync()
    {
        if (SelectedWorkspace?.IsDirty == true)
        {
            // A declined prompt keeps the detail view open with the edits intact.
            if (ConfirmDiscardAction is not null && !await ConfirmDiscardAction())
                return;
            SelectedWorkspace.RevertToSnapshot();
        }
        // Clearing the selection switches to grid mode. The pickers write nothing back while it is
        // null.
        SelectedWorkspace = null;
    }

    [RelayCommand]
    private async Task RefreshWorkspacesAsync()
    {
        // Caches are invalidated before the reload so LoadWorkspacesAsync reads fresh data from
        // the service.
        _workspaceService.InvalidateCaches();
        await LoadWorkspacesAsync();
        ShowSuccessToast(_loc.GetString("status.workspacesRefreshed"));
    }

    /// <summary>
    /// Creates a workspace after the tier check and the optional wizard. The workspace is stored
    /// with its name, tags and refinement flag first, then selected, then filled with the wizard
    /// entries, and finally pinned if the wizard asked for it.
    /// </summary>
    [RelayCommand]
    private async Task CreateWorkspaceAsync()
    {
        try
        {
            // The tier is read again here instead of using IsProTier and IsTrialPro, so the limit
            // check does not depend on model options having been loaded.
            var accountSettings = App.Services.GetService<ISettingsService>()
                ?.LoadSync().PlatformAccount;
            var isProEntitled = TierEntitlements.IsProEntitled(
                accountSettings?.Tier, accountSettings?.TierSource);
            var isTrialPro = TierEntitlements.IsTrialPro(accountSettings?.TierSource);

            // Applies only to users who are neither Pro-entitled nor on a trial. The count
            // includes every loaded workspace, active or not.
            if (!isProEntitled && !isTrialPro && Workspaces.Count >= FreeWorkspaceLimit)
            {
                ShowErrorToast(_loc.GetString("status.workspaces.freeLimitReached", FreeWorkspaceLimit));
                return;
            }

            WorkspaceWizardResult? wizardResult = null;
            // A null wizard result means the user cancelled, so nothing is created. Without a
            // wizard hook, wizardResult stays null and the default name is used.
            if (ShowWizardAsync is not null)
            {
                wizardResult = await ShowWizardAsync();
                if (wizardResult is null) return;
            }

            string workspaceName;
            // Non-custom wizard results build the name from the localized purpose and domain names
            // joined by " — ", for example "Meeting — Legal". The "purpose.custom" key adds
            // nothing to the name. If neither part is present, the numbered default is used.
            if (wizardResult is not null && !wizardResult.IsCustom)
            {
                var parts = new List<string>();
                if (wizardResult.Purpose is not null && wizardResult.Purpose.Key != "purpose.custom")
                    parts.Add(_loc.GetString(wizardResult.Purpose.DisplayNameKey));
                if (wizardResult.Domain is not null)
                    parts.Add(_loc.GetString(wizardResult.Domain.DisplayNameKey));
                // The default name number is Count + 1, so with 3 workspaces loaded the argument
                // is 4. Existing names are not checked, so after deletions a number can repeat.
                workspaceName = parts.Count > 0 ? string.Join(" — ", parts) : _loc.GetString("status.workspaces.newWorkspaceName", Workspaces.Count + 1);
            }
            else
            {
                workspaceName = _loc.GetString("status.workspaces.newWorkspaceName", Workspaces.Count + 1);
            }

            var workspace = new Workspace
            {
                Name = workspaceName
            };

            // Tags and the refinement flag are set before CreateWorkspaceAsync, so they are stored
            // with the first write.
            if (wizardResult is not null && !wizardResult.IsCustom)
            {
                if (wizardResult.Tags is { Count: > 0 })
                    workspace.Tags = wizardResult.Tags.ToList();
            }

            if (wizardResult is not null && !wizardResult.IsCustom)
            {
                if (wizardResult.Purpose is { DisableAiRefinement: true })
                    workspace.AiRefinementDisabled = true;
            }

            // The workspace is stored before the view model is built, so the view model is created
            // from the same object.
            await _workspaceService.CreateWorkspaceAsync(workspace);
            var vm = new WorkspaceItemViewModel(workspace)
            {
                GlobalVocabulary = _globalVocabulary
            };
            Workspaces.Add(vm);
            // ApplyWizardResultAsync attaches its entry view models through SelectedWorkspace, so
            // selection has to happen before that call.
            SelectedWorkspace = vm;

            if (wizardResult is not null && !wizardResult.IsCustom)
            {
                // Receives the domain model object, so the vocabulary written there lands on the
                // same instance that was just stored.
                await ApplyWizardResultAsync(workspace, wizardResult);
            }

            if (wizardResult is not null && !wizardResult.IsCustom && wizardResult.IsPinned)
            {
                // Setting the id fires the pin persistence hook. UpdatePinStates then marks the
                // new workspace pinned and moves it to the top.
                PinnedWorkspaceId = workspace.Id;
                PinnedWorkspaceName = workspace.Name;
                UpdatePinStates();
                AutoPersistAsync?.Invoke();
            }

            _logger.LogInformation("Created workspace: {Name} ({Id})", workspace.Name, workspace.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.createFailed"));
        }
    }

    /// <summary>
    /// Adds up to three stored entries (tone, style and domain context) and the domain vocabulary
    /// for a newly created workspace. It mirrors each one into SelectedWorkspace, which the caller
    /// has just set to that workspace.
    /// </summary>
    private async Task ApplyWizardResultAsync(Workspace workspace, WorkspaceWizardResult result)
    {
        // Each entry is created only when its content key exists, so a purpose without a tone key
        // adds no tone entry.
        if (result.Purpose?.ToneContentKey is not null)
        {
            var toneEntry = new WorkspaceEntry
            {
                WorkspaceId = workspace.Id,
                EntryType = WorkspaceEntryType.Text,
                Category = WorkspaceEntryCategory.ToneAdjustment,
                Title = _loc.GetString(result.Purpose.DisplayNameKey) + " Tone",
                Content = _loc.GetString(result.Purpose.ToneContentKey)
            };
            await _workspaceService.AddEntryAsync(workspace.Id, toneEntry);

            var toneVm = CreateEntryViewModel(toneEntry);
            // Wired the same way as entries loaded in LoadEntriesForWorkspaceAsync, so later edits
            // update the parent's dirty state.
            toneVm.DirtyChanged = SelectedWorkspace!.NotifyDirtyChanged;
            toneVm.CategoryGroupChanged = SelectedWorkspace!.NotifyCategoryEntriesChanged;
            SelectedWorkspace?.Entries.Add(toneVm);
        }

        // The style entry follows the same pattern as the tone entry, using OutputStyle and the
        // style content key.
        if (result.Purpose?.StyleContentKey is not null)
        {
            var toneEntry = new WorkspaceEntry
            {
                WorkspaceId = workspace.Id,
                EntryType = WorkspaceEntryType.Text,
                Category = WorkspaceEntryCategory.OutputStyle,
                Title = _loc.GetString(result.Purpose.DisplayNameKey) + " Style",
                Content = _loc.GetString(result.Purpose.StyleContentKey)
            };
            await _workspaceService.AddEntryAsync(workspace.Id, toneEntry);

            var toneVm = CreateEntryViewModel(toneEntry);
            toneVm.DirtyChanged = SelectedWorkspace!.NotifyDirtyChanged;
            toneVm.CategoryGroupChanged = SelectedWorkspace!.NotifyCategoryEntriesChanged;
            SelectedWorkspace?.Entries.Add(toneVm);
        }

        // A domain adds a DomainContext entry. Vocabulary is added only if the localized
        // vocabulary text is not blank.
        if (result.Domain is not null)
        {
            var domainEntry = new WorkspaceEntry
            {
                WorkspaceId = workspace.Id,
                EntryType = WorkspaceEntryType.Text,
                Category = WorkspaceEntryCategory.DomainContext,
                Title = _loc.GetString(result.Domain.DisplayNameKey),
                Content = _loc.GetString(result.Domain.ContentKey)
            };
            await _workspaceService.AddEntryAsync(workspace.Id, domainEntry);

            var domainVm = CreateEntryViewModel(domainEntry);
            domainVm.DirtyChanged = SelectedWorkspace!.NotifyDirtyChanged;
            domainVm.CategoryGroupChanged = SelectedWorkspace!.NotifyCategoryEntriesChanged;
            SelectedWorkspace?.Entries.Add(domainVm);

            var vocabText = _loc.GetString(result.Domain.VocabulariesKey);
            if (!string.IsNullOrWhiteSpace(vocabText))
            {
                var vocabTerms = WorkspaceVocabularyChipEditor.ParseTerms(vocabText);
                // Split returns a pair, and Item1 holds the terms that passed validation. Only
                // those are stored, and rejected terms are dropped without a message.
                var accepted = Core.Asr.VocabularyTermValidation.Split(vocabTerms).Item1;
                // Replaces the workspace's vocabulary outright and stores it with an update. The
                // view model's text is set to the same terms joined with ", ".
                workspace.Vocabularies = accepted.ToList();
                await _workspaceService.UpdateWorkspaceAsync(workspace);

                if (SelectedWorkspace is not null)
                    SelectedWorkspace.VocabulariesText = string.Join(", ", accepted);
            }
        }

        // Snapshots after all the wizard additions, so the new workspace opens clean instead of
        // showing unsaved changes.
        SelectedWorkspace?.TakeSnapshot();
    }

    [RelayCommand]
    private async Task DeleteWorkspaceAsync()
    {
        if (SelectedWorkspace is null)
            return;

        // Without a ConfirmAction hook, the delete goes ahead without a prompt.
        if (ConfirmAction is not null)
        {
            var confirmed = await ConfirmAction(
                _loc.GetString("dialog.workspaces.deleteWorkspace.title"),
                _loc.GetString("dialog.workspaces.deleteWorkspace.message", SelectedWorkspace.Name));
            if (!confirmed) return;
        }

        try
        {
            var id = SelectedWorkspace.Id;
            var name = SelectedWorkspace.Name;
            // The store is deleted first. The list, the pin and the selection change only if that
            // call succeeds.
            await _workspaceService.DeleteWorkspaceAsync(id);
            Workspaces.Remove(SelectedWorkspace);
            // Deleting the pinned workspace clears the pin. The id setter persists this, and
            // UpdatePinStates re-sorts the remaining items.
            if (PinnedWorkspaceId == id)
            {
                PinnedWorkspaceId = null;
                PinnedWorkspaceName = null;
                UpdatePinStates();
            }
            // Returns to grid mode. The deleted workspace is no longer in Workspaces.
            SelectedWorkspace = null;
            _logger.LogInformation("Deleted workspace: {Name} ({Id})", name, id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.deleteFailed"));
        }
    }

    /// <summary>
    /// Grid version of the delete. It confirms and deletes the same way but leaves
    /// SelectedWorkspace as it is, since the grid is shown only when nothing is selected.
    /// </summary>
    public async Task DeleteWorkspaceFromGridAsync(WorkspaceItemViewModel workspace)
    {
        if (ConfirmAction is not null)
        {
            var confirmed = await ConfirmAction(
                _loc.GetString("dialog.workspaces.deleteWorkspace.title"),
                _loc.GetString("dialog.workspaces.deleteWorkspace.message", workspace.Name));
            if (!confirmed) return;
        }

        try
        {
            var id = workspace.Id;
            var name = workspace.Name;
            await _workspaceService.DeleteWorkspaceAsync(id);
            Workspaces.Remove(workspace);
            if (PinnedWorkspaceId == id)
            {
                PinnedWorkspaceId = null;
                PinnedWorkspaceName = null;
                UpdatePinStates();
            }
            _logger.LogInformation("Deleted workspace from grid: {Name} ({Id})", name, id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.deleteFailed"));
        }
    }

    /// <summary>
    /// Raised instead of selecting the copy when a clone starts from the grid, so the host can
    /// react without the view switching to the detail view.
    /// </summary>
    public event Action? WorkspaceClonedFromGrid;

    [RelayCommand]
    private async Task CloneWorkspaceAsync(WorkspaceItemViewModel? target)
    {
        _logger.LogInformation("CloneWorkspaceAsync called — target={Target}, SelectedWorkspace={Selected}",
            target?.Name ?? "(null)", SelectedWorkspace?.Name ?? "(null)");

        // An explicit target wins. Without one the selected workspace is cloned, and with neither
        // the call only logs a warning.
        var source = target ?? SelectedWorkspace;
        if (source is null)
        {
            _logger.LogWarning("CloneWorkspaceAsync: no source workspace, aborting");
            return;
        }

        // True only when the clone starts from grid mode. From the detail view the copy is
        // selected and scrolled into view instead.
        var clonedFromGrid = target is not null && SelectedWorkspace is null;

        try
        {
            // Tags and vocabulary are parsed again from the current text fields, so unsaved edits
            // in those fields are copied. IsDefault and the pin are not carried over.
            var clonedWorkspace = new Workspace
            {
                Name = source.Name + " (Copy)",
                Status = source.Status,
                Tags = new List<string>(WorkspaceItemViewModel.ParseCommaSeparated(source.TagsText)),
                Vocabularies = new List<string>(WorkspaceItemViewModel.ParseCommaSeparated(source.VocabulariesText)),
            };

            if (source.Metadata is not null)
            {
                // A new dictionary, so adding or removing keys on the copy does not touch the
                // source. The stored values themselves are shared references.
                clonedWorkspace.Metadata = new Dictionary<string, object>(source.Metadata);
            }

            clonedWorkspace.PreferredLanguage = source.PreferredLanguage;
            clonedWorkspace.PreferredAsrModelId = source.PreferredAsrModelId;
            clonedWorkspace.PreferredTextModelId = source.PreferredTextModelId;
            clonedWorkspace.AiRefinementDisabled = source.AiRefinementDisabled;

            await _workspaceService.CreateWorkspaceAsync(clonedWorkspace);

            // Entries are read from the store, not from the in-memory view models, so unsaved
            // entry edits in the source are not copied.
            var sourceEntries = await _workspaceService.GetEntriesAsync(source.Id);

            // Each entry copy gets the new workspace id and the source's type, category, title,
            // content and a copy of its metadata. Entries are added one at a time, so a failure
            // partway leaves a partial copy stored.
            foreach (var entry in sourceEntries)
            {
                var clonedEntry = new WorkspaceEntry
                {
                    WorkspaceId = clonedWorkspace.Id,
                    EntryType = entry.EntryType,
                    Category = entry.Category,
                    Title = entry.Title,
                    Content = entry.Content,
                };

                if (entry.Metadata is not null)
                {
                    clonedEntry.Metadata = new Dictionary<string, object>(entry.Metadata);
                }

                await _workspaceService.AddEntryAsync(clonedWorkspace.Id, clonedEntry);
            }

            var vm = new WorkspaceItemViewModel(clonedWorkspace)
            {
                GlobalVocabulary = _globalVocabulary
            };
            Workspaces.Add(vm);

            // The grid path only raises the event. The detail path selects the copy, which loads
            // its entries from the store, and scrolls to the top.
            if (clonedFromGrid)
            {
                WorkspaceClonedFromGrid?.Invoke();
            }
            else
            {
                SelectedWorkspace = vm;
                ScrollToTopAction?.Invoke();
            }
            ShowSuccessToast(_loc.GetString("status.workspaces.cloned", clonedWorkspace.Name));

            _logger.LogInformation("Cloned workspace '{Source}' → '{Clone}' ({Id}), {EntryCount} entries",
                source.Name, clonedWorkspace.Name, clonedWorkspace.Id, sourceEntries.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clone workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.cloneFailed"));
        }
    }

    /// <summary>
    /// Saves the selected workspace. Order: resolve tag conflicts, clear the default flag from
    /// other workspaces if this one is the default, store the workspace, store entries still in
    /// edit mode, then take the snapshot.
    /// </summary>
    [RelayCommand]
    private async Task SaveSelectedWorkspaceAsync()
    {
        if (SelectedWorkspace is null)
            return;

        // Tags are compared case-insensitively against every other loaded workspace's current tag
        // text, including unsaved text.
        var newTags = WorkspaceItemViewModel.ParseCommaSeparated(SelectedWorkspace.TagsText);
        var conflicts = FindTagConflicts(SelectedWorkspace.Id, newTags);
        // Conflicts are only raised when the host provides the dialog. Otherwise the save goes
        // ahead with the duplicate tags.
        if (conflicts.Count > 0 && ShowTagConflictAsync is not null)
        {
            var resolution = await ShowTagConflictAsync(conflicts);
            switch (resolution)
            {
                // Both choices leave everything unsaved so the user can keep editing.
                case TagConflictResolution.Cancelled:
                case TagConflictResolution.EditTags:
                    return;
                // Removes the conflicting tags from the other workspaces before saving. If that
                // fails, this save is abandoned, though removals already stored are kept. Any
                // other resolution falls through to the save with the conflicts left in place.
                case TagConflictResolution.MoveHere:
                    try
                    {
                        await RemoveConflictingTagsFromOtherWorkspacesAsync(SelectedWorkspace.Id, conflicts);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to save workspace");
                        ShowErrorToast(_loc.GetString("status.workspaces.saveFailed"));
                        return;
                    }
                    break;
            }
        }

        try
        {
            _logger.LogDebug(
                "Saving workspace '{Name}': VocabulariesText={VocabLen} chars, TagsText={TagLen} chars",
                SelectedWorkspace.Name,
                SelectedWorkspace.VocabulariesText?.Length ?? 0,
                SelectedWorkspace.TagsText?.Length ?? 0);

            // The workspace is converted before the other defaults are cleared. Only IsDefault on
            // the other workspaces is changed.
            var workspace = SelectedWorkspace.ToWorkspace();

            _logger.LogDebug(
                "Parsed vocabularies: {Count} terms, tags: {TagCount} terms",
                workspace.Vocabularies.Count, workspace.Tags.Count);

            // Keeps at most one default. Every other stored workspace marked default is cleared in
            // the store and in its view model, which is then snapshotted so the cleared flag does
            // not show as unsaved.
            if (SelectedWorkspace.IsDefault)
            {
                var all = await _workspaceService.GetAllWorkspacesAsync();
                foreach (var other in all.Where(w => w.Id != SelectedWorkspace.Id && w.IsDefault))
                {
                    other.IsDefault = false;
                    await _workspaceService.UpdateWorkspaceAsync(other);

                    var otherVm = Workspaces.FirstOrDefault(w => w.Id == other.Id);
                    if (otherVm is not null)
                    {
                        otherVm.IsDefault = false;
                        otherVm.TakeSnapshot();
                    }
                }
            }

            await _workspaceService.UpdateWorkspaceAsync(workspace);

            // Only entries still in edit mode are handled here. Entries whose IsNew is set are
            // added, dirty ones are updated, and unchanged ones are only snapshotted. ToList lets
            // IsEditing change while the loop runs.
            foreach (var entryVm in SelectedWorkspace.Entries.Where(e => e.IsEditing).ToList())
            {
                var entry = entryVm.ToEntry();
                if (entryVm.IsNew)
                {
                    await _workspaceService.AddEntryAsync(entry.WorkspaceId, entry);
                    entryVm.IsNew = false;
                }
                else if (entryVm.IsDirty)
                {
                    await _workspaceService.UpdateEntryAsync(entry);
                }
                // The snapshot and the exit from edit mode happen for every entry in the loop,
                // even when nothing was stored.
                entryVm.TakeSnapshot();
                entryVm.IsEditing = false;
                _logger.LogDebug("Auto-saved editing entry {Title}", entryVm.Title);
            }

            // Raised once after the loop so the workspace view model can recompute any edit-mode
            // state that depends on its entries.
            SelectedWorkspace.NotifyEditingChanged();

            // A rename of the pinned workspace is copied into PinnedWorkspaceName here.
            if (PinnedWorkspaceId == SelectedWorkspace.Id)
                PinnedWorkspaceName = SelectedWorkspace.Name;

            // Taken last, so the stored state, including entry changes, becomes the new clean
            // baseline.
            SelectedWorkspace.TakeSnapshot();
            ShowSuccessToast(_loc.GetString("status.workspaces.saved"));
            _logger.LogInformation(
                "Saved workspace: {Name} ({Id}), {VocabCount} vocabularies ({VocabChars} chars)",
                workspace.Name, workspace.Id, workspace.Vocabularies.Count,
                SelectedWorkspace.VocabulariesText?.Length ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.saveFailed"));
        }
    }

    /// <summary>
    /// Flips between Active and Inactive on the target or the selected workspace and stores the
    /// whole workspace through ToWorkspace. If the store call fails, the view model keeps the
    /// flipped status and an error toast is shown.
    /// </summary>
    [RelayCommand]
    private async Task ToggleStatusAsync(WorkspaceItemViewModel? target)
    {
        var ws = target ?? SelectedWorkspace;
        if (ws is null)
            return;

        try
        {
            // Any status other than Active becomes Active, so toggling always ends in one of the
            // two states.
            ws.Status = ws.Status == WorkspaceStatus.Active
                ? WorkspaceStatus.Inactive
                : WorkspaceStatus.Active;

            var workspace = ws.ToWorkspace();
            await _workspaceService.UpdateWorkspaceAsync(workspace);

            _logger.LogInformation("Toggled workspace {Name} to {Status}", ws.Name, ws.Status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle workspace status");
            ShowErrorToast(_loc.GetString("status.workspaces.toggleFailed"));
        }
    }

    /// <summary>
    /// One id holds the pin, so pinning a workspace replaces the previous pin. Unpinning clears
    /// both id and name. The id setter persists the change, and UpdatePinStates re-marks and
    /// re-sorts the list.
    /// </summary>
    [RelayCommand]
    private void TogglePin(WorkspaceItemViewModel? target)
    {
        if (target is null)
            return;

        if (target.IsPinned)
        {
            _logger.LogInformation("Unpinned workspace: {Name}", target.Name);
            PinnedWorkspaceId = null;
            PinnedWorkspaceName = null;
        }
        else
        {
            PinnedWorkspaceId = target.Id;
            PinnedWorkspaceName = target.Name;
            _logger.LogInformation("Pinned workspace: {Name} ({Id})", target.Name, target.Id);
        }

        // Run after the id changes, because it marks items by comparing each one to
        // PinnedWorkspaceId.
        UpdatePinStates();
    }

    [RelayCommand]
    private void PinWorkspace()
    {
        if (SelectedWorkspace is null)
            return;
        // Delegates to TogglePin, so whether this pins or unpins depends on the workspace's
        // current IsPinned state.
        TogglePin(SelectedWorkspace);
    }

    [RelayCommand]
    private void UnpinWorkspace()
    {
        if (SelectedWorkspace is null)
            return;
        // Same call as PinWorkspace. The effect follows IsPinned, not the command's name.
        TogglePin(SelectedWorkspace);
    }

    /// <summary>
    /// Makes the target the single default workspace, working from stored models rather than the
    /// view models.
    /// </summary>
    [RelayCommand]
    private async Task SetAsDefaultFromGridAsync(WorkspaceItemViewModel? target)
    {
        // A workspace that is already the default is left alone.
        if (target is null || target.IsDefault)
            return;

        try
        {
            // Other stored workspaces marked default are cleared and written back. Their view
            // models take the new value through SyncDefaultBaseline.
            var all = await _workspaceService.GetAllWorkspacesAsync();
            foreach (var other in all.Where(w => w.Id != target.Id && w.IsDefault))
            {
                other.IsDefault = false;
                await _workspaceService.UpdateWorkspaceAsync(other);

                var vmOther = Workspaces.FirstOrDefault(w => w.Id == other.Id);
                vmOther?.SyncDefaultBaseline(false);
            }

            // Only IsDefault changes on the stored model, so unsaved edits on the target's view
            // model are not written by this command.
            var model = all.FirstOrDefault(w => w.Id == target.Id);
            if (model is not null)
            {
                model.IsDefault = true;
                await _workspaceService.UpdateWorkspaceAsync(model);
            }

            // Runs even if the target was missing from the store, so the view model can show as
            // default without a stored match.
            target.SyncDefaultBaseline(true);
            _logger.LogInformation("Set default workspace: {Name} ({Id})", target.Name, target.Id);
            ShowSuccessToast(_loc.GetString("status.workspaces.defaultSet", target.Name));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set default workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.setDefaultFailed"));
        }
    }

    /// <summary>
    /// Marks the pinned item, then reorders Workspaces in place with Move so the instances and
    /// selection survive. For example, [A, B, P] with P pinned sorts to [P, A, B]. At i = 0, P is
    /// at index 2, so Move(2, 0) gives [P, A, B], and the later indices already match.
    /// </summary>
    private void UpdatePinStates()
    {
        foreach (var s in Workspaces)
            s.IsPinned = s.Id == PinnedWorkspaceId;

        // Same ordering as LoadWorkspacesAsync: pinned first, then by name ignoring case.
        var sorted = Workspaces
            .OrderByDescending(w => w.IsPinned)
            .ThenBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each pass puts sorted[i] at index i. Earlier positions are already final, so the moves
        // never disturb them.
        for (int i = 0; i < sorted.Count; i++)
        {
            int currentIndex = Workspaces.IndexOf(sorted[i]);
            if (currentIndex != i)
                Workspaces.Move(currentIndex, i);
        }
    }

    private void ResolvePinnedName()
    {
        if (PinnedWorkspaceId.HasValue)
        {
            var space = Workspaces.FirstOrDefault(s => s.Id == PinnedWorkspaceId.Value);
            // A pinned id with no matching workspace gives a null name, but the id itself is kept.
            PinnedWorkspaceName = space?.Name;
        }
        else
        {
            PinnedWorkspaceName = null;
        }
    }

    /// <summary>
    /// Unlike the category and preset variants, this entry is stored at once and then opened for
    /// editing. Its IsNew flag is not set here, so cancelling does not remove it as a new entry.
    /// </summary>
    [RelayCommand]
    private async Task AddTextEntryAsync()
    {
        if (SelectedWorkspace is null)
            return;

        try
        {
            var entry = new WorkspaceEntry
            {
                WorkspaceId = SelectedWorkspace.Id,
                EntryType = WorkspaceEntryType.Text,
                Title = _loc.GetString("status.workspaces.newEntry"),
                Content = string.Empty
            };

            await _workspaceService.AddEntryAsync(SelectedWorkspace.Id, entry);
            // The view model opens in edit mode, so a later workspace save or entry save writes
            // any changes the user makes.
            var vm = CreateEntryViewModel(entry, isEditing: true);
            vm.DirtyChanged = SelectedWorkspace.NotifyDirtyChanged;
            vm.CategoryGroupChanged = SelectedWorkspace.NotifyCategoryEntriesChanged;
            SelectedWorkspace.Entries.Add(vm);
            SelectedWorkspace.NotifyEditingChanged();
            ShowSuccessToast(_loc.GetString("status.workspaces.entryAdded"));
            _logger.LogInformation("Added text entry to workspace {Name}", SelectedWorkspace.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add text entry");
            ShowErrorToast(_loc.GetString("status.workspaces.addTextFailed"));
        }
    }

    /// <summary>
    /// Extracts text from a file into a new stored file entry. Unsupported extensions only show a
    /// warning. The default category is CustomInstruction.
    /// </summary>
    public async Task AddFileEntryAsync(string filePath, WorkspaceEntryCategory category = WorkspaceEntryCategory.CustomInstruction)
    {
        if (SelectedWorkspace is null)
            return;

        try
        {
            // Path.GetExtension includes the leading dot and returns an empty string when there is
            // no extension. That exact value goes to CanHandle and into the warning text.
            var extension = System.IO.Path.GetExtension(filePath);
            if (!_contentExtractor.CanHandle(extension))
            {
                ShowToast(_loc.GetString("status.workspaces.unsupportedFileType", extension), ToastSeverity.Warning);
                return;
            }

            // The info toast appears before extraction starts, which may take a while.
            ShowToast(_loc.GetString("status.workspaces.extractingFile"), ToastSeverity.Info);
            var content = await _contentExtractor.ExtractTextAsync(filePath);
            // Read after extraction. Its Name and Length become the entry's original file name and
            // size.
            var fileInfo = new System.IO.FileInfo(filePath);

            var entry = new WorkspaceEntry
            {
                WorkspaceId = SelectedWorkspace.Id,
                EntryType = WorkspaceEntryType.File,
                Category = category,
                Title = System.IO.Path.GetFileName(filePath),
                Content = content,
                OriginalFileName = fileInfo.Name,
                FileSizeBytes = fileInfo.Length
            };

            await _workspaceService.AddEntryAsync(SelectedWorkspace.Id, entry);
            var vm = CreateEntryViewModel(entry);
            vm.DirtyChanged = SelectedWorkspace.NotifyDirtyChanged;
            vm.CategoryGroupChanged = SelectedWorkspace.NotifyCategoryEntriesChanged;
            SelectedWorkspace.Entries.Add(vm);
            ShowSuccessToast(_loc.GetString("status.workspaces.fileAdded", fileInfo.Name));
            _logger.LogInformation("Added file entry {FileName} to workspace {Name}",
                fileInfo.Name, SelectedWorkspace.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add file entry: {Path}", filePath);
            ShowErrorToast(_loc.GetString("status.workspaces.addFileFailed", ex.Message));
        }
    }

    /// <summary>
    /// Adds the clipboard text as a stored entry in the given category. Clipboard text comes
    /// through the host's GetClipboardText hook.
    /// </summary>
    [RelayCommand]
    private async Task AddFromClipboardWithCategoryAsync(WorkspaceEntryCategory category)
    {
        if (SelectedWorkspace is null)
            return;

        try
        {
            // If the hook is missing, there is no text, so the user sees the clipboard-empty
            // warning.
            var text = GetClipboardText is not null
                ? await GetClipboardText()
                : null;

            // Whitespace-only text counts as empty and does not create an entry.
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowToast(_loc.GetString("status.workspaces.clipboardEmpty"), ToastSeverity.Warning);
                return;
            }

            var entry = new WorkspaceEntry
            {
                WorkspaceId = SelectedWorkspace.Id,
                EntryType = WorkspaceEntryType.Text,
                Category = category,
                Title = _loc.GetString("status.workspaces.fromClipboard"),
                Content = text
            };

            await _workspaceService.AddEntryAsync(SelectedWorkspace.Id, entry);
            var vm = CreateEntryViewModel(entry);
            vm.DirtyChanged = SelectedWorkspace.NotifyDirtyChanged;
            vm.CategoryGroupChanged = SelectedWorkspace.NotifyCategoryEntriesChanged;
            SelectedWorkspace.Entries.Add(vm);
            ShowSuccessToast(_loc.GetString("status.workspaces.pastedFromClipboard"));
            _logger.LogInformation("Added clipboard entry to workspace {Name}", SelectedWorkspace.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add clipboard entry");
            ShowErrorToast(_loc.GetString("status.workspaces.pasteFailed"));
        }
    }

    /// <summary>
    /// Saves one entry. An entry whose IsNew flag is set is added and the flag cleared, and any
    /// other entry is updated whether or not it is dirty. Afterwards the entry leaves edit mode and
    /// is snapshotted.
    /// </summary>
    [RelayCommand]
    private async Task SaveEntryAsync(WorkspaceEntryItemViewModel? entryVm)
    {
        if (entryVm is null)
            return;

        try
        {
            var entry = entryVm.ToEntry();
            if (entryVm.IsNew)
            {
                await _workspaceService.AddEntryAsync(entry.WorkspaceId, entry);
                entryVm.IsNew = false;
                _logger.LogInformation("Created new entry {Title}", entryVm.Title);
            }
            else
            {
                await _workspaceService.UpdateEntryAsync(entry);
                _logger.LogInformation("Updated entry {Title}", entryVm.Title);
            }

            // Skipped when the store call throws, so on failure the entry stays in edit mode with
            // its edits.
            entryVm.IsEditing = false;
            entryVm.TakeSnapshot();
            SelectedWorkspace?.NotifyEditingChanged();
            ShowSuccessToast(_loc.GetString("status.workspaces.entrySaved"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save entry");
            ShowErrorToast(_loc.GetString("status.workspaces.entrySaveFailed"));
        }
    }

    /// <summary>
    /// Deletes the entry from the store first and removes its view model only if that succeeds.
    /// Without a ConfirmAction hook, there is no prompt.
    /// </summary>
    [RelayCommand]
    private async Task DeleteEntryAsync(WorkspaceEntryItemViewModel? entryVm)
    {
        if (SelectedWorkspace is null || entryVm is null)
            return;

        if (ConfirmAction is not null)
        {
            var confirmed = await ConfirmAction(
                _loc.GetString("dialog.workspaces.deleteEntry.title"),
                _loc.GetString("dialog.workspaces.deleteEntry.message", entryVm.Title));
            if (!confirmed) return;
        }

        try
        {
            await _workspaceService.DeleteEntryAsync(entryVm.Id);
            SelectedWorkspace.Entries.Remove(entryVm);
            _logger.LogInformation("Deleted entry {Title} from workspace {Name}",
                entryVm.Title, SelectedWorkspace.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete entry");
            ShowErrorToast(_loc.GetString("status.workspaces.entryDeleteFailed"));
        }
    }

    /// <summary>
    /// Adds a blank entry in the given category without storing it. IsNew marks it for the add path
    /// on save, and cancelling removes it outright.
    /// </summary>
    [RelayCommand]
    private void AddTextEntryWithCategory(WorkspaceEntryCategory category)
    {
        if (SelectedWorkspace is null)
            return;

        // The title is a localized template filled with the localized category name, using the
        // same key pattern as the category picker.
        var entry = new WorkspaceEntry
        {
            WorkspaceId = SelectedWorkspace.Id,
            EntryType = WorkspaceEntryType.Text,
            Category = category,
            Title = _loc.GetString("settings.workspaces.addEntry.blank", _loc.GetString($"settings.workspaces.category.{CategoryToKey(category)}")),
            Content = string.Empty
        };

        var vm = CreateEntryViewModel(entry, isEditing: true);
        // Set after construction because CreateEntryViewModel only sets the category list and edit
        // mode.
        vm.IsNew = true;
        vm.DirtyChanged = SelectedWorkspace.NotifyDirtyChanged;
        vm.CategoryGroupChanged = SelectedWorkspace.NotifyCategoryEntriesChanged;
        SelectedWorkspace.Entries.Add(vm);
        SelectedWorkspace.NotifyEditingChanged();

        ScrollToEntriesAction?.Invoke();
    }

    /// <summary>
    /// Like the blank category entry, but title and content come from the preset's localization
    /// keys. It stays unsaved until a save.
    /// </summary>
    [RelayCommand]
    private void AddPresetEntry(WorkspacePresetDefinition preset)
    {
        if (SelectedWorkspace is null)
            return;

        var entry = new WorkspaceEntry
        {
            WorkspaceId = SelectedWorkspace.Id,
            EntryType = WorkspaceEntryType.Text,
            Category = preset.Category,
            Title = _loc.GetString(preset.TitleKey),
            Content = _loc.GetString(preset.ContentKey)
        };

        var vm = CreateEntryViewModel(entry, isEditing: true);
        vm.IsNew = true;
        vm.DirtyChanged = SelectedWorkspace.NotifyDirtyChanged;
        vm.CategoryGroupChanged = SelectedWorkspace.NotifyCategoryEntriesChanged;
        SelectedWorkspace.Entries.Add(vm);
        SelectedWorkspace.NotifyEditingChanged();

        ScrollToEntriesAction?.Invoke();
    }

    /// <summary>
    /// Public entry point for a domain preset. It adds an unsaved DomainContext entry in edit mode,
    /// like AddPresetEntry.
    /// </summary>
    public void AddDomainPresetEntry(WorkspaceDomainPreset domain)
    {
        if (SelectedWorkspace is null)
            return;

        var entry = new WorkspaceEntry
        {
            WorkspaceId = SelectedWorkspace.Id,
            EntryType = WorkspaceEntryType.Text,
            Category = WorkspaceEntryCategory.DomainContext,
            Title = _loc.GetString(domain.DisplayNameKey),
            Content = _loc.GetString(domain.ContentKey)
        };

        var vm = CreateEntryViewModel(entry, isEditing: true);
        vm.IsNew = true;
        vm.DirtyChanged = SelectedWorkspace.NotifyDirtyChanged;
        vm.CategoryGroupChanged = SelectedWorkspace.NotifyCategoryEntriesChanged;
        SelectedWorkspace.Entries.Add(vm);
        SelectedWorkspace.NotifyEditingChanged();

        ScrollToEntriesAction?.Invoke();
    }

    /// <summary>
    /// Takes a two-item object array: the entry view model, then the target workspace view model.
    /// Any other shape is ignored without a message.
    /// </summary>
    [RelayCommand]
    private async Task CopyEntryToWorkspaceAsync(object? parameter)
    {
        var args = parameter as object[];
        if (args is not { Length: 2 }
            || args[0] is not WorkspaceEntryItemViewModel entryVm
            || args[1] is not WorkspaceItemViewModel targetWorkspace)
            return;

        try
        {
            var entry = entryVm.ToEntry();
            // A new record for the target, keeping the file name and size. The target's in-memory
            // Entries are not changed, so the copy shows up when that workspace's entries load
            // again.
            var newEntry = new WorkspaceEntry
            {
                WorkspaceId = targetWorkspace.Id,
                EntryType = entry.EntryType,
                Category = entry.Category,
                Title = entry.Title,
                Content = entry.Content,
                OriginalFileName = entry.OriginalFileName,
                FileSizeBytes = entry.FileSizeBytes
            };

            await _workspaceService.AddEntryAsync(targetWorkspace.Id, newEntry);
            ShowSuccessToast(_loc.GetString("status.workspaces.entryCopied", targetWorkspace.Name));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy entry to workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.entryCopyFailed"));
        }
    }

    [RelayCommand]
    private async Task MoveEntryToWorkspaceAsync(object? parameter)
    {
        var args = parameter as object[];
        if (args is not { Length: 2 }
            || args[0] is not WorkspaceEntryItemViewModel entryVm
            || args[1] is not WorkspaceItemViewModel targetWorkspace)
            return;

        try
        {
            // The service performs the move. Only the current workspace's list is updated here,
            // and the target picks up the entry on its next entry load.
            await _workspaceService.MoveEntryToWorkspaceAsync(entryVm.Id, targetWorkspace.Id);
            SelectedWorkspace?.Entries.Remove(entryVm);
            SelectedWorkspace?.NotifyEditingChanged();
            ShowSuccessToast(_loc.GetString("status.workspaces.entryMoved", targetWorkspace.Name));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move entry to workspace");
            ShowErrorToast(_loc.GetString("status.workspaces.entryMoveFailed"));
        }
    }

    /// <summary>
    /// Flips IsActive optimistically and stores the entry. On success it snapshots so the toggle
    /// does not count as an unsaved edit, and on failure it flips the flag back.
    /// </summary>
    [RelayCommand]
    private async Task ToggleEntryActiveAsync(WorkspaceEntryItemViewModel? entryVm)
    {
        if (entryVm is null)
            return;

        entryVm.IsActive = !entryVm.IsActive;

        try
        {
            var entry = entryVm.ToEntry();
            await _workspaceService.UpdateEntryAsync(entry);
            entryVm.TakeSnapshot();
            _logger.LogInformation("Toggled entry {Title} active={IsActive}", entryVm.Title, entryVm.IsActive);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle entry active state");
            entryVm.IsActive = !entryVm.IsActive;
        }
    }

    /// <summary>
    /// Only switches edit mode. Nothing is stored or reverted here, and the parent is told so it
    /// can update its editing state.
    /// </summary>
    [RelayCommand]
    private void ToggleEditEntry(WorkspaceEntryItemViewModel? entryVm)
    {
        if (entryVm is null)
            return;

        entryVm.IsEditing = !entryVm.IsEditing;
        SelectedWorkspace?.NotifyEditingChanged();
    }

    /// <summary>
    /// Backs out of editing. New, unstored entries are simply removed. Existing entries with
    /// changes ask for confirmation when the hook is present and then revert to their snapshot.
    /// </summary>
    [RelayCommand]
    private async Task CancelEditEntryAsync(WorkspaceEntryItemViewModel? entryVm)
    {
        if (entryVm is null)
            return;

        if (entryVm.IsNew)
        {
            SelectedWorkspace?.Entries.Remove(entryVm);
            SelectedWorkspace?.NotifyEditingChanged();
            return;
        }

        // A declined prompt leaves the entry in edit mode with its changes.
        if (entryVm.IsDirty && ConfirmDiscardAction is not null)
        {
            if (!await ConfirmDiscardAction())
                return;
        }

        entryVm.RevertToSnapshot();
        entryVm.IsEditing = false;
        SelectedWorkspace?.NotifyEditingChanged();
    }

    /// <summary>
    /// Returns text from the first desktop window whose TopLevel exposes a clipboard. It returns
    /// null for non-desktop lifetimes or when no window has a clipboard.
    /// </summary>
    private static async Task<string?> GetClipboardTextAsync()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                var topLevel = window as TopLevel;
                if (topLevel?.Clipboard is not null)
                {
                    return await topLevel.Clipboard.TryGetTextAsync();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// One picker item per WorkspaceEntryCategory value. Its display name uses the key from
    /// CategoryToKey.
    /// </summary>
    private IReadOnlyList<CategoryPickerItem> BuildEntryCategoryItems()
    {
        return Enum.GetValues<WorkspaceEntryCategory>()
            .Select(c => new CategoryPickerItem
            {
                Category = c,
                DisplayName = _loc.GetString($"settings.workspaces.category.{CategoryToKey(c)}")
            })
            .ToList();
    }

    /// <summary>
    /// One menu item per category that has presets. Each holds that category's presets with
    /// localized titles and tooltips.
    /// </summary>
    private IReadOnlyList<CategoryPresetItem> BuildCategoryPresetMenuItems()
    {
        return WorkspacePresetLibrary.CategoriesWithPresets
            .Select(category => new CategoryPresetItem
            {
                Category = category,
                DisplayName = _loc.GetString($"settings.workspaces.category.{CategoryToKey(category)}"),
                Tooltip = _loc.GetString($"settings.workspaces.category.{CategoryToKey(category)}.tooltip"),
                Presets = WorkspacePresetLibrary.GetByCategory(category)
                    .Select(p => new PresetMenuItem
                    {
                        Definition = p,
                        DisplayName = _loc.GetString(p.TitleKey),
                        Tooltip = _loc.GetString(p.TooltipKey)
                    })
                    .ToList()
            })
            .ToList();
    }

    /// <summary>
    /// Values without their own case map to "customInstruction", so a category missing from this
    /// switch shows the custom-instruction label.
    /// </summary>
    private static string CategoryToKey(WorkspaceEntryCategory category) => category switch
    {
        WorkspaceEntryCategory.ToneAdjustment => "toneAdjustment",
        WorkspaceEntryCategory.OutputStyle => "outputStyle",
        WorkspaceEntryCategory.DomainContext => "domainContext",
        WorkspaceEntryCategory.CustomInstruction => "customInstruction",
        _ => "customInstruction"
    };

    /// <summary>
    /// Lets the view fetch localized text through this view model.
    /// </summary>
    public string GetLocalizedString(string key) => _loc.GetString(key);

    /// <summary>
    /// Every entry view model shares the cached category list. Callers set DirtyChanged and
    /// CategoryGroupChanged themselves afterwards.
    /// </summary>
    private WorkspaceEntryItemViewModel CreateEntryViewModel(WorkspaceEntry entry, bool isEditing = false)
    {
        return new WorkspaceEntryItemViewModel(entry)
        {
            CategoryPickerItems = EntryCategoryItems,
            IsEditing = isEditing
        };
    }

    /// <summary>
    /// Returns one (tag, workspace name) pair for each match with another workspace, ignoring case.
    /// For example, tags "a, b" against a workspace "X" holding "B, c" give ("b", "X"). A tag found
    /// in two other workspaces gives two pairs.
    /// </summary>
    private List<(string Tag, string ConflictingWorkspaceName)> FindTagConflicts(Guid currentWorkspaceId, IEnumerable<string> tags)
    {
        var conflicts = new List<(string Tag, string ConflictingWorkspaceName)>();
        var tagList = tags.ToList();

        foreach (var ws in Workspaces)
        {
            // The current workspace and workspaces with blank tag text are skipped.
            if (ws.Id == currentWorkspaceId || string.IsNullOrWhiteSpace(ws.TagsText))
                continue;

            var wsTags = WorkspaceItemViewModel.ParseCommaSeparated(ws.TagsText);
            foreach (var tag in tagList)
            {
                if (wsTags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)))
                    conflicts.Add((tag, ws.Name));
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Removes every conflicting tag, ignoring case, from all other workspaces that hold it. Each
    /// changed workspace is stored and snapshotted in turn, so its view model does not show as
    /// dirty.
    /// </summary>
    private async Task RemoveConflictingTagsFromOtherWorkspacesAsync(Guid currentWorkspaceId, List<(string Tag, string ConflictingWorkspaceName)> conflicts)
    {
        var tagsToRemove = conflicts.Select(c => c.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var workspace in Workspaces)
        {
            if (workspace.Id == currentWorkspaceId) continue;

            var wsTags = WorkspaceItemViewModel.ParseCommaSeparated(workspace.TagsText);
            var updatedTags = wsTags.Where(t => !tagsToRemove.Contains(t)).ToList();

            // A workspace is written only if at least one tag was removed. Its tags are stored
            // again joined with ", ".
            if (updatedTags.Count != wsTags.Count)
            {
                workspace.TagsText = string.Join(", ", updatedTags);
                var ws = workspace.ToWorkspace();
                await _workspaceService.UpdateWorkspaceAsync(ws);
                workspace.TakeSnapshot();
                _logger.LogInformation("Removed conflicting tags from workspace '{Name}': {Tags}",
                    workspace.Name, string.Join(", ", tagsToRemove));
            }
        }
    }

    /// <summary>
    /// The service may raise this event on any thread. Posting to the Avalonia UI thread keeps the
    /// reload and the collection changes on the dispatcher.
    /// </summary>
    private void OnWorkspacesChangedFromSync(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () => await RefreshFromSyncAsync());
    }

    private async Task RefreshFromSyncAsync()
    {
        try
        {
            // Never blow away unsaved in-flight edits — a sibling (e.g. the other desktop)
            // may push a new workspace revision while the user is mid-edit here. Skip the
            // refresh; the next sync event (after a save or on idle) will pick it up.
            var current = SelectedWorkspace;
            // Any unsaved change, whether on the workspace, an entry in edit mode or a dirty
            // entry, skips the reload entirely instead of merging.
            if (current is not null &&
                (current.IsDirty || current.Entries.Any(en => en.IsEditing || en.IsDirty)))
            {
                _logger.LogInformation(
                    "Sync refresh skipped — unsaved edits in the Workspaces editor; will refresh on the next sync event");
                return;
            }

            // The id is saved before the reload because LoadWorkspacesAsync replaces every item
            // instance.
            var selectedId = SelectedWorkspace?.Id;

            await LoadWorkspacesAsync();

            if (selectedId.HasValue)
            {
                // If the workspace no longer exists, this sets SelectedWorkspace to null, which
                // returns to the grid. If it does exist, selecting it again reloads its entries
                // and pickers.
                var restored = Workspaces.FirstOrDefault(w => w.Id == selectedId.Value);
                SelectedWorkspace = restored;
            }

            _logger.LogInformation("Workspace list refreshed after intranet sync push");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh workspaces after sync push");
        }
    }

    /// <summary>
    /// Removes the sync handler, so the long-lived workspace service no longer holds this view
    /// model or refreshes it.
    /// </summary>
    public void Dispose()
    {
        _workspaceService.WorkspacesChanged -= OnWorkspacesChangedFromSync;
    }
}
