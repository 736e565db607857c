/*
 * Acts as the settings window's coordinator. It holds one sub-view-model per tab, tracks the
 * selected tab and sub-tabs, and blocks leaving a page with unsaved edits until the user confirms.
 * LoadSettingsAsync fills every sub-view-model once and then sets _isLoaded, and until that flag
 * is set, tab-driven loads, external-change syncing and all three persist paths do nothing. Every
 * save path reloads the stored settings, overlays the whole view-model state through
 * ApplyAllVmState and saves with a change kind, and the async paths then refresh the model
 * lifecycle. Saves made elsewhere arrive through SettingsChanged and reload pages that hold no
 * unsaved edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using BrasaVik.Core.Services;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.UI.Views;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// ViewModel for the settings window. Acts as composite — delegates to sub-VMs per tab.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Used to load and save settings, and its SettingsChanged event is subscribed in the
    /// constructor so that saves made elsewhere reach the pages.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly IDeviceEnvironmentSwitcher _deviceEnvironmentSwitcher;
    private readonly ILocalizationService _loc;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Set to true only at the end of a successful LoadSettingsAsync. Until then, tab switches skip
    /// page loads (History excepted), SettingsChanged events are ignored, and all three persist
    /// methods return without writing, so unloaded defaults never reach disk.
    /// </summary>
    private bool _isLoaded;

    /// <summary>
    /// Values 0 to 6 select the pages behind the Is*Selected flags. The value is -1 while account
    /// mode is on. Every change runs OnSelectedTabIndexChanged.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// GetAiModelsSettingsPage reads 0 as GlobalDefaults, 1 as OnDeviceModels and 2 as
    /// ByokProviders.
    /// </summary>
    [ObservableProperty]
    private int _aiModelsSubTabIndex;

    /// <summary>
    /// LoadConfigurationSubTab and GetConfigurationSettingsPage read 0 as General, 1 as Hotkey, 2
    /// as Audio, 3 as IntranetSync and 5 as Recordings.
    /// </summary>
    [ObservableProperty]
    private int _configurationSubTabIndex;

    /// <summary>
    /// Toggling this raises a change for DetailPanelMargin, which moves between 48 and 200 pixels.
    /// </summary>
    [ObservableProperty]
    private bool _isNavCollapsed;

    /// <summary>
    /// Setting this to true forces SelectedTabIndex to -1 under the guard, so every Is*Selected
    /// flag reads false until a tab is chosen again.
    /// </summary>
    [ObservableProperty]
    private bool _isAccountMode;

    /// <summary>
    /// Raised around programmatic SelectedTabIndex assignments, which run the change handler
    /// synchronously. While it is set, that handler skips the dirty checks and leaves
    /// _previousTabIndex alone, and RunTabChangedLogic does not clear account mode.
    /// </summary>
    private bool _isNavigationGuardActive;
    /// <summary>
    /// The tab the user last settled on, starting at 0. The change handler has to consult this
    /// field because SelectedTabIndex already holds the new value when the handler runs.
    /// </summary>
    private int _previousTabIndex;

    // Sub-ViewModels
    public HomeViewModel Home { get; }
    /// <summary>
    /// Assigned once in the constructor. The view binds to these directly.
    /// </summary>
    public LlmProviderSettingsViewModel LlmProvider { get; }
    public HotkeySettingsViewModel Hotkey { get; }
    public AudioSettingsViewModel Audio { get; }
    public WhisperModelSettingsViewModel WhisperModel { get; }
    public GeneralSettingsViewModel General { get; }
    public WorkspacesSettingsViewModel Workspaces { get; }
    public HistorySettingsViewModel History { get; }
    public RecordingsSettingsViewModel Recordings { get; }
    public IntranetSyncSettingsViewModel IntranetSync { get; }
    public AccountSettingsViewModel Account { get; }
    public HandsFreeSettingsViewModel HandsFree { get; }
    public GlobalDefaultModelsViewModel GlobalDefaults { get; }
    public OnDeviceModelsViewModel OnDeviceModels { get; }
    public ByokProviderSettingsViewModel ByokProviders { get; }
    public PersonalContextViewModel PersonalContext { get; }
    public GlobalVocabularyViewModel GlobalVocabulary { get; }

    /// <summary>
    /// Function injected by the view to show a confirmation dialog.
    /// Parameters: title, message, primaryButtonText, isDanger (red styling).
    /// Returns true if the user confirmed.
    /// </summary>
    public Func<string, string, string, bool, Task<bool>>? ConfirmAction { get; set; }

    /// <summary>Left margin of the detail panel, following the navigation rail width.</summary>
    public Thickness DetailPanelMargin => new(IsNavCollapsed ? 48 : 200, 0, 0, 0);

    /// <summary>
    /// These are computed flags with no change notification of their own, so
    /// NotifyAllNavigationProperties raises their changes. At most one is true, and only while
    /// account mode is off and the index is between 0 and 6.
    /// </summary>
    public bool IsHomeSelected => SelectedTabIndex == 0 && !IsAccountMode;
    public bool IsWorkspacesSelected => SelectedTabIndex == 1 && !IsAccountMode;
    public bool IsAiModelsSelected => SelectedTabIndex == 2 && !IsAccountMode;
    public bool IsHistorySelected => SelectedTabIndex == 3 && !IsAccountMode;
    public bool IsHandsFreeSelected => SelectedTabIndex == 4 && !IsAccountMode;
    public bool IsConfigurationSelected => SelectedTabIndex == 5 && !IsAccountMode;
    public bool IsVocabularySelected => SelectedTabIndex == 6 && !IsAccountMode;

    /// <summary>Returns the dirty settings page of a tab, or null if nothing in it has unsaved changes.</summary>
    private ISettingsPage? GetSettingsPage(int tabIndex) => tabIndex switch
    {
        2 => GetAiModelsSettingsPage(),
        5 => GetConfigurationSettingsPage(),
        _ => null
    };

    /// <summary>
    /// Picks the one Configuration page to revert or test. For example, if sub-tab 1 is shown,
    /// Hotkey is clean and General is dirty, the switch yields null and the fallback chain returns
    /// General. Sub-tab 5 with dirty Recordings returns Recordings before the others are checked.
    /// Returns null when every page is clean.
    /// </summary>
    private ISettingsPage? GetConfigurationSettingsPage()
    {
        // Prefer the sub-page currently shown, then any other dirty sub-page
        ISettingsPage? current = ConfigurationSubTabIndex switch
        {
            0 when General.IsDirty => General,
            1 when Hotkey.IsDirty => Hotkey,
            2 when Audio.IsDirty => Audio,
            _ => null
        };
        if (current != null)
            return current;

        // Recordings is handled outside the switch but still ranks ahead of the other dirty pages
        // whenever its sub-tab is the one shown.
        if (ConfigurationSubTabIndex == 5 && Recordings.IsDirty)
            return Recordings;

        // Fixed fallback order when the visible sub-page is clean: General, Hotkey, Audio, then
        // Recordings.
        if (General.IsDirty) return General;
        if (Hotkey.IsDirty) return Hotkey;
        if (Audio.IsDirty) return Audio;
        if (Recordings.IsDirty) return Recordings;
        return null;
    }

    /// <summary>
    /// Works like the Configuration lookup. For example, with sub-tab 2 shown and only
    /// GlobalDefaults dirty, the result is GlobalDefaults. When all three pages are clean, the
    /// result is null.
    /// </summary>
    private ISettingsPage? GetAiModelsSettingsPage()
    {
        // Prefer the sub-page currently shown, then any other dirty sub-page
        ISettingsPage? current = AiModelsSubTabIndex switch
        {
            0 when GlobalDefaults.IsDirty => GlobalDefaults,
            1 when OnDeviceModels.IsDirty => OnDeviceModels,
            2 when ByokProviders.IsDirty => ByokProviders,
            _ => null
        };
        if (current != null)
            return current;

        if (GlobalDefaults.IsDirty) return GlobalDefaults;
        if (OnDeviceModels.IsDirty) return OnDeviceModels;
        if (ByokProviders.IsDirty) return ByokProviders;
        return null;
    }

    /// <summary>
    /// Snaps the selection back to the given tab on the dispatcher, then runs the follow-up
    /// (typically a confirmation prompt that may navigate on).
    /// </summary>
    private void RevertTabAsync(int targetTab, Func<Task> followUp)
    {
        // Post runs the snap-back after the current change handler has returned, so it lands as a
        // separate change of its own. The guard keeps that change from re-running the dirty checks
        // and from touching _previousTabIndex. The Task returned by followUp is not awaited.
        Dispatcher.UIThread.Post(() =>
        {
            _isNavigationGuardActive = true;
            SelectedTabIndex = targetTab;
            _isNavigationGuardActive = false;
            followUp();
        });
    }

    /// <summary>
    /// Raises a change for every navigation flag plus IsAccountMode, because the flags depend on
    /// both SelectedTabIndex and IsAccountMode.
    /// </summary>
    private void NotifyAllNavigationProperties()
    {
        OnPropertyChanged(nameof(IsHomeSelected));
        OnPropertyChanged(nameof(IsWorkspacesSelected));
        OnPropertyChanged(nameof(IsAiModelsSelected));
        OnPropertyChanged(nameof(IsHistorySelected));
        OnPropertyChanged(nameof(IsHandsFreeSelected));
        OnPropertyChanged(nameof(IsConfigurationSelected));
        OnPropertyChanged(nameof(IsVocabularySelected));
        OnPropertyChanged(nameof(IsAccountMode));
    }

    /// <summary>
    /// Runs the load that the new tab needs. Except for History, a tab loads only once _isLoaded is
    /// set. None of the async loads here are awaited, and -1 (account mode) matches no case.
    /// </summary>
    private void RunTabChangedLogic(int value)
    {
        // Any real navigation leaves account mode. The guarded switch to -1 made by
        // OnIsAccountModeChanged skips this step, so account mode stays on in that case.
        if (IsAccountMode && !_isNavigationGuardActive)
            IsAccountMode = false;

        NotifyAllNavigationProperties();

        if (value == 0 && _isLoaded)
            Home.RefreshAsync();

        if (value == 1 && _isLoaded)
            Workspaces.LoadWorkspacesAsync();

        if (value == 2 && _isLoaded)
        {
            WhisperModel.LoadProvidersAsync();
            LlmProvider.LoadProvidersAsync();
            ByokProviders.LoadProvidersAsync();
            OnDeviceModels.RecalculateStorage();
        }

        // History is the only tab that loads before the initial settings load. Its IsVisible flag
        // is cleared on every other tab, including -1.
        History.IsVisible = value == 3;
        if (value == 3)
            History.LoadAsync();

        if (value == 4 && _isLoaded)
            HandsFree.LoadAsync();

        // Entering Configuration loads whichever sub-tab was last shown, because the sub-tab
        // handler loads nothing while another tab is selected.
        if (value == 5 && _isLoaded)
            LoadConfigurationSubTab(ConfigurationSubTabIndex);

        if (value == 6 && _isLoaded)
            GlobalVocabulary.LoadAsync();
    }

    /// <summary>
    /// Clears account mode before setting the index. Coming from account mode the index is -1, so
    /// any tab from 0 to 6 counts as a change and runs the usual dirty checks against the tab that
    /// was open before account mode.
    /// </summary>
    [RelayCommand]
    private void SelectTab(int index)
    {
        IsAccountMode = false;
        SelectedTabIndex = index;
    }

    /// <summary>
    /// Loads one Configuration sub-page when it is shown. Sub-tabs with no case here load nothing
    /// on a visit.
    /// </summary>
    private void LoadConfigurationSubTab(int subTabIndex)
    {
        switch (subTabIndex)
        {
            case 0:
            {
                // Holding Ctrl (Cmd on macOS) when opening the General page reveals the advanced options
                var showAdvanced = false;
                // Reads the modifiers from the first open SettingsWindow. Without a desktop
                // lifetime or an open window, showAdvanced stays false and the advanced options
                // are hidden.
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.Windows.OfType<Views.SettingsWindow>().FirstOrDefault() is { } settingsWindow)
                {
                    // Meta is the Cmd key on macOS. Every other OS checks Control.
                    var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
                    showAdvanced = settingsWindow.LastPointerModifiers.HasFlag(modifier);
                }
                General.SetAdvancedVisible(showAdvanced);
                // General is reloaded from disk and re-snapshotted on each visit unless it has
                // unsaved edits. Anything persisted elsewhere shows up without marking the page dirty.
                if (!General.IsDirty)
                    RefreshGeneralAsync();
                // RefreshGeneralAsync is not awaited, so the page updates once the load completes.
                return;
            }
            // IntranetSync reloads on every visit, with no dirty check.
            case 3:
                IntranetSync.LoadAsync();
                return;
            // A dirty Recordings page keeps its edits instead of being reloaded.
            case 5:
                if (!Recordings.IsDirty)
                    Recordings.LoadAsync();
                return;
        }
    }

    /// <summary>
    /// Taking the snapshot after LoadFrom makes the freshly loaded values the baseline the page
    /// compares against.
    /// </summary>
    private async Task RefreshGeneralAsync()
    {
        var settings = await _settingsService.LoadAsync();
        General.LoadFrom(settings);
        General.TakeSnapshot();
    }

    /// <summary>
    /// Runs after RevertTabAsync has already moved the selection back to fromTab, so a cancel
    /// leaves the user on the original page with the edits intact. With no ConfirmAction injected,
    /// it proceeds as if the user had confirmed. On confirm, it reverts only the page
    /// GetSettingsPage picks and then navigates under the guard.
    /// </summary>
    private async Task ConfirmAndNavigateAsync(int fromTab, int toTab)
    {
        if (ConfirmAction != null
            && !await ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.leavePage"), _loc.GetString("dialog.unsavedChanges.discard"), true))
            return;

        GetSettingsPage(fromTab)?.RevertToSnapshot();
        _isNavigationGuardActive = true;
        // The guarded assignment below skips the handler's bookkeeping, so the new tab is recorded
        // as previous here, before that assignment.
        _previousTabIndex = toTab;
        SelectedTabIndex = toTab;
        _isNavigationGuardActive = false;
    }

    /// <summary>
    /// Same confirm-then-navigate flow as ConfirmAndNavigateAsync, but it discards the open
    /// workspace's edits and closes the detail view by clearing SelectedWorkspace before moving to
    /// toTab.
    /// </summary>
    private async Task ConfirmAndCloseWorkspaceDetailAsync(int fromTab, int toTab)
    {
        if (ConfirmAction != null
            && !await ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.leaveWorkspace"), _loc.GetString("dialog.unsavedChanges.discard"), true))
            return;

        Workspaces.SelectedWorkspace?.RevertToSnapshot();
        Workspaces.SelectedWorkspace = null;
        _isNavigationGuardActive = true;
        _previousTabIndex = toTab;
        SelectedTabIndex = toTab;
        _isNavigationGuardActive = false;
    }

    /// <summary>Returns true if any settings page has unsaved changes.</summary>
    public bool HasAnyDirtyPage()
    {
        // Covers Hotkey, Audio, General, Recordings and the three AI model pages only. The
        // SettingsChanged handler uses it to decide whether a full reload would overwrite local
        // edits.
        return Hotkey?.IsDirty == true
            || Audio?.IsDirty == true
            || General?.IsDirty == true
            || Recordings?.IsDirty == true
            || GlobalDefaults.IsDirty
            || OnDeviceModels.IsDirty
            || ByokProviders.IsDirty;
    }

    /// <summary>
    /// The most recently loaded settings. It is replaced by LoadSettingsAsync, by a successful
    /// platform retry, and by the SettingsChanged handler after a page-specific sync.
    /// </summary>
    private AppSettings _originalSettings = new();

    // The sections the pages loaded by LoadSettingsAsync show and save.
    private static readonly IReadOnlySet<string> PageSections = Core.Settings.JsonSettingsService.SectionsOf(SettingsChangeKind.Hotkeys | SettingsChangeKind.Audio
        | SettingsChangeKind.General | SettingsChangeKind.ModelLifecycle | SettingsChangeKind.Workspaces);

    public string AppVersion { get; } = "v" + (typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>
    /// Only stores the dependencies and wires callbacks between the child view-models and this one.
    /// No settings are read here; that happens in LoadSettingsAsync.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settingsService,
        ILocalizationService localizationService,
        HomeViewModel home,
        LlmProviderSettingsViewModel llmProvider,
        HotkeySettingsViewModel hotkey,
        AudioSettingsViewModel audio,
        WhisperModelSettingsViewModel whisperModel,
        GeneralSettingsViewModel general,
        WorkspacesSettingsViewModel workspaces,
        HistorySettingsViewModel history,
        IntranetSyncSettingsViewModel intranetSync,
        AccountSettingsViewModel account,
        HandsFreeSettingsViewModel handsFree,
        GlobalDefaultModelsViewModel globalDefaults,
        OnDeviceModelsViewModel onDeviceModels,
        ByokProviderSettingsViewModel byokProviders,
        ILogger<SettingsViewModel> logger,
        PersonalContextViewModel personalContext,
        GlobalVocabularyViewModel globalVocabulary,
        RecordingsSettingsViewModel recordings,
        IDeviceEnvironmentSwitcher deviceEnvironmentSwitcher,
        Abstractions.Statistics.IUsageStatisticsService? usageStatisticsService = null)
    {
        _settingsService = settingsService;
        _deviceEnvironmentSwitcher = deviceEnvironmentSwitcher;
        _loc = localizationService;
        _logger = logger;

        Home = home;

        // Wire Home dashboard navigation and statistics dialog
        Home.NavigateToTab = (tabIndex, subTabIndex) =>
        {
            // The tab is set first, so the usual dirty-page guard applies. A negative subTabIndex
            // leaves the current sub-tab unchanged.
            SelectedTabIndex = tabIndex;
            if (tabIndex == (int)SettingsTab.AiModels && subTabIndex >= 0)
                AiModelsSubTabIndex = subTabIndex;
            if (tabIndex == (int)SettingsTab.Configuration && subTabIndex >= 0)
                ConfigurationSubTabIndex = subTabIndex;
        };

        // With no statistics service supplied, OpenStatisticsDialog is not assigned here.
        if (usageStatisticsService != null)
        {
            Home.OpenStatisticsDialog = async () =>
            {
                // The dialog opens only over an existing SettingsWindow. Without one, the call
                // does nothing.
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.Windows.OfType<Views.SettingsWindow>().FirstOrDefault() is { } settingsWindow)
                {
                    await Views.UsageStatisticsDialog.ShowAsync(settingsWindow, usageStatisticsService);
                }
            };
        }
        LlmProvider = llmProvider;
        Hotkey = hotkey;
        Audio = audio;
        WhisperModel = whisperModel;
        General = general;
        Workspaces = workspaces;
        History = history;
        IntranetSync = intranetSync;
        Account = account;
        Recordings = recordings;
        HandsFree = handsFree;
        GlobalDefaults = globalDefaults;
        OnDeviceModels = onDeviceModels;
        ByokProviders = byokProviders;
        PersonalContext = personalContext;
        GlobalVocabulary = globalVocabulary;

        // Wire GlobalVocabulary "Contextual Vocabulary" cross-link — flip to Configuration tab,
        // Personal sub-tab so the user can author their personal context without leaving the section.
        GlobalVocabulary.NavigateToPersonalConfig = () =>
        {
            // The tab is switched before the sub-tab, so the sub-tab handler sees Configuration
            // selected, provided the dirty guard did not snap back.
            SelectedTabIndex = (int)SettingsTab.Configuration;
            ConfigurationSubTabIndex = (int)ConfigSubTab.Personal;
        };

        // Reactive: refresh audio device name when ASR mode changes
        WhisperModel.PropertyChanged += (_, e) =>
        {
            // Keeps Audio in step with later ASR mode changes. LoadSettingsAsync sets the initial
            // value itself, because this handler fires only on a change.
            if (e.PropertyName == nameof(WhisperModelSettingsViewModel.IsCloudMode))
                Audio.IsCloudAsr = WhisperModel.IsCloudMode;
        };

        // Sync the General and Audio pages and _originalSettings when settings are persisted elsewhere.
        // Defensive: if a page IsDirty, the local VM state is newer than what we'd be displaying —
        // skip it to avoid overwriting an in-progress local edit.
        _settingsService.SettingsChanged += (_, e) =>
        {
            // The event may be raised off the UI thread. Post moves the work onto the dispatcher
            // before any page is touched.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // Ignored before the initial load, so pages are filled only by LoadSettingsAsync.
                if (!_isLoaded) return;
                // A change made elsewhere to what a page shows (onboarding, tray and hotkey toggles) reloads
                // it unless it holds unsaved edits, so the page shows and saves the current settings.
                if (e.HasChanges(SettingsChangeKind.WakeWord) && e.SavedBy != "HandsFree" && !HandsFree.IsDirty)
                    await HandsFree.LoadAsync();
                // A save not tagged "User" that touches a section these pages show triggers a full
                // reload, as long as no tracked page is dirty. For example, a Hotkeys save by
                // "AutoSave" overlaps PageSections and reloads everything. Saves from
                // PersistPageAsync are tagged "User" and fall through to the targeted syncs below.
                if (e.SavedBy != "User" && PageSections.Overlaps(Core.Settings.JsonSettingsService.SectionsOf(e.ChangeKind)) && !HasAnyDirtyPage())
                {
                    await LoadSettingsAsync();
                    return;
                }
                // Records whether a targeted sync ran. Only then is the event's settings object
                // adopted as _originalSettings.
                bool handled = false;
                // Sync GeneralSettingsViewModel after preferred languages are persisted
                if (e.HasChanges(SettingsChangeKind.PreferredLanguages) && !General.IsDirty)
                {
                    General.LoadFrom(e.Settings);
                    General.TakeSnapshot();
                    handled = true;
                }
                // Audio is reloaded and re-snapshotted only while it has no unsaved edits, so an
                // in-progress local edit is never overwritten.
                if (e.HasChanges(SettingsChangeKind.Audio) && !Audio.IsDirty)
                {
                    await Audio.LoadFromAsync(e.Settings.SelectedAudioDeviceId, e.Settings.SoundEffectsEnabled, e.Settings, e.Settings.DictationMode);
                    Audio.TakeSnapshot();
                    handled = true;
                }
                if (handled)
                {
                    _originalSettings = e.Settings;
                }
            });
        };

        // Wire save callbacks — each sub-VM persists only its own slice
        Hotkey.PersistAsync = () => PersistPageAsync(SettingsChangeKind.Hotkeys);
        // Each page saves through PersistPageAsync with its own change kind. The full view-model
        // state is still applied, but the kind decides what is written and which side effects run.
        Audio.PersistAsync = () => PersistPageAsync(SettingsChangeKind.Audio);
        // General saves under two kinds at once: its own and PersonalContext.
        General.PersistAsync = () => PersistPageAsync(SettingsChangeKind.General | SettingsChangeKind.PersonalContext);
        // The Provider kind makes PersistPageAsync store the ASR API key first, then re-sync the
        // platform catalog and reload the model lifecycle.
        WhisperModel.PersistAsync = () => PersistPageAsync(SettingsChangeKind.Provider);
        // The TieredModels kind also persists the active text model's token limit.
        LlmProvider.PersistAsync = () => PersistPageAsync(SettingsChangeKind.TieredModels);
        GlobalDefaults.PersistAsync = () => PersistPageAsync(SettingsChangeKind.ModelLifecycle);
        // GlobalDefaults and OnDeviceModels share ModelLifecycle, so saving either one writes that
        // section and reloads the lifecycle manager.
        OnDeviceModels.PersistAsync = () => PersistPageAsync(SettingsChangeKind.ModelLifecycle);

        // Wire per-page revert-if-dirty callbacks for navigation-away confirmation
        Hotkey.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        // Every page prompt works the same way: it returns the user's answer, or true when no
        // ConfirmAction has been injected, so the discard goes ahead without a prompt. Only the
        // Workspaces prompt uses a different message key.
        Audio.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        General.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        WhisperModel.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        LlmProvider.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        GlobalDefaults.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        OnDeviceModels.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        Recordings.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        PersonalContext.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardPage"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
        Workspaces.ConfirmDiscardAction = () => ConfirmAction != null
            ? ConfirmAction(_loc.GetString("dialog.unsavedChanges.title"), _loc.GetString("dialog.unsavedChanges.discardWorkspace"), _loc.GetString("dialog.unsavedChanges.discard"), true)
            : Task.FromResult(true);
    }

    /// <summary>Loads all settings from disk and populates sub-ViewModels.</summary>
    public async Task LoadSettingsAsync()
    {
        // IsBusy covers the whole load and is cleared in finally, even on failure.
        IsBusy = true;
        try
        {
            // Everything below reads from this one loaded copy.
            _originalSettings = await _settingsService.LoadAsync();

            LlmProvider.LoadFrom(_originalSettings.LlmProvider);
            // Hotkey is filled from six separate stored hotkeys, one loader for each.
            Hotkey.LoadFrom(_originalSettings.ActivationHotkey);
            Hotkey.LoadSecondaryFrom(_originalSettings.SecondaryActivationHotkey);
            Hotkey.LoadCommandFrom(_originalSettings.CommandModeHotkey);
            Hotkey.LoadSmartInjectionFrom(_originalSettings.SmartInjectionToggleHotkey);
            Hotkey.LoadAiRefinementFrom(_originalSettings.AiRefinementToggleHotkey);
            Hotkey.LoadHandsFreeFrom(_originalSettings.HandsFreeToggleHotkey);
            // Audio takes the device, sound-effects flag and dictation mode separately, plus the
            // full settings object.
            await Audio.LoadFromAsync(_originalSettings.SelectedAudioDeviceId, _originalSettings.SoundEffectsEnabled, _originalSettings, _originalSettings.DictationMode);
            WhisperModel.LoadFrom(_originalSettings.WhisperModel, _originalSettings.SelectedAsrModelId);
            WhisperModel.UseGpuForDictation = _originalSettings.UseGpuForDictation;
            WhisperModel.LoadAsrFrom(_originalSettings.AsrProvider);
            // The ASR API key is loaded separately from the settings file contents.
            await WhisperModel.LoadAsrApiKeyAsync();
            // Load AI provider dropdown items before populating model pickers
            await WhisperModel.LoadProvidersAsync();
            // Both provider lists must be filled first, because the model lookups below search
            // AvailableTextModels and AvailableAsrModels.
            await LlmProvider.LoadProvidersAsync();
            // Pick the selected model from available models by ID
            if (_originalSettings.ActiveTextProcessingModelId is { } textModelId)
            {
                // Fallback chain: the stored id, then the admin default, then the first platform
                // model the user may use, else null. For example, a stored id that is missing from
                // an unfetched catalog, with no admin default and no platform models, leaves null,
                // and that triggers the retry further down.
                LlmProvider.ActiveTextModel = LlmProvider.AvailableTextModels.FirstOrDefault(m => m.ModelId == textModelId)
                    ?? FindAdminDefaultTextModel()
                    ?? LlmProvider.AvailableTextModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
            }
            else if (_originalSettings.LlmProvider.Mode == Abstractions.Llm.LlmProviderMode.Local &&
                     !string.IsNullOrEmpty(_originalSettings.LlmProvider.ActiveLocalModelId))
            {
                // With no stored active id, local mode with a chosen local model resolves through
                // the provider's own local lookup.
                LlmProvider.ActiveTextModel = LlmProvider.FindActiveLocalTextModel();
            }
            else
            {
                // With neither a stored id nor a local model, the admin default or the first
                // usable platform model is chosen.
                LlmProvider.ActiveTextModel = FindAdminDefaultTextModel()
                    ?? LlmProvider.AvailableTextModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
            }

            if (_originalSettings.ActiveSpeechRecognitionModelId is { } asrModelId)
            {
                // Same three-step fallback as the text model, applied to speech recognition.
                WhisperModel.ActiveAsrModel = WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.ModelId == asrModelId)
                    ?? FindAdminDefaultAudioModel()
                    ?? WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
            }
            else if (_originalSettings.AsrProvider.Mode == AsrProviderMode.Local &&
                     !string.IsNullOrEmpty(_originalSettings.SelectedAsrModelId))
            {
                // Local ASR mode with a selected model id resolves through the local lookup.
                WhisperModel.ActiveAsrModel = WhisperModel.FindActiveLocalAsrModel();
            }
            else
            {
                // Otherwise the admin default audio model is used, falling back to the first
                // usable platform model.
                WhisperModel.ActiveAsrModel = FindAdminDefaultAudioModel()
                    ?? WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
            }

            
            
            
            // General and Workspaces load after the model pickers. Audio.IsCloudAsr is set
            // directly because the PropertyChanged wiring only reacts to later changes.
            General.LoadFrom(_originalSettings);
            Audio.IsCloudAsr = WhisperModel.IsCloudMode;
            await General.LoadPreferredLanguagesAsync();
            Workspaces.LoadFrom(_originalSettings);
            await Workspaces.LoadWorkspacesAsync();
            // Home refreshes last, once every other page holds loaded values.
            await Home.RefreshAsync();

            // Auto-persist workspace changes (PII toggle, LLM provider, excluded devices)
            Workspaces.AutoPersistAsync = () => PersistPageAsync(SettingsChangeKind.Workspaces);

            // Retry if user had a platform model selected but platform fetch hasn't completed yet.
            // This handles the race condition where settings open before auth/catalog is ready.
            var needsPlatformRetry = _originalSettings.ActiveTextProcessingModelId.HasValue
                && LlmProvider.ActiveTextModel == null;
            // True when a stored ASR id could not be matched, which is often because the platform
            // catalog has not arrived yet.
            var needsAsrRetry = _originalSettings.ActiveSpeechRecognitionModelId.HasValue
                && WhisperModel.ActiveAsrModel == null;

            // Also retry if platform models aren't loaded yet — this handles the account→revert→reopen
            // flow where the user's settings don't reference a platform model (default), but the
            // platform catalog fetch was still in-flight during the first settings load.
            var noPlatformTextModels = !LlmProvider.AvailableTextModels.Any(m => m.Category == ModelCategory.Platform);
            // Each of the two no-platform flags is true when its list contains no platform models
            // at all.
            var noPlatformAsrModels = !WhisperModel.AvailableAsrModels.Any(m => m.Category == ModelCategory.Platform);
            var userUsingDefaultPlatformModel = !_originalSettings.ActiveTextProcessingModelId.HasValue
                && !_originalSettings.ActiveSpeechRecognitionModelId.HasValue;
            // Covers users who never picked a model. For example, with no stored ids and no
            // platform ASR models yet, this is true and a retry starts.
            var needsPlatformModelsLoad = userUsingDefaultPlatformModel && (noPlatformTextModels || noPlatformAsrModels);

            // A retry starts when a stored pick is missing while either platform list is empty, or
            // when a default user lacks platform models. A stored id that is not found while both
            // platform lists are populated starts no retry, and the pick stays as resolved above.
            if (((needsPlatformRetry || needsAsrRetry) && (noPlatformTextModels || noPlatformAsrModels)) || needsPlatformModelsLoad)
            {
                // Fire-and-forget. The load finishes without waiting for the retry, which may
                // update the pickers up to about six seconds later.
                _ = RetryPlatformModelRestoreAsync();
            }

            // Snapshots are taken after every page is filled, so values set by the load itself do
            // not count as unsaved edits.
            Hotkey.TakeSnapshot();
            Audio.TakeSnapshot();
            General.TakeSnapshot();
            WhisperModel.TakeSnapshot();
            LlmProvider.TakeSnapshot();
            GlobalDefaults.TakeSnapshot();
            // OnDeviceModels is initialised before its snapshot, so the snapshot captures the
            // initialised state.
            await OnDeviceModels.InitializeAsync();
            OnDeviceModels.TakeSnapshot();
            await ByokProviders.LoadProvidersAsync();
            // Set last. If any step above throws, the flag is not set here, and tab loads and
            // saves stay blocked.
            _isLoaded = true;

            _logger.LogInformation("Settings loaded: hotkey={Hotkey}, privacyTier={Tier}",
                Hotkey.DisplayName, General.SelectedPrivacyTier);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load settings");
            // The user sees a localized toast, and the exception is only logged.
            ShowErrorToast(_loc.GetString("status.failedToLoadSettings"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Retries platform model restore with increasing delays. The initial load races with FetchModelsAsync —
    /// on a fresh login the catalog may not be available yet. This gives it time to arrive (up to ~6s).
    /// </summary>
    private async Task RetryPlatformModelRestoreAsync()
    {
        // Waits 1, 2 and 3 seconds, so attempts come about 1, 3 and 6 seconds after the start,
        // plus the fetch time of each attempt.
        int[] delays = [1000, 2000, 3000]; // 1s, 2s, 3s = 6s total wait
        for (int i = 0; i < delays.Length; i++)
        {
            await Task.Delay(delays[i]);
            _logger.LogInformation("Retrying platform model load (attempt {Attempt}/{Max})", i + 1, delays.Length);

            // Force re-fetch of platform models
            await LlmProvider.LoadProvidersAsync();
            // Both lists are refreshed on every attempt, even if only one of them was missing
            // platform models.
            await WhisperModel.LoadProvidersAsync();

            // Check if platform models are now available
            var hasPlatformModels = LlmProvider.AvailableTextModels.Any(m => m.Category == ModelCategory.Platform)
                || WhisperModel.AvailableAsrModels.Any(m => m.Category == ModelCategory.Platform);

            // Stops at the first attempt where either list has any platform model, even if the
            // other list is still empty.
            if (hasPlatformModels)
            {
                // Re-apply selection now that the catalog is available
                _originalSettings = await _settingsService.LoadAsync();

                // A stored id is always re-resolved, with the usual fallback chain.
                if (_originalSettings.ActiveTextProcessingModelId is { } textId)
                {
                    LlmProvider.ActiveTextModel = LlmProvider.AvailableTextModels.FirstOrDefault(m => m.ModelId == textId)
                        ?? FindAdminDefaultTextModel()
                        ?? LlmProvider.AvailableTextModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
                }
                else if (LlmProvider.ActiveTextModel == null)
                {
                    LlmProvider.ActiveTextModel = FindAdminDefaultTextModel()
                        ?? LlmProvider.AvailableTextModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
                }

                // The ASR pick follows the same rules as the text pick.
                if (_originalSettings.ActiveSpeechRecognitionModelId is { } asrId)
                {
                    WhisperModel.ActiveAsrModel = WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.ModelId == asrId)
                        ?? FindAdminDefaultAudioModel()
                        ?? WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
                }
                else if (WhisperModel.ActiveAsrModel == null)
                {
                    WhisperModel.ActiveAsrModel = FindAdminDefaultAudioModel()
                        ?? WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.Category == ModelCategory.Platform && CanUse(m));
                }

                _logger.LogInformation("Retry restore: ActiveTextModel={Text}, ActiveAsrModel={Asr}",
                    LlmProvider.ActiveTextModel?.DisplayName ?? "<none>",
                    WhisperModel.ActiveAsrModel?.DisplayName ?? "<none>");

                // Take fresh snapshots only for the models we just (re)picked — don't reset other pages' dirty state
                LlmProvider.TakeSnapshot();
                // Re-snapshotting makes the new picks the baseline, so they do not show as unsaved
                // edits.
                WhisperModel.TakeSnapshot();
                GlobalDefaults.TakeSnapshot();

                _logger.LogInformation("Platform models loaded on retry: {TextCount} text, {AsrCount} audio",
                    LlmProvider.AvailableTextModels.Count(m => m.Category == ModelCategory.Platform),
                    WhisperModel.AvailableAsrModels.Count(m => m.Category == ModelCategory.Platform));
                // Returns on success. The warning below is logged only after all three attempts
                // find nothing.
                return;
            }
        }

        _logger.LogWarning("Platform models still unavailable after {Max} retries — user may need to reopen settings", delays.Length);
    }

    // A fallback pick is never a model the user can't use (the picker's tier rule).
    private bool CanUse(ModelPickerItem m) => !Controls.ModelSelector.NeedsPro(m) || WhisperModel.IsProTier || WhisperModel.IsTrialPro;

    /// <summary>
    /// Resolves the catalog from App.Services. It returns null when the catalog service is not
    /// registered, when it has no default text model, or when that model is missing from the list
    /// or not usable. The catalog id is converted with OnDeviceModelId.ForPlatform so that it
    /// matches picker ModelIds.
    /// </summary>
    private ModelPickerItem? FindAdminDefaultTextModel()
    {
        var catalog = App.Services.GetService<PlatformModelCatalogService>();
        if (catalog?.DefaultTextModelId is not { } adminDefault) return null;
        var defaultGuid = OnDeviceModelId.ForPlatform(adminDefault);
        return LlmProvider.AvailableTextModels.FirstOrDefault(m => m.ModelId == defaultGuid && CanUse(m));
    }

    /// <summary>
    /// The same lookup as FindAdminDefaultTextModel, run against the audio default and the ASR
    /// model list.
    /// </summary>
    private ModelPickerItem? FindAdminDefaultAudioModel()
    {
        var catalog = App.Services.GetService<PlatformModelCatalogService>();
        if (catalog?.DefaultAudioModelId is not { } adminDefault) return null;
        var defaultGuid = OnDeviceModelId.ForPlatform(adminDefault);
        return WhisperModel.AvailableAsrModels.FirstOrDefault(m => m.ModelId == defaultGuid && CanUse(m));
    }

    /// <summary>Populates all sub-VM state into the given AppSettings object.</summary>
    private void ApplyAllVmState(AppSettings settings)
    {
        // Overwrites every field listed here, whichever page triggered the save. Fields not
        // assigned here keep the values loaded from disk.
        settings.LlmProvider = LlmProvider.ToSettings();
        settings.ActivationHotkey = Hotkey.ToSettings();
        settings.SecondaryActivationHotkey = Hotkey.ToSecondarySettings();
        settings.CommandModeHotkey = Hotkey.ToCommandSettings();
        settings.AiRefinementToggleHotkey = Hotkey.ToAiRefinementSettings();
        settings.HandsFreeToggleHotkey = Hotkey.ToHandsFreeSettings();
        settings.SelectedAudioDeviceId = Audio.PreferredDeviceId;
        settings.SoundEffectsEnabled = Audio.SoundEffectsEnabled;
        settings.WhisperModeEnabled = Audio.WhisperModeEnabled;
        settings.AudioProcessing = Audio.ToAudioProcessingSettings();
        settings.WhisperModel = WhisperModel.SelectedModelSize;
        settings.SelectedAsrModelId = WhisperModel.SelectedAsrModelStringId;
        settings.UseGpuForDictation = WhisperModel.UseGpuForDictation;
        settings.DictationMode = Audio.SelectedDictationMode;
        settings.PrivacyTier = General.SelectedPrivacyTier;
        settings.OverlayPosition = General.SelectedOverlayPosition;
        settings.BalloonPosition = General.SelectedBalloonPosition;
        settings.OverlayStyle = General.SelectedOverlayStyle;
        settings.TextInjectionMode = General.SelectedTextInjectionMode;
        settings.RdpNewlineMode = General.SelectedRdpNewlineMode;
        settings.AiRefinementEnabled = General.AiRefinementEnabled;
        settings.SmartSpaceInjectionEnabled = General.SmartSpaceInjectionEnabled;
        settings.TeamDictionaryEnabled = General.TeamDictionaryEnabled;
        settings.SilenceTimeoutSeconds = Audio.SilenceTimeoutSeconds;
        settings.MaxRecordingDurationSeconds = Audio.MaxRecordingDurationSeconds;
        settings.DebugLoggingEnabled = General.DebugLoggingEnabled;
        settings.VerbosePromptLoggingEnabled = General.VerbosePromptLoggingEnabled;
        settings.AutoStartEnabled = General.AutoStartEnabled;
        settings.StartMinimized = General.StartMinimized;
        settings.AsrProvider = WhisperModel.ToAsrSettings();
        settings.ModelMemory = General.ToModelMemorySettings();
        settings.Storage = General.ToStorageSettings();
        settings.Workspaces = Workspaces.ToSettings();
        settings.SmartInjectionToggleHotkey = Hotkey.ToSmartInjectionSettings();
        // Falls back to "en" when General returns no default language code.
        settings.DefaultLanguage = General.GetDefaultLanguageCode() ?? "en";
        settings.UiLanguage = General.GetSelectedUiLanguageCode();
        settings.Theme = General.GetSelectedTheme();
        // A null pick writes null, which clears the stored model id.
        settings.ActiveSpeechRecognitionModelId = WhisperModel.ActiveAsrModel?.ModelId;
        settings.ActiveTextProcessingModelId = LlmProvider.ActiveTextModel?.ModelId;
    }

    /// <summary>
    /// Maps the selected index to an environment value. An out-of-range index, such as -1, falls
    /// back to "production". A case-insensitive match with the stored environment returns early.
    /// Otherwise the switcher is asked to apply the change, and if it does not report Applied, the
    /// index is reset to the old effective environment.
    /// </summary>
    private async Task ApplySelectedEnvironmentAsync(AppSettings settings)
    {
        var oldApiEnv = settings.PlatformAccount?.ApiEnvironment;
        var selectedIndex = General.SelectedApiEnvironmentIndex;
        var newApiEnv = selectedIndex >= 0 && selectedIndex < GeneralSettingsViewModel.ApiEnvironmentNames.Count
            ? GeneralSettingsViewModel.ApiEnvironmentValues[selectedIndex]
            : "production";
        if (string.Equals(oldApiEnv, newApiEnv, StringComparison.OrdinalIgnoreCase))
            return;

        // The switcher receives the settings object being saved. PersistPageAsync compares
        // PlatformAccount afterwards to detect a switch.
        var switchOutcome = await _deviceEnvironmentSwitcher.ApplyEnvironmentChangeAsync(settings, newApiEnv);
        if (switchOutcome == DeviceEnvironmentSwitchOutcome.Applied)
        {
            General.NotifyEnvironmentChanged(newApiEnv);
            return;
        }

        var sourceEffectiveEnvironment = DeviceEnvironmentSwitcher.ResolveEffectiveEnvironmentName(oldApiEnv);
        // FindIndex yields -1 when the effective environment is not in ApiEnvironmentValues.
        General.SelectedApiEnvironmentIndex = Array.FindIndex(
            GeneralSettingsViewModel.ApiEnvironmentValues,
            value => string.Equals(value, sourceEffectiveEnvironment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Persists a specific page's settings to disk. Loads the current settings first,
    /// applies all VM state (only changed fields matter), then saves with the given ChangeKind.
    /// Only the targeted section is serialized — other sections remain untouched on disk.
    /// </summary>
    private async Task PersistPageAsync(SettingsChangeKind changeKind)
    {
        // PersistPageAsync drives a page save: it loads the stored settings, applies the state of
        // every page, handles an environment switch, runs side effects chosen by the change kind,
        // and saves tagged "User".
        if (!_isLoaded)
        {
            _logger.LogWarning("Skipping save — settings not yet loaded");
            return;
        }

        // Loading fresh means fields that no page sets keep their current on-disk values.
        var settings = await _settingsService.LoadAsync();
        ApplyAllVmState(settings);
        // Captured before ApplySelectedEnvironmentAsync runs, so a changed environment can be
        // detected afterwards.
        var environment = settings.PlatformAccount?.ApiEnvironment;
        await ApplySelectedEnvironmentAsync(settings);
        // A switch rewrites the account, which the page's own kind does not write.
        if (settings.PlatformAccount?.ApiEnvironment != environment)
            changeKind |= SettingsChangeKind.AccountInfo;

        // Stores the active text model's token limit alongside a tiered-models save.
        if (changeKind.HasFlag(SettingsChangeKind.TieredModels))
        {
            await LlmProvider.PersistActiveTextModelTokenLimitAsync();
        }

        // Storage changes (path or retention) — handle migration then refresh singletons
        if (changeKind.HasFlag(SettingsChangeKind.Storage))
        {
            // Migration runs before the path resolver and history service receive the new storage
            // settings.
            await General.HandleStorageMigrationAsync();
            var pathResolver = App.Services.GetService<IStoragePathResolver>();
            pathResolver?.Reload(settings.Storage);
            var historyService = App.Services.GetService<Abstractions.History.ITransactionHistoryService>();
            // The retention setting is converted to days for the history service, if one is
            // registered.
            if (historyService != null)
                historyService.RetentionDays = settings.Storage.HistoryRetention.ToDays();
        }

        // Save ASR API key to SecretStore BEFORE persisting settings.
        // This ensures the key is available when model lifecycle starts.
        if (changeKind.HasFlag(SettingsChangeKind.Provider))
            await WhisperModel.SaveAsrApiKeyAsync();

        // Tagged "User", so the SettingsChanged handler skips its full-reload branch for this
        // save.
        await _settingsService.SaveAsync(settings, "User", changeKind);

        // When provider mode changes, re-sync platform catalog (new mode may have different
        // model availability — e.g., Claude-only mode has Anthropic models that need re-adding)
        if (changeKind.HasFlag(SettingsChangeKind.LlmProvider) || changeKind.HasFlag(SettingsChangeKind.Provider))
        {
            // Catalog re-sync failures are logged only. By this point the settings are already
            // saved.
            try
            {
                var catalogService = App.Services.GetService<PlatformModelCatalogService>();
                var providerService = App.Services.GetService<Abstractions.Settings.IAiProviderService>();
                if (catalogService != null && providerService != null)
                {
                    var catalog = await catalogService.FetchModelsAsync(forceRefresh: true);
                    // An empty catalog skips the sync, leaving the existing built-in models as
                    // they are.
                    if (catalog.Count > 0)
                    {
                        // Flattens each catalog entry into the tuple shape the provider service
                        // expects, widening the limits to nullable ints.
                        var tuples = catalog.Select(m => (m.Id, m.DisplayName, m.Provider, m.Tier, m.Type,
                            (int?)m.MaxAudioSeconds, (int?)m.MaxContextTokens)).ToList();
                        await providerService.SyncBuiltInModelsFromCatalogAsync(tuples);
                        _logger.LogInformation("Re-synced {Count} platform models after settings save", tuples.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to re-sync platform catalog after save");
            }
        }

        // Notify model lifecycle manager of settings change (LLM, ASR, model memory or storage), so backends
        // detect provider mode changes and adopt the new backend (e.g., Local → BYOP)
        if ((changeKind & (SettingsChangeKind.LlmProvider | SettingsChangeKind.Provider | SettingsChangeKind.ModelMemory | SettingsChangeKind.Storage | SettingsChangeKind.ModelLifecycle)) != 0)
        {
            // Runs only when the change kind includes one of the five model-related kinds. Reload
            // errors are logged and do not fail the save.
            var lifecycleManager = App.Services.GetService<IModelLifecycleManager>();
            if (lifecycleManager != null)
            {
                try { await lifecycleManager.ReloadSettingsAsync(); }
                catch (Exception ex) { _logger.LogError(ex, "Failed to reload model lifecycle after settings change"); }
            }
        }

        _logger.LogInformation("Settings persisted ({ChangeKind}): hotkey={Hotkey} (key={KeyCode}), tier={Tier}",
            changeKind, settings.ActivationHotkey.DisplayName, settings.ActivationHotkey.KeyCode, settings.PrivacyTier);
    }

    /// <summary>Persists changes to disk. Called by BrasaVikApp when settings close.</summary>
    public async Task PersistCurrentSettingsAsync(string savedBy = "AutoSave")
    {
        // The same load, apply and environment pipeline as PersistPageAsync, but it saves every
        // section under the given tag, always stores the ASR API key and always reloads the
        // lifecycle. It skips the catalog re-sync, storage migration and token-limit steps.
        if (!_isLoaded)
        {
            _logger.LogWarning("Skipping save — settings not yet loaded");
            return;
        }

        var settings = await _settingsService.LoadAsync();
        ApplyAllVmState(settings);
        await ApplySelectedEnvironmentAsync(settings);

        // Save ASR API key to SecretStore before persisting settings.
        await WhisperModel.SaveAsrApiKeyAsync();

        // The default tag "AutoSave" is passed through unless the caller supplies another.
        await _settingsService.SaveAsync(settings, savedBy, SettingsChangeKind.All);

        // Notify model lifecycle manager
        var lifecycleManager = App.Services.GetService<IModelLifecycleManager>();
        if (lifecycleManager != null)
        {
            try { await lifecycleManager.ReloadSettingsAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to reload model lifecycle after settings change"); }
        }

        _logger.LogInformation("Settings persisted: hotkey={Hotkey} (key={KeyCode}), tier={Tier}",
            settings.ActivationHotkey.DisplayName, settings.ActivationHotkey.KeyCode, settings.PrivacyTier);
    }

    /// <summary>
    /// Synchronous persist. Loads, applies the current VM state and saves without any async
    /// continuations on the UI dispatcher. Safe to call from any quit path including tray Quit.
    /// </summary>
    public void PersistCurrentSettingsSync(string savedBy = "Shutdown")
    {
        // The synchronous path applies view-model state only. It skips the environment switch and
        // the lifecycle reload as well as the API key, and any exception is logged instead of
        // thrown.
        if (!_isLoaded)
        {
            _logger.LogWarning("Skipping sync save — settings not yet loaded");
            return;
        }

        try
        {
            // LoadSync + modify + SaveSync all synchronous — no async continuations,
            // no UI thread dependency. The async ASR API key save is skipped here.
            var settings = _settingsService.LoadSync();
            ApplyAllVmState(settings);
            // All sections are saved under the given tag, "Shutdown" by default.
            _settingsService.SaveSync(settings, savedBy, SettingsChangeKind.All);
            _logger.LogInformation("Settings persisted (sync): hotkey={Hotkey} (key={KeyCode}), tier={Tier}",
                settings.ActivationHotkey.DisplayName, settings.ActivationHotkey.KeyCode, settings.PrivacyTier);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist settings synchronously");
        }
    }

    /// <summary>
    /// Example: on tab 5 with General dirty, the user picks tab 2. The dirty page is found, the
    /// selection is posted back to 5, and the prompt is shown. On confirm, General is reverted,
    /// _previousTabIndex becomes 2 and tab 2 is selected under the guard. On cancel, the user stays
    /// on 5.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        // Programmatic switches still load the target tab but bypass every dirty check.
        if (_isNavigationGuardActive)
        {
            RunTabChangedLogic(value);
            return;
        }

        // Leaving a page with unsaved changes: snap back, then ask before navigating on
        if (GetSettingsPage(_previousTabIndex)?.IsDirty == true)
        {
            // The local copy is required. A lambda reading the field would see whatever value it
            // holds when the posted callback finally runs.
            var oldTab = _previousTabIndex;
            RevertTabAsync(oldTab, () => ConfirmAndNavigateAsync(oldTab, value));
            return;
        }

        // Leaving Workspaces with a workspace detail open: dirty edits prompt first, and clean
        // details simply close.
        if (_previousTabIndex == 1 && Workspaces.IsDetailMode)
        {
            if (Workspaces.SelectedWorkspace?.IsDirty == true)
            {
                var oldTab = _previousTabIndex;
                RevertTabAsync(oldTab, () => ConfirmAndCloseWorkspaceDetailAsync(oldTab, value));
                return;
            }
            Workspaces.SelectedWorkspace = null;
        }

        // Leaving Hands-Free reverts its unsaved edits with no prompt. The call is not awaited.
        if (_previousTabIndex == 4)
            HandsFree.RevertIfDirtyAsync();

        // Recorded only on an accepted user navigation.
        _previousTabIndex = value;
        RunTabChangedLogic(value);
    }

    /// <summary>
    /// Sub-tab switches load their page only while Configuration is shown after the initial load.
    /// Entering the tab later loads the current sub-tab through RunTabChangedLogic.
    /// </summary>
    partial void OnConfigurationSubTabIndexChanged(int value)
    {
        if (_isLoaded && IsConfigurationSelected)
            LoadConfigurationSubTab(value);
    }

    partial void OnIsNavCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(DetailPanelMargin));
    }

    /// <summary>
    /// When turned on, the index goes to -1 under the guard, so RunTabChangedLogic keeps account
    /// mode and _previousTabIndex still names the tab that was open before. Turning it off changes
    /// no tab by itself; SelectTab sets the index right after.
    /// </summary>
    partial void OnIsAccountModeChanged(bool value)
    {
        if (value)
        {
            _isNavigationGuardActive = true;
            SelectedTabIndex = -1;
            _isNavigationGuardActive = false;
            // The account page loads only after the initial settings load, and the call is not
            // awaited.
            if (_isLoaded)
                Account.LoadAsync();
        }
        NotifyAllNavigationProperties();
    }
}
