using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.UI.Controls.AppPicker;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Orchestrates the ordered list of app-specific text-injection rules in Settings. The first enabled
/// rule whose <c>AppIdentifier</c> (and optional WindowTitle filter) matches the focused app decides the
/// injection mode for that transcription; otherwise the global <see cref="AppSettings.TextInjectionMode"/> is used.
///
/// <para><b>Persistence</b>: every change loads the settings, replaces the rule list and saves again with
/// <see cref="SettingsChangeKind.InjectionRules"/>.</para>
/// </summary>
public partial class InjectionRulesViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _localization;
    private readonly ILogger<InjectionRulesViewModel> _logger;
    private bool _loadFailed;

    /// <summary>
    /// Asks the user to confirm a destructive action (delete rule).
    /// Parameters: title, message, confirm label, isDestructive. Returns true if confirmed.
    /// </summary>
    public Func<string, string, string, bool, Task<bool>>? ConfirmAction { get; set; }

    /// <summary>Presentation-friendly list entries wrapping the persisted <see cref="InjectionRule"/>s, in priority order.</summary>
    public ObservableCollection<InjectionRuleItemViewModel> Rules { get; } =
        new ObservableCollection<InjectionRuleItemViewModel>();

    /// <summary>No rules configured — the view shows the empty-state message.</summary>
    public bool HasNoRules => Rules.Count == 0;

    /// <summary>
    /// True when the global <see cref="AppSettings.TextInjectionMode"/> is not <see cref="TextInjectionMode.Auto"/>,
    /// so the per-app rules are bypassed. Drives the info banner.
    /// </summary>
    [ObservableProperty]
    private bool _isBypassedByGlobalMode;

    /// <summary>Banner text generated from the active global mode label.</summary>
    [ObservableProperty]
    private string _bypassMessage = string.Empty;

    /// <summary>Warning when the last save failed. Cleared after a successful save.</summary>
    [ObservableProperty]
    private string _persistError = string.Empty;

    /// <summary>Opens the edit overlay for a new rule.</summary>
    [RelayCommand]
    private void StartAddRule()
    {
        _editingRule = null;
        EditAppIdentifier = "";
        EditDisplayName = "";
        EditWindowTitleContains = "";
        EditMode = TextInjectionMode.SendKeys;
        EditIsEnabled = true;
        ValidationError = "";
        // Reset clears any earlier pick; its selection-changed event carries an empty id, which
        // the handler ignores.
        AppPickerVm?.Reset();
        // EditFormTitle depends on the plain _editingRule field, so its change has to be raised by
        // hand after the field is set.
        OnPropertyChanged(nameof(EditFormTitle));
        IsEditing = true;
    }

    /// <summary>Opens the edit overlay pre-filled with the given rule's values.</summary>
    [RelayCommand]
    private void StartEditRule(InjectionRuleItemViewModel item)
    {
        if (item is null) return;
        _editingRule = item;
        EditAppIdentifier = item.Model.AppIdentifier;
        EditDisplayName = item.Model.DisplayName ?? "";
        EditWindowTitleContains = item.Model.WindowTitleContains ?? "";
        // Any stored mode other than ClipboardPaste, Auto included, opens as SendKeys, because the
        // form offers only these two choices.
        EditMode = item.Model.Mode == TextInjectionMode.ClipboardPaste
            ? TextInjectionMode.ClipboardPaste
            : TextInjectionMode.SendKeys;
        EditIsEnabled = item.Model.IsEnabled;
        ValidationError = "";
        AppPickerVm?.ClearSelection();
        // The edited rule's app is pinned to the top so it stays visible even when it is not
        // running.
        AppPickerVm?.PinToTop(item.Model.AppIdentifier);
        OnPropertyChanged(nameof(EditFormTitle));
        IsEditing = true;
    }

    [RelayCommand]
    private void SetEditModeClipboardPaste() => EditMode = TextInjectionMode.ClipboardPaste;

    [RelayCommand]
    private void SetEditModeSendKeys() => EditMode = TextInjectionMode.SendKeys;

    /// <summary>Closes the edit overlay without saving.</summary>
    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _editingRule = null;
        ValidationError = "";
    }

    /// <summary>
    /// Validates and saves the rule being edited; a new rule is inserted at the top of the list.
    /// </summary>
    [RelayCommand]
    private async Task SaveRuleAsync()
    {
        // The identifier is trimmed, so whitespace-only input fails the required check.
        var appId = EditAppIdentifier.Trim();
        if (string.IsNullOrEmpty(appId))
        {
            ValidationError = _localization.GetString("settings.injectionRules.validation.appRequired");
            return;
        }
        ValidationError = "";

        var displayName = EditDisplayName.Trim();
        var windowFilter = EditWindowTitleContains.Trim();

        if (_editingRule is null)
        {
            var added = new InjectionRule
            {
                IsEnabled = EditIsEnabled,
                AppIdentifier = appId,
                WindowTitleContains = windowFilter.Length == 0 ? null : windowFilter,
                Mode = EditMode,
                DisplayName = displayName.Length == 0 ? null : displayName
            };
            // Index 0 is the highest priority, so a newly added rule overrides every existing rule
            // for the same app.
            Rules.Insert(0, CreateItem(added));
        }
        else
        {
            var existing = _editingRule.Model;
            // Identity compares AppIdentifier and the window filter case-insensitively, with a
            // null filter treated as empty; changing only the mode, name or enabled flag keeps a
            // built-in rule built-in.
            var identityChanged =
                !string.Equals(existing.AppIdentifier, appId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.WindowTitleContains ?? "", windowFilter, StringComparison.OrdinalIgnoreCase);
            // Re-targeting a built-in preset to a different app/title turns it into a user-owned rule.
            if (existing.IsBuiltIn && identityChanged)
                existing.IsBuiltIn = false;
            existing.IsEnabled = EditIsEnabled;
            existing.AppIdentifier = appId;
            existing.WindowTitleContains = windowFilter.Length == 0 ? null : windowFilter;
            existing.Mode = EditMode;
            existing.DisplayName = displayName.Length == 0 ? null : displayName;
            _editingRule.NotifyChanged();
        }

        // The overlay closes and the editing reference is dropped before the save, so a save
        // failure shows up through PersistError, not in the form.
        IsEditing = false;
        _editingRule = null;
        await PersistRulesAsync();
    }

    [ObservableProperty]
    private bool _isEditing;

    private InjectionRuleItemViewModel? _editingRule;

    /// <summary>Picks an app from currently-running processes via the shared AppPicker overlay.</summary>
    public AppPickerViewModel? AppPickerVm { get; }

    /// <summary>Whether an AppPicker host is available for this VM (false ⇒ manual entry only).</summary>
    public bool HasAppPicker => AppPickerVm is not null;

    [ObservableProperty]
    private string _editAppIdentifier = "";

    [ObservableProperty]
    private string _editDisplayName = "";

    [ObservableProperty]
    private string _editWindowTitleContains = "";

    [ObservableProperty]
    private bool _editIsEnabled = true;

    [ObservableProperty]
    private string _validationError = "";

    /// <summary>Mode selected in the edit overlay.</summary>
    [ObservableProperty]
    private TextInjectionMode _editMode = TextInjectionMode.SendKeys;

    /// <summary>Title shown above the edit form — “Add Rule” vs “Edit Rule”.</summary>
    public string EditFormTitle => _localization.GetString(_editingRule is null
        ? "settings.injectionRules.addTitle"
        : "settings.injectionRules.editTitle");

    /// <summary>Whether clipboard paste is currently selected in the edit form.</summary>
    public bool IsEditModeClipboardPaste => EditMode == TextInjectionMode.ClipboardPaste;

    /// <summary>Whether send keys is currently selected in the edit form.</summary>
    public bool IsEditModeSendKeys => EditMode == TextInjectionMode.SendKeys;

    /// <summary>
    /// The two mode flags are computed from EditMode and need explicit notification to refresh the
    /// toggle buttons.
    /// </summary>
    partial void OnEditModeChanged(TextInjectionMode value)
    {
        OnPropertyChanged(nameof(IsEditModeClipboardPaste));
        OnPropertyChanged(nameof(IsEditModeSendKeys));
    }

    public InjectionRulesViewModel(
        ISettingsService settingsService,
        ILocalizationService localization,
        ILogger<InjectionRulesViewModel> logger,
        IInstalledAppService? installedAppService = null)
    {
        _settingsService = settingsService;
        _localization = localization;
        _logger = logger;

        if (installedAppService is not null)
        {
            AppPickerVm = new AppPickerViewModel(installedAppService)
            {
                ShowAutoDetectToggle = false,
                ShowManualEntry = false,
                UseInternalScroll = true,
                ShowMoreAppsButton = false,
                SingleSelectMode = true
            };
            // Copies the picked app into the form. Null or empty selections are ignored so
            // Reset/ClearSelection do not blank the identifier, and the display name is filled
            // only when the user has not typed one.
            AppPickerVm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(AppPickerViewModel.SelectedAppIdentifier)) return;
                var id = AppPickerVm.SelectedAppIdentifier;
                if (string.IsNullOrEmpty(id)) return;
                EditAppIdentifier = id;
                if (string.IsNullOrWhiteSpace(EditDisplayName))
                    EditDisplayName = AppPickerVm.SelectedAppDisplayName ?? "";
            };
        }

        // HasNoRules is computed, so it has to be raised by hand on every add, remove, move or
        // clear.
        Rules.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoRules));
    }

    /// <summary>
    /// Loads the rules from settings and refreshes the global-mode bypass banner, then starts
    /// loading the running apps for the picker.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            // Clears before adding so repeated LoadAsync calls do not duplicate items; a null rule
            // list in settings shows as empty.
            Rules.Clear();
            var stored = settings.TextInjectionRules ?? new System.Collections.Generic.List<InjectionRule>();
            foreach (var rule in stored)
                Rules.Add(CreateItem(rule));
            ApplyGlobalMode(settings.TextInjectionMode);
            _loadFailed = false;
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            _logger.LogError(ex, "Failed to load injection rules");
        }

        // Not awaited: the picker list fills in the background and runs even when loading rules
        // failed.
        AppPickerVm?.LoadRunningAppsAsync();
    }

    private async Task PersistRulesAsync()
    {
        // The on-screen list may be empty or partial after a failed load, so it is not saved.
        if (_loadFailed)
        {
            PersistError = _localization.GetString("settings.injectionRules.validation.saveFailed");
            return;
        }
        try
        {
            // Reloads the settings fresh and replaces only TextInjectionRules, so fields changed
            // elsewhere since LoadAsync are kept rather than overwritten by a stale copy.
            var settings = await _settingsService.LoadAsync();
            // The saved order is the on-screen order, and the first matching enabled rule wins, so
            // moving, inserting and removing rules changes priority.
            settings.TextInjectionRules = Rules.Select(r => r.Model).ToList();
            await _settingsService.SaveAsync(settings, savedBy: "InjectionRules",
                changeKind: SettingsChangeKind.InjectionRules, caller: nameof(PersistRulesAsync));
            // Clears the warning only after a successful save. A failure leaves the in-memory list
            // changed but unsaved until the next change saves the whole list again.
            PersistError = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save injection rules");
            PersistError = _localization.GetString("settings.injectionRules.validation.saveFailed");
        }
    }

    private InjectionRuleItemViewModel CreateItem(InjectionRule rule)
        => new InjectionRuleItemViewModel(rule, ModeLabel);

    private void ApplyGlobalMode(TextInjectionMode mode)
    {
        // Only Auto lets per-app rules take effect; any fixed global mode overrides them all.
        IsBypassedByGlobalMode = mode != TextInjectionMode.Auto;
        BypassMessage = IsBypassedByGlobalMode
            ? _localization.GetString("settings.injectionRules.bypassBanner", ModeLabel(mode))
            : string.Empty;
    }

    private string ModeLabel(TextInjectionMode mode) => mode switch
    {
        TextInjectionMode.ClipboardPaste => _localization.GetString("enum.textInjectionMode.clipboardPaste"),
        TextInjectionMode.SendKeys => _localization.GetString("enum.textInjectionMode.sendKeys"),
        _ => _localization.GetString("enum.textInjectionMode.auto")
    };

    [RelayCommand]
    private async Task ToggleRuleEnabledAsync(InjectionRuleItemViewModel? item)
    {
        if (item is null) return;
        // The flag is changed on the shared model, and NotifyChanged refreshes the row before the
        // save.
        item.Model.IsEnabled = !item.Model.IsEnabled;
        item.NotifyChanged();
        await PersistRulesAsync();
    }

    [RelayCommand]
    private async Task MoveRuleUpAsync(InjectionRuleItemViewModel? item)
    {
        if (item is null) return;
        var i = Rules.IndexOf(item);
        // Index 0 is already first and -1 means the item is no longer in the list; both do
        // nothing.
        if (i <= 0) return;
        Rules.Move(i, i - 1);
        await PersistRulesAsync();
    }

    [RelayCommand]
    private async Task MoveRuleDownAsync(InjectionRuleItemViewModel? item)
    {
        if (item is null) return;
        var i = Rules.IndexOf(item);
        // Guards against the last item and against an item not in the list.
        if (i < 0 || i >= Rules.Count - 1) return;
        Rules.Move(i, i + 1);
        await PersistRulesAsync();
    }

    [RelayCommand]
    private async Task DuplicateRuleAsync(InjectionRuleItemViewModel? item)
    {
        if (item is null) return;
        var model = item.Model;
        var duplicate = new InjectionRule
        {
            IsEnabled = model.IsEnabled,
            AppIdentifier = model.AppIdentifier,
            WindowTitleContains = model.WindowTitleContains,
            Mode = model.Mode,
            DisplayName = (model.DisplayName ?? model.AppIdentifier) + " " + _localization.GetString("settings.injectionRules.copySuffix"),
            IsBuiltIn = false
        };
        // The copy goes directly below the source, so the original keeps precedence and the copy
        // never matches before it.
        Rules.Insert(Rules.IndexOf(item) + 1, CreateItem(duplicate));
        await PersistRulesAsync();
    }

    [RelayCommand]
    private async Task DeleteRuleAsync(InjectionRuleItemViewModel? item)
    {
        if (item is null) return;

        // When no confirmation host is attached, deletion proceeds without asking.
        if (ConfirmAction is not null)
        {
            var confirmed = await ConfirmAction(
                _localization.GetString("settings.injectionRules.deleteConfirmTitle"),
                _localization.GetString("settings.injectionRules.deleteConfirmMessage", item.Title),
                _localization.GetString("common.delete"),
                true);
            if (!confirmed) return;
        }

        Rules.Remove(item);
        await PersistRulesAsync();
    }
}
