/*
 * Backs the General settings page with bindable fields that LoadFrom fills from AppSettings and
 * that the owner reads back through ToStorageSettings, ToModelMemorySettings and the Get… methods.
 * A GeneralSnapshot taken after a load or save drives IsDirty, and RevertToSnapshot restores it
 * while the live side effects of the change handlers are held back. UI language, theme, debug
 * logging and auto-start take effect as soon as their property changes; the other values wait for
 * the PersistAsync delegate. Preferred spoken languages, history clearing, model unloading and the
 * onboarding reset go straight to their services. HandleStorageMigrationAsync compares snapshot
 * paths with current ones, so it must run before the snapshot is retaken.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Configuration;
using BrasaVik.Core.Settings;
using BrasaVik.UI.Services;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog.Events;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// View model for the "General" settings page: UI language, theme, privacy,
/// overlay, text injection, model memory, storage paths and history retention.
/// </summary>
public partial class GeneralSettingsViewModel : ViewModelBase, ISettingsPage
{
    /// <summary>
    /// Injected services. The two nullable ones may be absent: without a settings service the
    /// injection rules editor will not open, and RerunOnboardingAsync falls back to App.Services.
    /// Some error paths log through this logger and others resolve one from App.Services.
    /// </summary>
    private readonly IPreferredLanguageService _preferredLanguageService;
    private readonly ILocalizationService _localizationService;
    private readonly ITransactionHistoryService _historyService;
    private readonly ILogger<GeneralSettingsViewModel> _logger;
    private readonly ISettingsService? _settingsService;
    private readonly IInstalledAppService? _installedAppService;

    /// <summary>
    /// Index into AvailableUiLanguages and UiLanguageDisplayNames, which are filled in the same
    /// order. Changing it switches the UI language at once unless side effects are suppressed.
    /// </summary>
    [ObservableProperty]
    private int _selectedUiLanguageIndex;

    /// <summary>
    /// 0 means System, 1 Light and 2 Dark, matching the ThemeNames order and IndexToTheme. Any
    /// other value maps to System.
    /// </summary>
    [ObservableProperty]
    private int _selectedThemeIndex;

    /// <summary>
    /// These six enum properties hold the real values that IsDirty compares and the snapshot
    /// stores. Each one has a matching Selected…Item property bound to a display list, and the Item
    /// change handlers write the chosen value back here.
    /// </summary>
    [ObservableProperty]
    private PrivacyTier _selectedPrivacyTier;

    [ObservableProperty]
    private OverlayPosition _selectedOverlayPosition;

    [ObservableProperty]
    private BalloonPosition _selectedBalloonPosition;

    [ObservableProperty]
    private OverlayStyle _selectedOverlayStyle;

    [ObservableProperty]
    private TextInjectionMode _selectedTextInjectionMode;

    [ObservableProperty]
    private NewlineMode _selectedRdpNewlineMode;

    [ObservableProperty]
    private bool _aiRefinementEnabled;

    [ObservableProperty]
    private bool _smartSpaceInjectionEnabled;

    /// <summary>
    /// Switches App.LogLevelSwitch between Debug and Warning as soon as it changes, outside a
    /// revert.
    /// </summary>
    [ObservableProperty]
    private bool _debugLoggingEnabled;

    [ObservableProperty]
    private bool _verbosePromptLoggingEnabled;

    /// <summary>
    /// Registers or unregisters auto-start through AutoStartHelper as soon as it changes, outside a
    /// revert.
    /// </summary>
    [ObservableProperty]
    private bool _autoStartEnabled;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private bool _advancedSectionVisible;

    /// <summary>
    /// Index into the parallel ApiEnvironmentNames and ApiEnvironmentValues arrays. LoadFrom falls
    /// back to 1 when the resolved environment is not listed.
    /// </summary>
    [ObservableProperty]
    private int _selectedApiEnvironmentIndex;

    /// <summary>
    /// Derived from SelectedStrategyIndex in OnSelectedStrategyIndexChanged: true only for index 2.
    /// </summary>
    [ObservableProperty]
    private bool _isManualMode;

    /// <summary>
    /// Equal to the numeric HistoryRetention value, because LoadFrom and ToStorageSettings cast
    /// directly between the two. The labels in RetentionNames must therefore follow that enum's
    /// order.
    /// </summary>
    [ObservableProperty]
    private int _selectedRetentionIndex;

    /// <summary>
    /// Set only by NotifyEnvironmentChanged and cleared again by LoadFrom.
    /// </summary>
    [ObservableProperty]
    private bool _restartRequired;

    /// <summary>
    /// Holds the values from the last TakeSnapshot. Before the first call it is the default struct,
    /// whose string members are null. The empty path fields then already differ from it, so IsDirty
    /// reads true.
    /// </summary>
    private GeneralSnapshot _snapshot;

    /// <summary>
    /// Shown through InjectionRulesSummary. It comes from the loaded settings or from the rules
    /// editor after its dialog closes, and is not part of dirty tracking.
    /// </summary>
    [ObservableProperty]
    private int _injectionRuleCount;

    /// <summary>
    /// The selected entries of the display lists. Setting one copies its Value into the matching
    /// enum property. A null value leaves the enum unchanged.
    /// </summary>
    [ObservableProperty]
    private EnumDisplayItem<PrivacyTier>? _selectedPrivacyTierItem;

    [ObservableProperty]
    private EnumDisplayItem<OverlayPosition>? _selectedOverlayPositionItem;

    [ObservableProperty]
    private EnumDisplayItem<BalloonPosition>? _selectedBalloonPositionItem;

    [ObservableProperty]
    private EnumDisplayItem<OverlayStyle>? _selectedOverlayStyleItem;

    [ObservableProperty]
    private EnumDisplayItem<TextInjectionMode>? _selectedTextInjectionModeItem;

    [ObservableProperty]
    private EnumDisplayItem<NewlineMode>? _selectedRdpNewlineModeItem;

    /// <summary>
    /// The entry picked in the list of languages not yet preferred. AddLanguageAsync uses it and
    /// then resets it to null.
    /// </summary>
    [ObservableProperty]
    private SelectableLanguageItem? _selectedAvailableLanguage;

    /// <summary>
    /// True only while RevertToSnapshot restores values. The change handlers still raise IsDirty
    /// but skip applying language, theme, log level and auto-start, and RevertToSnapshot applies
    /// those itself afterwards.
    /// </summary>
    private bool _suppressSideEffects;

    [ObservableProperty]
    private bool _teamDictionaryEnabled = true;

    /// <summary>
    /// The defaults describe the AutoUnload strategy (index 1) with a 10 minute idle timeout.
    /// _isAutoUnload is initialised to true to agree with that index before any load.
    /// </summary>
    [ObservableProperty]
    private int _selectedStrategyIndex = 1;

    [ObservableProperty]
    private int _idleTimeoutMinutes = 10;

    [ObservableProperty]
    private bool _isAutoUnload = true;

    /// <summary>
    /// An empty string means the path is not set. ToStorageSettings turns empty or whitespace
    /// values into null.
    /// </summary>
    [ObservableProperty]
    private string _baseStoragePath = string.Empty;

    [ObservableProperty]
    private string _recordingsPathOverride = string.Empty;

    [ObservableProperty]
    private string _modelsPathOverride = string.Empty;

    [ObservableProperty]
    private string _pageStatusMessage = string.Empty;

    [ObservableProperty]
    private string _restartRequiredMessage = string.Empty;

    /// <summary>
    /// Parallel to ApiEnvironmentValues: the display name at index i belongs to the stored value at
    /// index i.
    /// </summary>
    public static IReadOnlyList<string> ApiEnvironmentNames { get; } = ["Local", "Production"];

    internal static readonly string[] ApiEnvironmentValues = ["local", "production"];

    /// <summary>
    /// A string view of SelectedUiLanguageIndex for bindings that work with names. An out-of-range
    /// index reads as null. Writing null or a name that is not in the list selects index 0: IndexOf
    /// gives -1, which is replaced by 0.
    /// </summary>
    public string? SelectedUiLanguage
    {
        get
        {
            if (SelectedUiLanguageIndex < 0 || SelectedUiLanguageIndex >= UiLanguageDisplayNames.Count)
                return null;
            return UiLanguageDisplayNames[SelectedUiLanguageIndex];
        }
        set
        {
            var index = value != null ? UiLanguageDisplayNames.IndexOf(value) : -1;
            SelectedUiLanguageIndex = index >= 0 ? index : 0;
        }
    }

    /// <summary>
    /// Same mapping for the strategy list. An unknown name selects index 0, which is AlwaysLoaded.
    /// </summary>
    public string? SelectedStrategy
    {
        get
        {
            if (SelectedStrategyIndex < 0 || SelectedStrategyIndex >= StrategyNames.Count)
                return null;
            return StrategyNames[SelectedStrategyIndex];
        }
        set
        {
            var index = value != null ? StrategyNames.IndexOf(value) : -1;
            SelectedStrategyIndex = index >= 0 ? index : 0;
        }
    }

    /// <summary>
    /// Same mapping for the retention list. An unknown name selects index 0, the no-limit entry.
    /// </summary>
    public string? SelectedRetention
    {
        get
        {
            if (SelectedRetentionIndex < 0 || SelectedRetentionIndex >= RetentionNames.Count)
                return null;
            return RetentionNames[SelectedRetentionIndex];
        }
        set
        {
            var index = value != null ? RetentionNames.IndexOf(value) : -1;
            SelectedRetentionIndex = index >= 0 ? index : 0;
        }
    }

    /// <summary>
    /// Display text rather than always a real path: when neither override nor base is set, it is
    /// the localized default label (see ComputeEffectivePath).
    /// </summary>
    public string EffectiveRecordingsPath => ComputeEffectivePath(RecordingsPathOverride, BaseStoragePath, "recordings");

    public string EffectiveModelsPath => ComputeEffectivePath(ModelsPathOverride, BaseStoragePath, "models");

    /// <summary>
    /// The real folder for the base path: the configured base or, when that is blank, the
    /// resolver's app-data directory. It is an empty string when no resolver is registered.
    /// BrowseBasePathAsync also uses it as the starting folder.
    /// </summary>
    public string BasePathTooltip
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(BaseStoragePath))
                return BaseStoragePath;
            return App.Services?.GetService<IStoragePathResolver>()?.AppDataDirectory ?? "";
        }
    }

    /// <summary>
    /// The real folder, unlike EffectiveRecordingsPath: it resolves to the app-data subfolder
    /// instead of showing a default label.
    /// </summary>
    public string RecordingsPathTooltip => ComputeRealPath(RecordingsPathOverride, BaseStoragePath, "recordings");

    public string ModelsPathTooltip => ComputeRealPath(ModelsPathOverride, BaseStoragePath, "models");

    /// <summary>
    /// True when any of the three path fields is non-empty. The check uses IsNullOrEmpty, so a
    /// whitespace-only value counts as set.
    /// </summary>
    public bool HasCustomStoragePaths =>
        !string.IsNullOrEmpty(BaseStoragePath) ||
        !string.IsNullOrEmpty(RecordingsPathOverride) ||
        !string.IsNullOrEmpty(ModelsPathOverride);

    /// <summary>Persists the whole settings window; set by the owner.</summary>
    public Func<Task>? PersistAsync { get; set; }

    /// <summary>Asks the user whether unsaved changes may be discarded.</summary>
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    /// <summary>Opens a folder picker starting at the given path; returns null when cancelled.</summary>
    public Func<string, Task<string?>>? BrowseFolderAsync { get; set; }

    /// <summary>
    /// Called by HandleStorageMigrationAsync with a title, a message, a confirm label, a boolean
    /// passed as false, a decline label and two numbers. A result of true moves the files.
    /// </summary>
    public Func<string, string, string, bool, string, double?, double?, Task<bool>>? ConfirmMigrationAsync { get; set; }

    /// <summary>
    /// Called by ClearAllHistoryAsync with a title, a message and a type-to-confirm prompt. Only a
    /// true result lets the history be cleared.
    /// </summary>
    public Func<string, string, string, Task<bool>>? ConfirmWithTypedPhraseAsync { get; set; }

    /// <summary>
    /// Raised by RerunOnboardingAsync only after the reset onboarding flag has been saved.
    /// </summary>
    public event EventHandler? Rerequested;

    /// <summary>
    /// Fixed at construction from the localization service. Its order defines what
    /// SelectedUiLanguageIndex and UiLanguageDisplayNames mean.
    /// </summary>
    public IReadOnlyList<UiLanguageInfo> AvailableUiLanguages { get; }

    /// <summary>
    /// Rebuilt as "native (English)" for each UI language, for example "Deutsch (German)".
    /// </summary>
    public ObservableCollection<string> UiLanguageDisplayNames { get; } = new();

    public ObservableCollection<string> ThemeNames { get; } = new();

    public ObservableCollection<EnumDisplayItem<PrivacyTier>> PrivacyTierItems { get; } = new();

    public ObservableCollection<EnumDisplayItem<OverlayPosition>> OverlayPositionItems { get; } = new();

    public ObservableCollection<EnumDisplayItem<BalloonPosition>> BalloonPositionItems { get; } = new();

    public ObservableCollection<EnumDisplayItem<OverlayStyle>> OverlayStyleItems { get; } = new();

    public ObservableCollection<string> StrategyNames { get; } = new();

    public ObservableCollection<EnumDisplayItem<TextInjectionMode>> TextInjectionModeItems { get; } = new();

    public ObservableCollection<EnumDisplayItem<NewlineMode>> RdpNewlineModeItems { get; } = new();

    public ObservableCollection<string> RetentionNames { get; } = new();

    /// <summary>
    /// One SelectableLanguageItem per known language, sorted by display name. SelectedLanguages and
    /// AvailableLanguages hold these same instances, split by IsSelected, and AvailableLanguages
    /// stays in this list's order.
    /// </summary>
    public ObservableCollection<SelectableLanguageItem> AllLanguages { get; } = new();

    public ObservableCollection<SelectableLanguageItem> SelectedLanguages { get; } = new();

    public ObservableCollection<SelectableLanguageItem> AvailableLanguages { get; } = new();

    /// <summary>
    /// Formatted with the current rule count. It is re-raised when the count changes and when the
    /// UI language changes.
    /// </summary>
    public string InjectionRulesSummary =>
        _localizationService.GetString("settings.general.injectionRules.summary", InjectionRuleCount);

    public GeneralSettingsViewModel(
        IPreferredLanguageService preferredLanguageService,
        ILocalizationService localizationService,
        ITransactionHistoryService historyService,
        ILogger<GeneralSettingsViewModel> logger,
        ISettingsService? settingsService = null,
        IInstalledAppService? installedAppService = null)
    {
        _preferredLanguageService = preferredLanguageService;
        _localizationService = localizationService;
        _historyService = historyService;
        _logger = logger;
        _settingsService = settingsService;
        _installedAppService = installedAppService;

        // The backing field is assigned instead of the property, so the change handler, which
        // would call SetLanguage, does not run during construction. If the current language is not
        // in the list, FindIndex returns -1 and Math.Max turns it into 0.
        AvailableUiLanguages = localizationService.AvailableLanguages;
        _selectedUiLanguageIndex = Math.Max(0,
            AvailableUiLanguages.ToList().FindIndex(l => l.Code == localizationService.CurrentLanguage));

        // The display lists are built here and again on every LanguageChanged, so labels follow
        // the UI language.
        RebuildUiLanguageNames();
        RebuildEnumDisplayItems();

        // The storage path texts and the rule summary are re-raised because their text comes from
        // localized strings.
        localizationService.LanguageChanged += (_, _) =>
        {
            RebuildUiLanguageNames();
            RebuildEnumDisplayItems();
            OnPropertyChanged(nameof(EffectiveRecordingsPath));
            OnPropertyChanged(nameof(EffectiveModelsPath));
            OnPropertyChanged(nameof(InjectionRulesSummary));
        };

        // Every known language starts out as available. LoadPreferredLanguagesAsync later moves
        // the preferred ones to SelectedLanguages.
        foreach (var kv in LanguagePickerItem.KnownLanguages.OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase))
        {
            var item = new SelectableLanguageItem { Code = kv.Key, DisplayName = kv.Value };
            AllLanguages.Add(item);
            AvailableLanguages.Add(item);
        }
    }

    /// <summary>
    /// Compares all 22 snapshot fields with the current values. The change handler of every
    /// compared property raises IsDirty, so bindings stay current. The injection rule count, the
    /// advanced section flag and the preferred languages are not compared; the languages are
    /// written to their service as soon as they change.
    /// </summary>
    public bool IsDirty =>
        SelectedPrivacyTier != _snapshot.SelectedPrivacyTier ||
        SelectedOverlayPosition != _snapshot.SelectedOverlayPosition ||
        SelectedBalloonPosition != _snapshot.SelectedBalloonPosition ||
        SelectedOverlayStyle != _snapshot.SelectedOverlayStyle ||
        SelectedTextInjectionMode != _snapshot.SelectedTextInjectionMode ||
        SelectedRdpNewlineMode != _snapshot.SelectedRdpNewlineMode ||
        AiRefinementEnabled != _snapshot.AiRefinementEnabled ||
        SmartSpaceInjectionEnabled != _snapshot.SmartSpaceInjectionEnabled ||
        TeamDictionaryEnabled != _snapshot.TeamDictionaryEnabled ||
        DebugLoggingEnabled != _snapshot.DebugLoggingEnabled ||
        VerbosePromptLoggingEnabled != _snapshot.VerbosePromptLoggingEnabled ||
        AutoStartEnabled != _snapshot.AutoStartEnabled ||
        StartMinimized != _snapshot.StartMinimized ||
        SelectedStrategyIndex != _snapshot.SelectedStrategyIndex ||
        IdleTimeoutMinutes != _snapshot.IdleTimeoutMinutes ||
        BaseStoragePath != _snapshot.BaseStoragePath ||
        RecordingsPathOverride != _snapshot.RecordingsPathOverride ||
        ModelsPathOverride != _snapshot.ModelsPathOverride ||
        SelectedUiLanguageIndex != _snapshot.UiLanguageIndex ||
        SelectedApiEnvironmentIndex != _snapshot.ApiEnvironmentIndex ||
        SelectedRetentionIndex != _snapshot.SelectedRetentionIndex ||
        SelectedThemeIndex != _snapshot.ThemeIndex;

    /// <summary>
    /// Records the current values as the clean state. IsDirty is always measured against the most
    /// recent call.
    /// </summary>
    public void TakeSnapshot()
    {
        _snapshot = new GeneralSnapshot(
            SelectedPrivacyTier,
            SelectedOverlayPosition,
            SelectedBalloonPosition,
            SelectedOverlayStyle,
            SelectedTextInjectionMode,
            SelectedRdpNewlineMode,
            AiRefinementEnabled,
            SmartSpaceInjectionEnabled,
            TeamDictionaryEnabled,
            DebugLoggingEnabled,
            VerbosePromptLoggingEnabled,
            AutoStartEnabled,
            StartMinimized,
            SelectedStrategyIndex,
            IdleTimeoutMinutes,
            BaseStoragePath,
            RecordingsPathOverride,
            ModelsPathOverride,
            SelectedUiLanguageIndex,
            SelectedApiEnvironmentIndex,
            SelectedRetentionIndex,
            SelectedThemeIndex);
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        // Computed before the restore, because after the assignments below the two values would
        // always match.
        var debugLoggingChanged = DebugLoggingEnabled != _snapshot.DebugLoggingEnabled;
        var autoStartChanged = AutoStartEnabled != _snapshot.AutoStartEnabled;

        // Suppression stops the handlers from applying each restored value on its own. The finally
        // block clears the flag even if a setter throws.
        _suppressSideEffects = true;
        try
        {
            SelectedPrivacyTier = _snapshot.SelectedPrivacyTier;
            SelectedOverlayPosition = _snapshot.SelectedOverlayPosition;
            SelectedBalloonPosition = _snapshot.SelectedBalloonPosition;
            SelectedOverlayStyle = _snapshot.SelectedOverlayStyle;
            SelectedTextInjectionMode = _snapshot.SelectedTextInjectionMode;
            SelectedRdpNewlineMode = _snapshot.SelectedRdpNewlineMode;
            AiRefinementEnabled = _snapshot.AiRefinementEnabled;
            SmartSpaceInjectionEnabled = _snapshot.SmartSpaceInjectionEnabled;
            TeamDictionaryEnabled = _snapshot.TeamDictionaryEnabled;
            DebugLoggingEnabled = _snapshot.DebugLoggingEnabled;
            VerbosePromptLoggingEnabled = _snapshot.VerbosePromptLoggingEnabled;
            AutoStartEnabled = _snapshot.AutoStartEnabled;
            StartMinimized = _snapshot.StartMinimized;
            SelectedStrategyIndex = _snapshot.SelectedStrategyIndex;
            IdleTimeoutMinutes = _snapshot.IdleTimeoutMinutes;
            BaseStoragePath = _snapshot.BaseStoragePath;
            RecordingsPathOverride = _snapshot.RecordingsPathOverride;
            ModelsPathOverride = _snapshot.ModelsPathOverride;
            SelectedUiLanguageIndex = _snapshot.UiLanguageIndex;
            SelectedApiEnvironmentIndex = _snapshot.ApiEnvironmentIndex;
            SelectedRetentionIndex = _snapshot.SelectedRetentionIndex;
            SelectedThemeIndex = _snapshot.ThemeIndex;
        }
        finally
        {
            _suppressSideEffects = false;
        }

        // Language and theme are reapplied from the snapshot in every case once the restore is
        // done. An out-of-range language index skips the language step.
        if (_snapshot.UiLanguageIndex >= 0 && _snapshot.UiLanguageIndex < AvailableUiLanguages.Count)
            _localizationService.SetLanguage(AvailableUiLanguages[_snapshot.UiLanguageIndex].Code);

        ThemeApplier.Apply(IndexToTheme(_snapshot.ThemeIndex));

        // The log level and auto-start registration are restored only when they had been toggled.
        if (debugLoggingChanged)
            App.LogLevelSwitch.MinimumLevel = _snapshot.DebugLoggingEnabled ? LogEventLevel.Debug : LogEventLevel.Warning;

        // If registration fails it is logged and shown, but the property already holds the
        // snapshot value.
        if (autoStartChanged)
        {
            try
            {
                AutoStartHelper.SetAutoStart(_snapshot.AutoStartEnabled);
            }
            catch (Exception ex)
            {
                App.Services.GetService<ILogger<GeneralSettingsViewModel>>()?.LogWarning(ex, "Failed to update auto-start registration");
                ShowErrorToast(_localizationService.GetString("status.autoStartFailed", ex.Message));
            }
        }

        // The enum properties were set directly, so the display items are reselected to match.
        // Their handlers then write back an identical enum value, which the generated setters
        // ignore as no change.
        SelectedPrivacyTierItem = PrivacyTierItems.FirstOrDefault(i => EqualityComparer<PrivacyTier>.Default.Equals(i.Value, SelectedPrivacyTier));
        SelectedOverlayPositionItem = OverlayPositionItems.FirstOrDefault(i => EqualityComparer<OverlayPosition>.Default.Equals(i.Value, SelectedOverlayPosition));
        SelectedBalloonPositionItem = BalloonPositionItems.FirstOrDefault(i => EqualityComparer<BalloonPosition>.Default.Equals(i.Value, SelectedBalloonPosition));
        SelectedOverlayStyleItem = OverlayStyleItems.FirstOrDefault(i => EqualityComparer<OverlayStyle>.Default.Equals(i.Value, SelectedOverlayStyle));
        SelectedTextInjectionModeItem = TextInjectionModeItems.FirstOrDefault(i => EqualityComparer<TextInjectionMode>.Default.Equals(i.Value, SelectedTextInjectionMode));
        SelectedRdpNewlineModeItem = RdpNewlineModeItems.FirstOrDefault(i => EqualityComparer<NewlineMode>.Default.Equals(i.Value, SelectedRdpNewlineMode));

        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task SavePageAsync()
    {
        // The snapshot is taken only after PersistAsync completes. If PersistAsync throws, the
        // page stays dirty and no success toast is shown. Without a PersistAsync delegate, only
        // the snapshot is updated.
        if (PersistAsync != null)
            await PersistAsync();

        TakeSnapshot();
        ShowSuccessToast(_localizationService.GetString("common.settingsSaved"));
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task CancelPageAsync()
    {
        // Does nothing on a clean page. When no ConfirmDiscardAction is set, the revert goes ahead
        // without asking.
        if (!IsDirty)
            return;

        if (ConfirmDiscardAction != null && !await ConfirmDiscardAction())
            return;

        RevertToSnapshot();
        ShowToast(_localizationService.GetString("common.changesReverted"), ToastSeverity.Info);
    }

    [RelayCommand]
    private async Task ManageInjectionRulesAsync()
    {
        // The editor needs the settings service, so without it the command only logs a warning.
        if (_settingsService is null)
        {
            _logger.LogWarning("Settings service not available — cannot open the injection rules editor");
            return;
        }

        // Falls back to a no-op logger when the container has no logger or App.Services is null.
        var rulesLogger = App.Services?.GetService<ILogger<InjectionRulesViewModel>>()
                          ?? NullLogger<InjectionRulesViewModel>.Instance;
        var vm = new InjectionRulesViewModel(_settingsService, _localizationService, rulesLogger, _installedAppService);
        // Rules are loaded before the dialog opens. The count shown on this page is read from the
        // editor's list once the dialog returns.
        await vm.LoadAsync();
        await InjectionRulesDialog.ShowAsync(FindSettingsWindow(), vm);
        InjectionRuleCount = vm.Rules.Count;
    }

    /// <summary>
    /// Returns the first visible SettingsWindow as the dialog owner. It returns null when there is
    /// none or when the app does not use a classic desktop lifetime.
    /// </summary>
    private static Window? FindSettingsWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                if (window is SettingsWindow settingsWindow && window.IsVisible)
                    return settingsWindow;
            }
        }

        return null;
    }

    public void SetAdvancedVisible(bool visible)
    {
        AdvancedSectionVisible = visible;
    }

    private void RebuildUiLanguageNames()
    {
        // The index is saved across Clear and refill so the selection comes back afterwards.
        // Reassigning an unchanged value raises nothing; a different value runs the language
        // handler.
        var selected = SelectedUiLanguageIndex;
        UiLanguageDisplayNames.Clear();
        foreach (var language in AvailableUiLanguages)
            UiLanguageDisplayNames.Add(language.NativeName + " (" + language.EnglishName + ")");
        SelectedUiLanguageIndex = selected;
    }

    private void RebuildEnumDisplayItems()
    {
        // Each call also reselects the item whose value equals the current enum property.
        RebuildEnum(PrivacyTierItems, SelectedPrivacyTier, v => SelectedPrivacyTierItem = v);
        RebuildEnum(OverlayPositionItems, SelectedOverlayPosition, v => SelectedOverlayPositionItem = v);
        RebuildEnum(BalloonPositionItems, SelectedBalloonPosition, v => SelectedBalloonPositionItem = v);
        RebuildEnum(OverlayStyleItems, SelectedOverlayStyle, v => SelectedOverlayStyleItem = v);
        RebuildEnum(TextInjectionModeItems, SelectedTextInjectionMode, v => SelectedTextInjectionModeItem = v);

        // The macOS-only newline mode is hidden on other platforms.
        var isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        // Off macOS the predicate drops CmdReturn. If CmdReturn is the current value, no item
        // matches, so the selected item is not set again.
        RebuildEnum(RdpNewlineModeItems, SelectedRdpNewlineMode, v => SelectedRdpNewlineModeItem = v,
            isMac ? null : (Func<NewlineMode, bool>)(v => v == NewlineMode.CmdReturn));

        // Labels are added in HistoryRetention order, since the index is cast to that enum. The
        // saved index is restored after the refill.
        var retention = SelectedRetentionIndex;
        RetentionNames.Clear();
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.noLimit"));
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.oneDay"));
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.oneWeek"));
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.oneMonth"));
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.threeMonths"));
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.sixMonths"));
        RetentionNames.Add(_localizationService.GetString("settings.general.retention.oneYear"));
        SelectedRetentionIndex = retention;

        // The order AlwaysLoaded, AutoUnload, Manual gives indexes 0, 1 and 2, matching LoadFrom
        // and ToModelMemorySettings.
        var strategy = SelectedStrategyIndex;
        StrategyNames.Clear();
        StrategyNames.Add(_localizationService.GetString("settings.general.strategy.alwaysLoaded"));
        StrategyNames.Add(_localizationService.GetString("settings.general.strategy.autoUnload"));
        StrategyNames.Add(_localizationService.GetString("settings.general.strategy.manual"));
        SelectedStrategyIndex = strategy;

        // The order System, Light, Dark gives indexes 0, 1 and 2, matching IndexToTheme and
        // ThemeToIndex.
        var theme = SelectedThemeIndex;
        ThemeNames.Clear();
        ThemeNames.Add(_localizationService.GetString("settings.general.appearance.system"));
        ThemeNames.Add(_localizationService.GetString("settings.general.appearance.light"));
        ThemeNames.Add(_localizationService.GetString("settings.general.appearance.dark"));
        SelectedThemeIndex = theme;
    }

    /// <summary>
    /// Fills <paramref name="items"/> with localized entries for every value of <typeparamref name="T"/>,
    /// using the key "enum.{typeName}.{valueName}" and falling back to the raw value name.
    /// </summary>
    private void RebuildEnum<T>(
        ObservableCollection<EnumDisplayItem<T>> items,
        T selected,
        Action<EnumDisplayItem<T>> setSelected,
        Func<T, bool>? skip = null) where T : struct, Enum
    {
        // The list is cleared and refilled in Enum.GetValues order, and values for which skip
        // returns true are left out.
        items.Clear();
        foreach (var value in Enum.GetValues<T>())
        {
            if (skip != null && skip(value))
                continue;

            var typeName = typeof(T).Name;
            // Lowercases only the first letter of the type and value names. For example,
            // NewlineMode.CmdReturn gives the key "enum.newlineMode.cmdReturn".
            var typeKey = char.ToLowerInvariant(typeName[0]) + typeName[1..];
            var valueKey = char.ToLowerInvariant(value.ToString()[0]) + value.ToString()[1..];
            var key = "enum." + typeKey + "." + valueKey;
            var label = _localizationService.GetString(key);
            // A result equal to the key is treated as a missing translation and replaced by the
            // raw value name, such as "CmdReturn".
            if (label == key)
                label = value.ToString();

            var item = new EnumDisplayItem<T>(value, label);
            items.Add(item);
            // Only the item equal to the current value is passed to setSelected. If no item
            // matches, the selected property keeps whatever it held before.
            if (EqualityComparer<T>.Default.Equals(value, selected))
                setSelected(item);
        }
    }

    /// <summary>
    /// Index 1 gives Light and 2 gives Dark. Any other index, including 0 or an out-of-range value
    /// such as 5, gives System.
    /// </summary>
    private static AppThemePreference IndexToTheme(int index) => index switch
    {
        1 => AppThemePreference.Light,
        2 => AppThemePreference.Dark,
        _ => AppThemePreference.System,
    };

    private static int ThemeToIndex(AppThemePreference theme) => theme switch
    {
        AppThemePreference.Light => 1,
        AppThemePreference.Dark => 2,
        _ => 0,
    };

    public AppThemePreference GetSelectedTheme() => IndexToTheme(SelectedThemeIndex);

    /// <summary>
    /// Returns null when the index is outside AvailableUiLanguages.
    /// </summary>
    public string? GetSelectedUiLanguageCode()
    {
        if (SelectedUiLanguageIndex < 0 || SelectedUiLanguageIndex >= AvailableUiLanguages.Count)
            return null;
        return AvailableUiLanguages[SelectedUiLanguageIndex].Code;
    }

    /// <summary>
    /// Nothing is suppressed here, so each assignment that differs from the current value runs its
    /// handler. Loading can therefore switch the UI language, apply the theme, change the log level
    /// and call AutoStartHelper. No snapshot is taken.
    /// </summary>
    public void LoadFrom(AppSettings settings)
    {
        RestartRequired = false;
        RestartRequiredMessage = string.Empty;

        // A missing stored language falls back to the current one. A code that is not in the list
        // gives index 0.
        var langCode = settings.UiLanguage ?? _localizationService.CurrentLanguage;
        SelectedUiLanguageIndex = Math.Max(0, AvailableUiLanguages.ToList().FindIndex(l => l.Code == langCode));
        SelectedThemeIndex = ThemeToIndex(settings.Theme);

        SelectedPrivacyTier = settings.PrivacyTier;
        SelectedOverlayPosition = settings.OverlayPosition;
        SelectedBalloonPosition = settings.BalloonPosition;
        SelectedOverlayStyle = settings.OverlayStyle;
        SelectedTextInjectionMode = settings.TextInjectionMode;
        SelectedRdpNewlineMode = settings.RdpNewlineMode;
        // Null rules count as zero.
        InjectionRuleCount = settings.TextInjectionRules?.Count ?? 0;

        // The items are reselected from the loaded values. A value with no display item, such as
        // CmdReturn off macOS, yields null, which the item handler ignores, so the enum property
        // keeps the loaded value.
        SelectedPrivacyTierItem = PrivacyTierItems.FirstOrDefault(i => EqualityComparer<PrivacyTier>.Default.Equals(i.Value, settings.PrivacyTier));
        SelectedOverlayPositionItem = OverlayPositionItems.FirstOrDefault(i => EqualityComparer<OverlayPosition>.Default.Equals(i.Value, settings.OverlayPosition));
        SelectedBalloonPositionItem = BalloonPositionItems.FirstOrDefault(i => EqualityComparer<BalloonPosition>.Default.Equals(i.Value, settings.BalloonPosition));
        SelectedOverlayStyleItem = OverlayStyleItems.FirstOrDefault(i => EqualityComparer<OverlayStyle>.Default.Equals(i.Value, settings.OverlayStyle));
        SelectedTextInjectionModeItem = TextInjectionModeItems.FirstOrDefault(i => EqualityComparer<TextInjectionMode>.Default.Equals(i.Value, settings.TextInjectionMode));
        SelectedRdpNewlineModeItem = RdpNewlineModeItems.FirstOrDefault(i => EqualityComparer<NewlineMode>.Default.Equals(i.Value, settings.RdpNewlineMode));

        AiRefinementEnabled = settings.AiRefinementEnabled;
        SmartSpaceInjectionEnabled = settings.SmartSpaceInjectionEnabled;
        TeamDictionaryEnabled = settings.TeamDictionaryEnabled;
        DebugLoggingEnabled = settings.DebugLoggingEnabled;
        VerbosePromptLoggingEnabled = settings.VerbosePromptLoggingEnabled;
        AutoStartEnabled = settings.AutoStartEnabled;
        StartMinimized = settings.StartMinimized;

        // The resolved environment is lowercased and looked up in ApiEnvironmentValues. If it is
        // not found, index 1 ("production") is used.
        var envValue = ApiEnvironmentConfig.Resolve(settings.PlatformAccount?.ApiEnvironment).ToString().ToLowerInvariant();
        SelectedApiEnvironmentIndex = Array.FindIndex(ApiEnvironmentValues, v => v.Equals(envValue, StringComparison.OrdinalIgnoreCase));
        if (SelectedApiEnvironmentIndex < 0)
            SelectedApiEnvironmentIndex = 1;

        // Unknown strategies map to 1, AutoUnload, which is the same fallback
        // ToModelMemorySettings uses in reverse.
        SelectedStrategyIndex = settings.ModelMemory.Strategy switch
        {
            ModelMemoryStrategy.AlwaysLoaded => 0,
            ModelMemoryStrategy.AutoUnload => 1,
            ModelMemoryStrategy.Manual => 2,
            _ => 1,
        };
        IdleTimeoutMinutes = settings.ModelMemory.IdleTimeoutMinutes;

        // Null stored paths become empty strings, the page's marker for "not set".
        BaseStoragePath = settings.Storage.BasePath ?? string.Empty;
        RecordingsPathOverride = settings.Storage.RecordingsPath ?? string.Empty;
        ModelsPathOverride = settings.Storage.ModelsPath ?? string.Empty;
        // A stored value outside the seven listed entries gives an index that SelectedRetention
        // reads as null.
        SelectedRetentionIndex = (int)settings.Storage.HistoryRetention;
    }

    public async Task LoadPreferredLanguagesAsync()
    {
        try
        {
            // The lists are cleared only after the service returns, so a failure leaves them as
            // they were.
            var preferred = await _preferredLanguageService.GetAllAsync();
            // Codes are matched case-insensitively. If several entries are flagged as default, the
            // first one is used.
            var selectedCodes = new HashSet<string>(preferred.Select(l => l.Code), StringComparer.OrdinalIgnoreCase);
            var defaultCode = preferred.FirstOrDefault(l => l.IsDefault)?.Code;

            SelectedLanguages.Clear();
            AvailableLanguages.Clear();

            // Iterating AllLanguages keeps both split lists in master order, which
            // RemoveLanguageAsync relies on when it reinserts items.
            foreach (var item in AllLanguages)
            {
                item.IsSelected = selectedCodes.Contains(item.Code);
                item.IsDefault = string.Equals(item.Code, defaultCode, StringComparison.OrdinalIgnoreCase);
                if (item.IsSelected)
                    SelectedLanguages.Add(item);
                else
                    AvailableLanguages.Add(item);
            }
        }
        catch (Exception ex)
        {
            App.Services.GetService<ILogger<GeneralSettingsViewModel>>()?.LogWarning(ex, "Failed to load preferred languages");
            ShowErrorToast(_localizationService.GetString("status.failedToLoadLanguages", ex.Message));
        }
    }

    [RelayCommand]
    private async Task AddLanguageAsync()
    {
        var item = SelectedAvailableLanguage;
        if (item is null)
            return;

        try
        {
            // The lists change only after the service accepts the language. The item is appended
            // to the end of SelectedLanguages rather than placed in master order.
            await _preferredLanguageService.AddAsync(item.Code, item.DisplayName);
            item.IsSelected = true;
            AvailableLanguages.Remove(item);
            SelectedLanguages.Add(item);
            SelectedAvailableLanguage = null;
        }
        catch (Exception ex)
        {
            App.Services.GetService<ILogger<GeneralSettingsViewModel>>()?.LogWarning(ex, "Failed to add language {Code}", item.Code);
            ShowErrorToast(_localizationService.GetString("status.failedToAddLanguage", ex.Message));
        }
    }

    [RelayCommand]
    private async Task RemoveLanguageAsync(SelectableLanguageItem item)
    {
        try
        {
            // The service call comes first, and the in-memory lists change only if it succeeds. A
            // removed default language also loses its default flag.
            await _preferredLanguageService.RemoveAsync(item.Code);
            item.IsSelected = false;
            if (item.IsDefault)
                item.IsDefault = false;

            SelectedLanguages.Remove(item);

            // Re-insert at the position matching the master list order.
            var masterIndex = AllLanguages.IndexOf(item);
            var insertAt = 0;
            for (var i = 0; i < AvailableLanguages.Count; i++)
            {
                if (AllLanguages.IndexOf(AvailableLanguages[i]) >= masterIndex)
                    break;
                insertAt = i + 1;
            }
            AvailableLanguages.Insert(insertAt, item);
        }
        catch (Exception ex)
        {
            App.Services.GetService<ILogger<GeneralSettingsViewModel>>()?.LogWarning(ex, "Failed to remove language {Code}", item.Code);
            ShowErrorToast(_localizationService.GetString("status.failedToRemoveLanguage", ex.Message));
        }
    }

    [RelayCommand]
    private async Task SetDefaultLanguageAsync(SelectableLanguageItem item)
    {
        try
        {
            // A language that is not yet preferred is first added to the service and marked as
            // selected, then made the default.
            if (!item.IsSelected)
            {
                await _preferredLanguageService.AddAsync(item.Code, item.DisplayName);
                item.IsSelected = true;
            }

            await _preferredLanguageService.SetDefaultAsync(item.Code);
            // All flags are cleared before one is set, so at most one item is marked as default.
            foreach (var language in AllLanguages)
                language.IsDefault = false;
            item.IsDefault = true;
        }
        catch (Exception ex)
        {
            App.Services.GetService<ILogger<GeneralSettingsViewModel>>()?.LogWarning(ex, "Failed to set default language {Code}", item.Code);
            ShowErrorToast(_localizationService.GetString("status.failedToSetDefaultLanguage", ex.Message));
        }
    }

    public string? GetDefaultLanguageCode()
    {
        return AllLanguages.FirstOrDefault(l => l.IsDefault)?.Code;
    }

    public ModelMemorySettings ToModelMemorySettings()
    {
        // Inverse of the mapping in LoadFrom. Any index other than 0 or 2 gives AutoUnload.
        return new ModelMemorySettings
        {
            Strategy = SelectedStrategyIndex switch
            {
                0 => ModelMemoryStrategy.AlwaysLoaded,
                2 => ModelMemoryStrategy.Manual,
                _ => ModelMemoryStrategy.AutoUnload,
            },
            IdleTimeoutMinutes = IdleTimeoutMinutes,
        };
    }

    [RelayCommand]
    private async Task UnloadModelsAsync()
    {
        // Without a model lifecycle manager in the container, the command only shows an error.
        var lifecycle = App.Services.GetService<IModelLifecycleManager>();
        if (lifecycle is null)
        {
            ShowErrorToast(_localizationService.GetString("settings.general.modelServiceUnavailable"));
            return;
        }

        try
        {
            // Whisper is unloaded first. If that throws, the LLM unload is not attempted and only
            // the error toast appears.
            await lifecycle.UnloadAsync(ManagedModelKind.Whisper);
            await lifecycle.UnloadAsync(ManagedModelKind.Llm);
            ShowSuccessToast(_localizationService.GetString("settings.general.modelsUnloaded"));
        }
        catch (Exception ex)
        {
            ShowErrorToast(_localizationService.GetString("status.unloadFailed", ex.Message));
        }
    }

    public StorageSettings ToStorageSettings()
    {
        return new StorageSettings
        {
            BasePath = string.IsNullOrWhiteSpace(BaseStoragePath) ? null : BaseStoragePath.Trim(),
            RecordingsPath = string.IsNullOrWhiteSpace(RecordingsPathOverride) ? null : RecordingsPathOverride.Trim(),
            ModelsPath = string.IsNullOrWhiteSpace(ModelsPathOverride) ? null : ModelsPathOverride.Trim(),
            HistoryRetention = (HistoryRetention)SelectedRetentionIndex,
        };
    }

    /// <summary>
    /// The same conversion applied to the snapshot values, with HistoryRetention left at its
    /// default. HandleStorageMigrationAsync uses it as the old paths.
    /// </summary>
    public StorageSettings GetSnapshotStorageSettings()
    {
        return new StorageSettings
        {
            BasePath = string.IsNullOrWhiteSpace(_snapshot.BaseStoragePath) ? null : _snapshot.BaseStoragePath.Trim(),
            RecordingsPath = string.IsNullOrWhiteSpace(_snapshot.RecordingsPathOverride) ? null : _snapshot.RecordingsPathOverride.Trim(),
            ModelsPath = string.IsNullOrWhiteSpace(_snapshot.ModelsPathOverride) ? null : _snapshot.ModelsPathOverride.Trim(),
        };
    }

    [RelayCommand]
    private async Task ClearAllHistoryAsync()
    {
        // Without the typed-phrase dialog delegate, the command does nothing.
        if (ConfirmWithTypedPhraseAsync == null)
            return;

        var confirmed = await ConfirmWithTypedPhraseAsync(
            _localizationService.GetString("dialog.history.clearAll.title"),
            _localizationService.GetString("dialog.history.clearAll.message"),
            _localizationService.GetString("dialog.history.clearAll.typeToConfirm"));
        if (!confirmed)
            return;

        try
        {
            // Runs only after a confirmation. Failures are logged and their raw message is shown.
            await _historyService.ClearAllAsync();
            ShowSuccessToast(_localizationService.GetString("settings.general.historyCleared"));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear transaction history");
            ShowErrorToast(ex.Message);
        }
    }

    [RelayCommand]
    private async Task BrowseBasePathAsync()
    {
        if (BrowseFolderAsync == null)
            return;

        // The picker opens at the configured path or, when that is empty, at the real folder from
        // BasePathTooltip. A null result means the user cancelled.
        var path = await BrowseFolderAsync(string.IsNullOrEmpty(BaseStoragePath) ? BasePathTooltip : BaseStoragePath);
        if (path == null)
            return;

        // ValidatePath returns an error text or null. With no resolver registered, the chosen path
        // is accepted without a check.
        var error = App.Services.GetService<IStoragePathResolver>()?.ValidatePath(path);
        if (error != null)
        {
            ShowErrorToast(error);
            return;
        }

        // Assigning the path runs OnBaseStoragePathChanged, which refreshes every path display
        // that depends on the base.
        BaseStoragePath = path;
    }

    [RelayCommand]
    private async Task BrowseRecordingsPathAsync()
    {
        if (BrowseFolderAsync == null)
            return;

        // Same flow as the base path, starting from the override or the resolved recordings
        // folder.
        var path = await BrowseFolderAsync(string.IsNullOrEmpty(RecordingsPathOverride) ? RecordingsPathTooltip : RecordingsPathOverride);
        if (path == null)
            return;

        var error = App.Services.GetService<IStoragePathResolver>()?.ValidatePath(path);
        if (error != null)
        {
            ShowErrorToast(error);
            return;
        }

        RecordingsPathOverride = path;
    }

    [RelayCommand]
    private async Task BrowseModelsPathAsync()
    {
        if (BrowseFolderAsync == null)
            return;

        // Same flow as the base path, starting from the override or the resolved models folder.
        var path = await BrowseFolderAsync(string.IsNullOrEmpty(ModelsPathOverride) ? ModelsPathTooltip : ModelsPathOverride);
        if (path == null)
            return;

        var error = App.Services.GetService<IStoragePathResolver>()?.ValidatePath(path);
        if (error != null)
        {
            ShowErrorToast(error);
            return;
        }

        ModelsPathOverride = path;
    }

    [RelayCommand]
    private void ClearBasePath()
    {
        // An empty value makes the paths fall back to the app-data directory.
        BaseStoragePath = string.Empty;
    }

    [RelayCommand]
    private void ClearRecordingsOverride()
    {
        // An empty override makes recordings follow the base path again.
        RecordingsPathOverride = string.Empty;
    }

    [RelayCommand]
    private void ClearModelsOverride()
    {
        // An empty override makes models follow the base path again.
        ModelsPathOverride = string.Empty;
    }

    /// <summary>
    /// Offers to move existing recordings and models when their effective folder changed
    /// between the last snapshot and the current values.
    /// </summary>
    public async Task HandleStorageMigrationAsync()
    {
        // Does nothing if the resolver, the migration service or the confirmation delegate is
        // missing.
        var resolver = App.Services.GetService<IStoragePathResolver>();
        var migrationService = App.Services.GetService<StorageMigrationService>();
        if (resolver is null || migrationService is null || ConfirmMigrationAsync == null)
            return;

        // Old paths come from the snapshot and new ones from the current fields. This must
        // therefore run before TakeSnapshot overwrites the snapshot after a save.
        var oldStorage = GetSnapshotStorageSettings();
        var newStorage = ToStorageSettings();

        var oldRecordings = ResolvePathFromSettings(oldStorage, "recordings", resolver.AppDataDirectory);
        var newRecordings = ResolvePathFromSettings(newStorage, "recordings", resolver.AppDataDirectory);
        var oldModels = ResolvePathFromSettings(oldStorage, "models", resolver.AppDataDirectory);
        var newModels = ResolvePathFromSettings(newStorage, "models", resolver.AppDataDirectory);

        // An ordinal comparison, so paths that differ only in letter case count as a change and
        // lead to a scan.
        if (!string.Equals(oldRecordings, newRecordings, StringComparison.Ordinal))
        {
            // Recordings are scanned as *.ogg files. The user is asked only when the old folder
            // holds at least one.
            var (recordingCount, recordingBytes) = migrationService.Scan(oldRecordings, "*.ogg");
            if (recordingCount > 0)
            {
                var size = StorageMigrationService.FormatSize(recordingBytes);
                var move = await ConfirmMigrationAsync(
                    _localizationService.GetString("dialog.migration.moveRecordings"),
                    _localizationService.GetString("dialog.migration.moveRecordingsMessage", recordingCount, size, oldRecordings, newRecordings),
                    _localizationService.GetString("dialog.migration.confirm"),
                    false,
                    _localizationService.GetString("dialog.migration.decline"),
                    520,
                    240);
                // The move runs without progress reporting or cancellation.
                if (move)
                    await migrationService.MoveAsync(oldRecordings, newRecordings, "*.ogg", null, CancellationToken.None);
            }
        }

        // Checked separately, so the choice about recordings does not affect the choice about
        // models. Every file (*.*) in the old models folder is counted.
        if (!string.Equals(oldModels, newModels, StringComparison.Ordinal))
        {
            var (modelCount, modelBytes) = migrationService.Scan(oldModels, "*.*");
            if (modelCount > 0)
            {
                var size = StorageMigrationService.FormatSize(modelBytes);
                var move = await ConfirmMigrationAsync(
                    _localizationService.GetString("dialog.migration.moveModels"),
                    _localizationService.GetString("dialog.migration.moveModelsMessage", modelCount, size, oldModels, newModels),
                    _localizationService.GetString("dialog.migration.confirm"),
                    false,
                    _localizationService.GetString("dialog.migration.decline"),
                    520,
                    240);
                if (move)
                    await migrationService.MoveAsync(oldModels, newModels, "*.*", null, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// An override wins only for its own subfolder. Otherwise the subfolder is joined to the base
    /// path, or to appDataDir when the base is blank. For example, recordings with no override and
    /// no base resolve to appDataDir/recordings.
    /// </summary>
    private static string ResolvePathFromSettings(StorageSettings storage, string subfolder, string appDataDir)
    {
        if (subfolder == "recordings" && !string.IsNullOrWhiteSpace(storage.RecordingsPath))
            return storage.RecordingsPath;
        if (subfolder == "models" && !string.IsNullOrWhiteSpace(storage.ModelsPath))
            return storage.ModelsPath;
        return System.IO.Path.Combine(!string.IsNullOrWhiteSpace(storage.BasePath) ? storage.BasePath : appDataDir, subfolder);
    }

    /// <summary>
    /// Returns text for display: the override, then base plus subfolder, then the localized
    /// "common.default" label. It returns "(Default)" when no localization service can be resolved.
    /// </summary>
    private static string ComputeEffectivePath(string overridePath, string basePath, string subfolder)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
            return overridePath;
        if (!string.IsNullOrWhiteSpace(basePath))
            return System.IO.Path.Combine(basePath, subfolder);
        return App.Services?.GetService<ILocalizationService>()?.GetString("common.default") ?? "(Default)";
    }

    /// <summary>
    /// Like ComputeEffectivePath but always yields a path. If no resolver is registered, the root
    /// is empty and Path.Combine returns just the relative subfolder name.
    /// </summary>
    private static string ComputeRealPath(string overridePath, string basePath, string subfolder)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
            return overridePath;

        var root = string.IsNullOrWhiteSpace(basePath)
            ? App.Services?.GetService<IStoragePathResolver>()?.AppDataDirectory ?? ""
            : basePath;
        return System.IO.Path.Combine(root, subfolder);
    }

    [RelayCommand]
    public async Task RerunOnboardingAsync()
    {
        try
        {
            // Uses the injected settings service or looks one up. If neither exists, the command
            // returns silently.
            var svc = _settingsService ?? App.Services?.GetService<ISettingsService>();
            if (svc is null)
                return;

            // Reloads the stored settings instead of using the page values, so unsaved edits on
            // this page are not written by this save.
            var settings = await svc.LoadAsync();
            settings.HasCompletedOnboarding = false;
            await svc.SaveAsync(settings, "User", SettingsChangeKind.All, nameof(RerunOnboardingAsync));
            // Raised only after the save succeeds. Failures are logged and shown instead.
            Rerequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reset HasCompletedOnboarding");
            ShowErrorToast(ex.Message);
        }
    }

    /// <summary>
    /// Maps the value to its display name, case-insensitively. An unknown value is shown as given.
    /// The flag stays set until the next LoadFrom.
    /// </summary>
    internal void NotifyEnvironmentChanged(string newEnvValue)
    {
        var index = Array.FindIndex(ApiEnvironmentValues, v => string.Equals(v, newEnvValue, StringComparison.OrdinalIgnoreCase));
        var displayName = index >= 0 && index < ApiEnvironmentNames.Count ? ApiEnvironmentNames[index] : newEnvValue;
        RestartRequiredMessage = "Environment changed to " + displayName + ". Restart BrasaVik to connect.";
        RestartRequired = true;
    }

    /// <summary>
    /// Always refreshes IsDirty and the name view. Outside a revert, a valid index switches the UI
    /// language at once, which acts as a live preview before saving.
    /// </summary>
    partial void OnSelectedUiLanguageIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(SelectedUiLanguage));
        if (!_suppressSideEffects && value >= 0 && value < AvailableUiLanguages.Count)
            _localizationService.SetLanguage(AvailableUiLanguages[value].Code);
    }

    /// <summary>
    /// Applies the theme at once outside a revert. RevertToSnapshot applies it itself after
    /// restoring.
    /// </summary>
    partial void OnSelectedThemeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsDirty));
        if (!_suppressSideEffects)
            ThemeApplier.Apply(IndexToTheme(value));
    }

    partial void OnSelectedPrivacyTierChanged(PrivacyTier value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedOverlayPositionChanged(OverlayPosition value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedBalloonPositionChanged(BalloonPosition value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedOverlayStyleChanged(OverlayStyle value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedTextInjectionModeChanged(TextInjectionMode value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedRdpNewlineModeChanged(NewlineMode value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnAiRefinementEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSmartSpaceInjectionEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnTeamDictionaryEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    /// <summary>
    /// Outside a revert, applies the log level at once: Debug when enabled, Warning otherwise.
    /// </summary>
    partial void OnDebugLoggingEnabledChanged(bool value)
    {
        if (!_suppressSideEffects)
            App.LogLevelSwitch.MinimumLevel = value ? LogEventLevel.Debug : LogEventLevel.Warning;
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnVerbosePromptLoggingEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    /// <summary>
    /// Outside a revert, registers auto-start at once. If that fails, the error is logged and
    /// shown, but the property keeps the new value.
    /// </summary>
    partial void OnAutoStartEnabledChanged(bool value)
    {
        if (!_suppressSideEffects)
        {
            try
            {
                AutoStartHelper.SetAutoStart(value);
            }
            catch (Exception ex)
            {
                App.Services.GetService<ILogger<GeneralSettingsViewModel>>()?.LogWarning(ex, "Failed to update auto-start registration");
                ShowErrorToast(_localizationService.GetString("status.autoStartFailed", ex.Message));
            }
        }
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnStartMinimizedChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedApiEnvironmentIndexChanged(int value) => OnPropertyChanged(nameof(IsDirty));

    /// <summary>
    /// Updates the two mode flags; index 0 clears both. It also refreshes IsDirty and the strategy
    /// name view.
    /// </summary>
    partial void OnSelectedStrategyIndexChanged(int value)
    {
        IsAutoUnload = value == 1;
        IsManualMode = value == 2;
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(SelectedStrategy));
    }

    partial void OnIdleTimeoutMinutesChanged(int value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnSelectedRetentionIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(SelectedRetention));
    }

    /// <summary>
    /// The base path feeds both effective paths, both subfolder tooltips, its own tooltip and
    /// HasCustomStoragePaths, so all of them are re-raised.
    /// </summary>
    partial void OnBaseStoragePathChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(EffectiveRecordingsPath));
        OnPropertyChanged(nameof(EffectiveModelsPath));
        OnPropertyChanged(nameof(HasCustomStoragePaths));
        OnPropertyChanged(nameof(BasePathTooltip));
        OnPropertyChanged(nameof(RecordingsPathTooltip));
        OnPropertyChanged(nameof(ModelsPathTooltip));
    }

    /// <summary>
    /// Only the recordings-related derived values depend on this override.
    /// </summary>
    partial void OnRecordingsPathOverrideChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(EffectiveRecordingsPath));
        OnPropertyChanged(nameof(HasCustomStoragePaths));
        OnPropertyChanged(nameof(RecordingsPathTooltip));
    }

    /// <summary>
    /// Only the models-related derived values depend on this override.
    /// </summary>
    partial void OnModelsPathOverrideChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(EffectiveModelsPath));
        OnPropertyChanged(nameof(ModelsPathTooltip));
        OnPropertyChanged(nameof(HasCustomStoragePaths));
    }

    partial void OnInjectionRuleCountChanged(int value) => OnPropertyChanged(nameof(InjectionRulesSummary));

    /// <summary>
    /// These item handlers ignore null, so an empty selection never resets the stored enum value.
    /// </summary>
    partial void OnSelectedPrivacyTierItemChanged(EnumDisplayItem<PrivacyTier>? value)
    {
        if (value != null)
            SelectedPrivacyTier = value.Value;
    }

    partial void OnSelectedOverlayPositionItemChanged(EnumDisplayItem<OverlayPosition>? value)
    {
        if (value != null)
            SelectedOverlayPosition = value.Value;
    }

    partial void OnSelectedBalloonPositionItemChanged(EnumDisplayItem<BalloonPosition>? value)
    {
        if (value != null)
            SelectedBalloonPosition = value.Value;
    }

    partial void OnSelectedOverlayStyleItemChanged(EnumDisplayItem<OverlayStyle>? value)
    {
        if (value != null)
            SelectedOverlayStyle = value.Value;
    }

    partial void OnSelectedTextInjectionModeItemChanged(EnumDisplayItem<TextInjectionMode>? value)
    {
        if (value != null)
            SelectedTextInjectionMode = value.Value;
    }

    partial void OnSelectedRdpNewlineModeItemChanged(EnumDisplayItem<NewlineMode>? value)
    {
        if (value != null)
            SelectedRdpNewlineMode = value.Value;
    }

    /// <summary>Values of the page at the last load or save, used for dirty tracking and revert.</summary>
    private record struct GeneralSnapshot(
        PrivacyTier SelectedPrivacyTier,
        OverlayPosition SelectedOverlayPosition,
        BalloonPosition SelectedBalloonPosition,
        OverlayStyle SelectedOverlayStyle,
        TextInjectionMode SelectedTextInjectionMode,
        NewlineMode SelectedRdpNewlineMode,
        bool AiRefinementEnabled,
        bool SmartSpaceInjectionEnabled,
        bool TeamDictionaryEnabled,
        bool DebugLoggingEnabled,
        bool VerbosePromptLoggingEnabled,
        bool AutoStartEnabled,
        bool StartMinimized,
        int SelectedStrategyIndex,
        int IdleTimeoutMinutes,
        string BaseStoragePath,
        string RecordingsPathOverride,
        string ModelsPathOverride,
        int UiLanguageIndex,
        int ApiEnvironmentIndex,
        int SelectedRetentionIndex,
        int ThemeIndex);
}
