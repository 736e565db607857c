using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Settings;
using BrasaVik.UI.Controls.AppPicker;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class CommandMappingsViewModel : ObservableObject
{
    private readonly ICommandMappingService _service;
    private readonly ILogger<CommandMappingsViewModel> _logger;
    private readonly IAppFavoritesService? _favoritesService;
    private readonly ApiKeyEncryptionService? _encryptionService;

    /// <summary>
    /// Case-insensitive binding lets stored params whose property names differ only in casing still
    /// fill the typed records.
    /// </summary>
    private static readonly JsonSerializerOptions ParamsJsonOptions = new() { PropertyNameCaseInsensitive = true };

    [ObservableProperty] private bool _isProTier;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editSpokenPhrase = "";
    [ObservableProperty] private CommandActionType _editActionType;
    [ObservableProperty] private Guid? _editGroupId;
    [ObservableProperty] private string _validationError = "";
    [ObservableProperty] private string? _paramValidationWarning;

    // --- Action edit fields ---
    [ObservableProperty] private string _editSendKeysText = "";
    [ObservableProperty] private bool _editSendEnterAfter;
    [ObservableProperty] private bool _editIsSecret;
    [ObservableProperty] private string _editKeyComboKey = "";
    [ObservableProperty] private bool _editModCtrl;
    [ObservableProperty] private bool _editModShift;
    [ObservableProperty] private bool _editModAlt;
    [ObservableProperty] private bool _editModCmd;
    [ObservableProperty] private string _editAppIdentifier = "";
    [ObservableProperty] private string _editAppDisplayName = "";
    [ObservableProperty] private bool _editUseFocusedApp;
    [ObservableProperty] private string _editManualAppIdentifier = "";
    [ObservableProperty] private string _editUrl = "";
    [ObservableProperty] private string _editFilePath = "";

    private CommandMapping? _editingMapping;
    private bool _suspendSearchFilter;
    private string? _pendingSelection;

    public AppPickerViewModel? AppPickerVm { get; private set; }

    public ObservableCollection<CommandMappingGroupViewModel> Groups { get; } = new();
    public ObservableCollection<CommandMappingItemViewModel> UngroupedMappings { get; } = new();

    public CommandMappingsViewModel(
        ICommandMappingService service,
        ILogger<CommandMappingsViewModel> logger,
        IInstalledAppService? installedAppService = null,
        IAppFavoritesService? favoritesService = null)
    {
        _service = service;
        _logger = logger;
        _favoritesService = favoritesService;
        _encryptionService = App.Services.GetService<ApiKeyEncryptionService>();

        var settingsService = App.Services.GetService<ISettingsService>();
        if (settingsService is not null)
        {
            // A missing platform account counts as "free", so editing stays locked until settings
            // report "pro" or "perpetual".
            var tier = settingsService.LoadSync().PlatformAccount?.Tier ?? "free";
            // Only these two tier strings unlock editing. If the settings service cannot be
            // resolved, this line never runs and IsProTier keeps its default of false.
            IsProTier = tier is "pro" or "perpetual";
        }

        var wakeName = GetWakePhrasesFromSettings().WakeWord;
        // Hint text needs a readable name even when no wake word is configured, so blank or
        // whitespace falls back to a generic phrase.
        WakeNameForHint = string.IsNullOrWhiteSpace(wakeName) ? "your wake name" : wakeName.Trim();

        if (installedAppService is not null)
        {
            // The picker runs in single-select mode with its own toggles and manual entry hidden,
            // because this editor supplies its own auto/select/manual mode buttons.
            AppPickerVm = new AppPickerViewModel(installedAppService)
            {
                ShowAutoDetectToggle = false,
                ShowManualEntry = false,
                UseInternalScroll = true,
                ShowMoreAppsButton = false,
                SingleSelectMode = true,
            };
            // Mirrors the picker's selection into the Edit* fields, which is what actually gets
            // saved. A null selection is written as an empty string so the fields are never null.
            AppPickerVm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppPickerViewModel.SelectedAppIdentifier))
                    EditAppIdentifier = AppPickerVm.SelectedAppIdentifier ?? "";
                if (e.PropertyName == nameof(AppPickerViewModel.SelectedAppDisplayName))
                    EditAppDisplayName = AppPickerVm.SelectedAppDisplayName ?? "";
                // A finished load is the first point where a queued restore selection can be found
                // in the list, so pending selections are retried here.
                if (e.PropertyName == nameof(AppPickerViewModel.IsLoading) && !AppPickerVm.IsLoading)
                    ApplyPendingSelections();
            };
            // Filtering or reloading can also bring the queued app into view, so every list change
            // retries the pending selection too.
            AppPickerVm.FilteredApps.CollectionChanged += (_, _) => ApplyPendingSelections();
        }

        // These handlers fire only for adds and removes in the top-level lists. Changes inside a
        // group's Mappings reach the filter through the MappingsChanged callback set in
        // CreateGroupViewModel.
        UngroupedMappings.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNoMappings));
            ApplySearchFilter();
        };
        Groups.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNoMappings));
            ApplySearchFilter();
        };
    }

    public bool HasNoMappings => Groups.Count == 0 && UngroupedMappings.Count == 0;

    /// <summary>
    /// True when at least one ungrouped mapping passes the live search filter.
    /// Drives the visibility of the "Ungrouped" section header in the view -
    /// the header is hidden when a non-empty search has no ungrouped matches so the
    /// empty section label doesn't dangle above unrelated group accordions.
    /// </summary>
    public bool HasUngrouped => UngroupedMappings.Any(m => m.IsVisibleInSearch);

    /// <summary>
    /// Whether voice command creation is locked for the current tier. Free tier is
    /// read-only — the seeded defaults still run, but the user cannot add / edit /
    /// delete / move / import / export mappings or groups until they upgrade. The
    /// view binds these as <c>!IsCommandsLocked</c> so both are powered by this one
    /// authoritative flag.
    /// </summary>
    public bool IsCommandsLocked => !IsProTier;

    /// <summary>
    /// IsCommandsLocked is derived from IsProTier, so the view is told that it changed too.
    /// </summary>
    partial void OnIsProTierChanged(bool value) => OnPropertyChanged(nameof(IsCommandsLocked));

    /// <summary>
    /// Set by the dialog host to show confirmation dialogs.
    /// Parameters: (title, message, acceptText, isDanger) → returns true if confirmed.
    /// </summary>
    public Func<string, string, string, bool, Task<bool>>? ConfirmAction { get; set; }

    /// <summary>
    /// Set by the dialog host to show text input prompts.
    /// Parameters: (title, watermark) → returns user input or null.
    /// </summary>
    public Func<string, string, Task<string?>>? PromptAction { get; set; }

    /// <summary>
    /// Set by the dialog host. Opens the Command Mapping Templates gallery dialog.
    /// </summary>
    public Func<Task>? OpenTemplatesAction { get; set; }

    /// <summary>
    /// Set by the dialog host. Called when an informational toast should be shown
    /// (e.g. clone attempted while locked). Decouples the VM from the dialog host.
    /// </summary>
    public Action<string>? ToastAction { get; set; }

    /// <summary>
    /// Set by the dialog host. Asks for a voice-command bundle file to write (true) or to read (false);
    /// returns its path, or null when cancelled.
    /// </summary>
    public Func<bool, Task<string?>>? PickBundleFileAction { get; set; }

    /// <summary>
    /// Set by the dialog host. Shows what a bundle holds (preview, file name) and returns what to import,
    /// or null when cancelled.
    /// </summary>
    public Func<BundlePreview, string, Task<BundleImportSelection?>>? ImportSelectionAction { get; set; }

    /// <summary>Wake name for placeholder hint text.</summary>
    public string WakeNameForHint { get; }

    /// <summary>Preview of the spoken phrase for action field hints.</summary>
    public string SpokenPhrasePreview =>
        !string.IsNullOrWhiteSpace(EditSpokenPhrase) ? EditSpokenPhrase.Trim() : "this phrase";

    // --- Action type visibility ---
    public bool IsActionSendKeys => EditActionType == CommandActionType.SendKeys;
    public bool IsActionKeyCombo => EditActionType == CommandActionType.KeyCombo;
    public bool IsActionOpenApp => EditActionType == CommandActionType.OpenApp;
    public bool IsActionAppTarget => EditActionType is CommandActionType.CloseApp
        or CommandActionType.ForceCloseApp
        or CommandActionType.BringToFront
        or CommandActionType.SendToBack
        or CommandActionType.HideApp;
    public bool IsActionOpenUrl => EditActionType == CommandActionType.OpenUrl;
    public bool IsActionOpenFile => EditActionType == CommandActionType.OpenFile;

    /// <summary>
    /// The six visibility flags all depend on EditActionType and must be raised together so exactly
    /// one action panel shows.
    /// </summary>
    partial void OnEditActionTypeChanged(CommandActionType value)
    {
        OnPropertyChanged(nameof(IsActionSendKeys));
        OnPropertyChanged(nameof(IsActionKeyCombo));
        OnPropertyChanged(nameof(IsActionOpenApp));
        OnPropertyChanged(nameof(IsActionAppTarget));
        OnPropertyChanged(nameof(IsActionOpenUrl));
        OnPropertyChanged(nameof(IsActionOpenFile));
        // Switching type can expose an action field that the phrase's placeholder should pre-fill,
        // for example moving to Open URL while the phrase already holds {url}.
        TryAutoFillEmptyActionFields();
    }

    partial void OnEditSpokenPhraseChanged(string value)
    {
        // Only word characters inside braces count as a parameter. "{my app}" is not matched and
        // so gets no warning.
        var matches = Regex.Matches(value, @"\{(\w+)\}");
        if (matches.Count == 0)
        {
            ParamValidationWarning = null;
        }
        else
        {
            // KnownParams ignores case, so "{App}" passes while "{foo}" gets listed. For example,
            // "open {app} {foo}" warns about {foo} only.
            var unknown = matches.Cast<Match>()
                .Select(m => m.Groups[1].Value)
                .Where(p => !KnownParams.Contains(p))
                .ToList();
            ParamValidationWarning = unknown.Count > 0
                ? "Unknown parameter(s): " + string.Join(", ", unknown.Select(p => "{" + p + "}"))
                  + ". Available: {app}, {text}, {query}, {url}, {path}, {key}"
                : null;
        }

        // Suggestions appear only while the phrase ends with a bare "{". Typing any further
        // character hides them.
        if (value.EndsWith("{"))
        {
            var suggestions = GetSuggestedParams();
            ParamSuggestions = new ObservableCollection<string>(suggestions);
            ShowParamSuggestions = suggestions.Count > 0;
        }
        else
        {
            ShowParamSuggestions = false;
        }

        // Order matters here. Placeholder hints must be refreshed before
        // TryAutoFillEmptyActionFields runs, because auto-fill reads those hints.
        RebuildPhraseSegments(value);
        RefreshPlaceholderHints();
        TryAutoFillEmptyActionFields();
        // This is re-run on every phrase change, so SaveMappingAsync can rely on ReservedWordError
        // matching the current text.
        RefreshReservedWordError();
        OnPropertyChanged(nameof(SpokenPhrasePreview));
    }

    /// <summary>
    /// The manual field drives the saved identifier only in manual mode. In other modes the text is
    /// kept but ignored until mode 2 is chosen.
    /// </summary>
    partial void OnEditManualAppIdentifierChanged(string value)
    {
        if (AppSelectionMode == 2)
        {
            EditAppIdentifier = value;
            EditAppDisplayName = "";
        }
    }

    // --- App Selection Mode ---
    [ObservableProperty] private int _appSelectionMode; // 0=auto, 1=select, 2=manual
    public bool IsAppModeAuto => AppSelectionMode == 0;
    public bool IsAppModeSelect => AppSelectionMode == 1;
    public bool IsAppModeManual => AppSelectionMode == 2;

    partial void OnAppSelectionModeChanged(int value)
    {
        OnPropertyChanged(nameof(IsAppModeAuto));
        OnPropertyChanged(nameof(IsAppModeSelect));
        OnPropertyChanged(nameof(IsAppModeManual));

        switch (value)
        {
            case 0:
                // The literal "auto" is the sentinel that SetAppSelectionModeFromIdentifier and
                // ResolveAppIdentifierForSave both recognise, ignoring case.
                EditAppIdentifier = "auto";
                EditAppDisplayName = "";
                EditUseFocusedApp = false;
                break;
            case 1:
                // Select mode takes whatever the picker currently holds, or an empty string when
                // there is no picker or no selection.
                EditAppIdentifier = AppPickerVm?.SelectedAppIdentifier ?? "";
                EditAppDisplayName = AppPickerVm?.SelectedAppDisplayName ?? "";
                EditUseFocusedApp = false;
                break;
            case 2:
                // Manual mode reuses the text already typed, so switching away and back does not
                // lose it.
                EditAppIdentifier = EditManualAppIdentifier;
                EditAppDisplayName = "";
                EditUseFocusedApp = false;
                break;
        }
    }

    // --- Add to Favorites Prompt ---
    [ObservableProperty] private bool _showAddToFavoritesPrompt;
    [ObservableProperty] private string? _promptAppIdentifier;
    [ObservableProperty] private string? _promptAppDisplayName;

    [RelayCommand]
    private void SetAppModeAuto() => AppSelectionMode = 0;

    [RelayCommand]
    private void SetAppModeSelect() => AppSelectionMode = 1;

    [RelayCommand]
    private void SetAppModeManual() => AppSelectionMode = 2;

    // --- Live validation for action types ---
    [ObservableProperty]
    private string? _sendKeysPlaceholderHint;

    [ObservableProperty]
    private string? _keyComboPlaceholderHint;

    [ObservableProperty]
    private string? _urlPlaceholderHint;

    [ObservableProperty]
    private string? _filePathPlaceholderHint;

    [ObservableProperty]
    private string? _appIdentifierPlaceholderHint;

    // --- spoken-phrase validation (reserved words + name/action confusion warning) ---

    /// <summary>
    /// Inline error shown beneath the spoken-phrase field when the user's phrase contains
    /// a magic word intercepted by the wake-word cascade (action, command, press, the
    /// configured finish/cancel words). The save handler refuses to persist while
    /// this is non-null so a broken mapping never lands on disk.
    /// </summary>
    [ObservableProperty] private string? _reservedWordError;

    /// <summary>
    /// Inline soft warning, populated only when the spoken phrase contains the user's
    /// own wake name. Example: wake name is "cortana" and the phrase is "cortana action
    /// shutdown now" — it'd feel redundant to the user (they already say "cortana action"
    /// to wake the engine) and the saved rule would keep their prefix in the parsed
    /// remainder, which is rarely what they intended. The mapping still saves; this is
    /// guidance, not a block.
    /// </summary>
    [ObservableProperty] private string? _confusionWarning;

    /// <summary>
    /// Magic words hard-coded into the wake-word engine's trigger logic. Matched against
    /// the user's spoken phrase with word-boundary anchors so "action plan" still passes
    /// but "action" alone is rejected (it would silently mute the wake-word trigger).
    /// The user's configured finish/cancel words are appended at runtime.
    /// </summary>
    private static readonly string[] ReservedCodeKeywords = ["action", "command", "press"];

    /// <summary>Available parameter names for parameter {suggestions}.</summary>
    private static readonly HashSet<string> KnownParams = new(StringComparer.OrdinalIgnoreCase)
        { "app", "text", "query", "url", "path", "key" };

    [ObservableProperty] private bool _showParamSuggestions;

    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<string> _paramSuggestions = new();

    /// <summary>Parsed phrase segments for colored display.</summary>
    public ObservableCollection<PhraseSegment> PhraseSegments { get; } = new();

    // --- Action type display model ---

    [ObservableProperty]
    private ActionTypeDisplayItem? _selectedActionTypeItem;

    /// <summary>
    /// A null item (for example, when the selection is cleared) leaves the current action type
    /// unchanged.
    /// </summary>
    partial void OnSelectedActionTypeItemChanged(ActionTypeDisplayItem? value)
    {
        if (value is not null)
            EditActionType = value.Value;
    }

    /// <summary>All available action types for the ItemsControl button group.</summary>
    public IReadOnlyList<ActionTypeDisplayItem> ActionTypeOptions { get; } =
    [
        new(CommandActionType.SendKeys, "⌨", "Send Keys"),
        new(CommandActionType.KeyCombo, "⌘", "Key Combination"),
        new(CommandActionType.OpenApp, "▶", "Open App"),
        new(CommandActionType.CloseApp, "✕", "Close App"),
        new(CommandActionType.ForceCloseApp, "⚡", "Force Close App"),
        new(CommandActionType.BringToFront, "↗", "Bring to Front"),
        new(CommandActionType.SendToBack, "↙", "Send to Back"),
        new(CommandActionType.HideApp, "◇", "Hide App"),
        new(CommandActionType.OpenUrl, "🔗", "Open URL"),
        new(CommandActionType.OpenFile, "📁", "Open File"),
    ];

    // --- Search/filter ---

    [ObservableProperty]
    private string _searchQuery = "";

    partial void OnSearchQueryChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchQuery));
        ApplySearchFilter();
    }

    /// <summary>True iff the search box has content. Drives the clear-button visibility.</summary>
    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(SearchQuery);

    /// <summary>Clears the search box. Bound to the inner clear button's click.</summary>
    [RelayCommand]
    private void ClearSearch() => SearchQuery = "";

    /// <summary>
    /// True when the search box has content AND no group or ungrouped mapping matches.
    /// Suppressed when the library itself is empty (<see cref="HasNoMappings"/>) since
    /// in that case the view shows the larger "click Import to get started" hint
    /// instead of this small inline message.
    /// </summary>
    [ObservableProperty] private bool _hasNoSearchResults;

    /// <summary>
    /// Re-applies the search filter to every item in the ViewModel. Called whenever
    /// the query changes, when the underlying mapping or group collections change
    /// (add/remove/import/edit), and after <see cref="LoadAsync"/> finishes.
    /// </summary>
    private void ApplySearchFilter()
    {
        // Set by LoadAsync so a bulk reload does not run the filter once per added item.
        if (_suspendSearchFilter) return;

        // The shared filter sets each item's IsVisibleInSearch. The result is used only to decide
        // whether to show the no-results message.
        var result = Core.ViewModels.Settings.CommandSearchFilter.Apply(SearchQuery, Groups, UngroupedMappings);

        // HasUngrouped depends on the per-item visibility that the filter just updated, so it has
        // to be raised after Apply.
        OnPropertyChanged(nameof(HasUngrouped));
        // With an empty library the larger empty-state hint wins, so this stays false even if a
        // query is typed.
        HasNoSearchResults = result.HasNoResults && !HasNoMappings;
    }

    public async Task LoadAsync()
    {
        try
        {
            // Both fetches complete before anything is cleared. If either throws, the existing
            // lists stay on screen unchanged.
            var groups = await _service.GetGroupsAsync();
            var mappings = await _service.GetMappingsAsync();

            // Suppressed to avoid firing filter once per item during the rapid Add calls
            // below - one ApplySearchFilter pass at the end is enough.
            _suspendSearchFilter = true;

            Groups.Clear();
            UngroupedMappings.Clear();

            // Groups appear in SortOrder order. Mappings keep the order the service returns them
            // in.
            foreach (var group in groups.OrderBy(g => g.SortOrder))
            {
                var groupVm = CreateGroupViewModel(group);
                foreach (var mapping in mappings.Where(m => m.GroupId == group.Id))
                    groupVm.Mappings.Add(new CommandMappingItemViewModel(mapping));
                Groups.Add(groupVm);
            }

            // Only mappings with a null GroupId go into Ungrouped.
            foreach (var mapping in mappings.Where(m => m.GroupId == null))
                UngroupedMappings.Add(new CommandMappingItemViewModel(mapping));

            OnPropertyChanged(nameof(HasNoMappings));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load command mappings");
        }
        finally
        {
            // The finally block re-enables filtering and runs one pass even after a failed load,
            // so visibility flags never stay stale.
            _suspendSearchFilter = false;
            ApplySearchFilter();
        }
    }

    /// <summary>
    /// Helper that wires up a fresh group view-model with the standard mapping-changed
    /// callback. Used by <see cref="LoadAsync"/> and <see cref="AddGroupAsync"/> so the
    /// search filter re-runs when a member mapping is added/removed.
    /// </summary>
    private CommandMappingGroupViewModel CreateGroupViewModel(CommandMappingGroup group) =>
        new(group)
        {
            MappingsChanged = ApplySearchFilter,
        };

    [RelayCommand]
    private async Task AddGroupAsync()
    {
        // Free tier is read-only. The message is shown instead of the prompt.
        if (IsCommandsLocked)
        {
            ValidationError = "Adding voice command groups requires a Pro subscription or Perpetual license.";
            return;
        }

        // Without a dialog host there is no way to get a name, so nothing happens.
        if (PromptAction is null) return;

        var name = await PromptAction("New Group", "Group name");
        // A cancelled or blank prompt creates nothing. The name is stored trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();

        // New groups go after the current maximum SortOrder, not after the group count. With
        // orders 0 and 3, the new group gets 4. An empty list gives -1, so the first group gets 0.
        var maxSort = Groups.Count > 0 ? Groups.Max(g => g.Model.SortOrder) : -1;
        var group = new CommandMappingGroup
        {
            Name = name,
            SortOrder = maxSort + 1,
        };

        try
        {
            // The group is persisted before it is shown. On failure the UI list is left unchanged.
            await _service.AddGroupAsync(group);
            Groups.Add(CreateGroupViewModel(group));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add group '{Name}'", name);
        }
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;

        var mappingCount = groupVm.Mappings.Count;
        var warning = mappingCount > 0
            ? $"Are you sure you want to delete the group \"{groupVm.Name}\"? Its {mappingCount} mapping(s) will be moved to Ungrouped."
            : $"Are you sure you want to delete the group \"{groupVm.Name}\"?";

        // With no dialog host the group is deleted without confirmation.
        if (ConfirmAction is not null)
        {
            var confirmed = await ConfirmAction("Delete Group", warning, "Delete", true);
            if (!confirmed) return;
        }

        try
        {
            // Move mappings to ungrouped
            foreach (var item in groupVm.Mappings.ToList())
            {
                item.Model.GroupId = null;
                await _service.UpdateMappingAsync(item.Model);
                UngroupedMappings.Add(item);
            }
            // The group is removed from the UI only after the service delete succeeds.
            await _service.DeleteGroupAsync(groupVm.Model.Id);
            Groups.Remove(groupVm);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete group '{Name}'", groupVm.Model.Name);
        }
    }

    [RelayCommand]
    private void ToggleGroup(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;
        // A manual toggle clears any expand state the search remembered, so clearing the search
        // later does not undo the user's choice.
        groupVm.IsExpanded = !groupVm.IsExpanded;
        groupVm.ForgetSearchExpandState();
    }

    [RelayCommand]
    private async Task ToggleGroupEnabledAsync(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;
        // The model is flipped first because UpdateGroupAsync persists the model as it stands. The
        // group VM is then told to re-read IsEnabled.
        groupVm.Model.IsEnabled = !groupVm.Model.IsEnabled;
        try
        {
            await _service.UpdateGroupAsync(groupVm.Model);
            groupVm.OnPropertyChanged(nameof(groupVm.IsEnabled));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle group enabled '{Name}'", groupVm.Model.Name);
        }
    }

    [RelayCommand]
    private async Task MoveGroupUpAsync(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;
        var idx = Groups.IndexOf(groupVm);
        // A value of 0 means the group is already first, and -1 means it is not in the list.
        // Either way there is nothing to do.
        if (idx <= 0) return;
        var other = Groups[idx - 1];
        (groupVm.Model.SortOrder, other.Model.SortOrder) = (other.Model.SortOrder, groupVm.Model.SortOrder);
        try
        {
            await _service.UpdateGroupAsync(groupVm.Model);
            await _service.UpdateGroupAsync(other.Model);
            Groups.Move(idx, idx - 1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move group up");
        }
    }

    [RelayCommand]
    private async Task MoveGroupDownAsync(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;
        var idx = Groups.IndexOf(groupVm);
        // The group is already last, or it is not in the list.
        if (idx < 0 || idx >= Groups.Count - 1) return;
        var other = Groups[idx + 1];
        (groupVm.Model.SortOrder, other.Model.SortOrder) = (other.Model.SortOrder, groupVm.Model.SortOrder);
        try
        {
            await _service.UpdateGroupAsync(groupVm.Model);
            await _service.UpdateGroupAsync(other.Model);
            Groups.Move(idx, idx + 1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move group down");
        }
    }

    [RelayCommand]
    private void RenameGroup(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;
        // The same command starts and ends renaming. The second invocation, which turns IsRenaming
        // off, commits EditName.
        groupVm.IsRenaming = !groupVm.IsRenaming;
        if (!groupVm.IsRenaming)
            _ = CommitGroupRenameAsync(groupVm);
    }

    private async Task CommitGroupRenameAsync(CommandMappingGroupViewModel groupVm)
    {
        var newName = groupVm.EditName.Trim();
        // A blank name is ignored, and the group keeps its old name.
        if (string.IsNullOrEmpty(newName)) return;
        groupVm.Model.Name = newName;
        try
        {
            await _service.UpdateGroupAsync(groupVm.Model);
            groupVm.OnPropertyChanged(nameof(groupVm.Name));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename group");
        }
    }

    [RelayCommand]
    private async Task ToggleMappingEnabledAsync(CommandMappingItemViewModel? itemVm)
    {
        if (itemVm is null) return;
        // The model is flipped before persisting so the service stores the new state.
        // NotifyChanged then refreshes the row.
        itemVm.Model.IsEnabled = !itemVm.Model.IsEnabled;
        try
        {
            await _service.UpdateMappingAsync(itemVm.Model);
            itemVm.NotifyChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle mapping");
        }
    }

    [RelayCommand]
    private async Task OpenTemplatesAsync()
    {
        if (OpenTemplatesAction is null) return;
        await OpenTemplatesAction();
        // The templates dialog may add mappings without going through this VM, so the lists are
        // reloaded from the service afterwards.
        await LoadAsync();
    }

    /// <summary>Writes the commands, favourites and custom vocabulary to a bundle file (locked like add/edit).</summary>
    [RelayCommand]
    private async Task ExportBundleAsync()
    {
        if (IsCommandsLocked || PickBundleFileAction is null || App.Services.GetService<IVoiceCommandBundleService>() is not { } bundles) return;
        if (await PickBundleFileAction(true) is not { } path) return;
        try
        {
            await bundles.ExportAsync(path);
            ToastAction?.Invoke($"Exported to {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export voice commands");
            ToastAction?.Invoke("Export failed.");
        }
    }

    /// <summary>Imports what the user picks from a bundle file; existing phrases, apps and words are kept.</summary>
    [RelayCommand]
    private async Task ImportBundleAsync()
    {
        if (IsCommandsLocked || PickBundleFileAction is null || ImportSelectionAction is null
            || App.Services.GetService<IVoiceCommandBundleService>() is not { } bundles) return;
        if (await PickBundleFileAction(false) is not { } path) return;
        try
        {
            var preview = await bundles.ReadPreviewAsync(path);
            if (!preview.Valid)
            {
                ToastAction?.Invoke(preview.Warnings.FirstOrDefault() ?? "Not a voice-command bundle.");
                return;
            }
            if (await ImportSelectionAction(preview, Path.GetFileName(path)) is not { } selection) return;
            var summary = await bundles.ImportAsync(path, selection, BundleConflictMode.Skip);
            await LoadAsync();
            ToastAction?.Invoke($"Imported {summary.MappingsAdded} commands, {summary.FavoritesAdded} apps, {summary.VocabularyAdded} words");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import voice commands");
            ToastAction?.Invoke("Import failed.");
        }
    }

    /// <summary>
    /// Pre-populates the inline edit form with the values from a built-in
    /// <see cref="CommandTemplate"/> and opens it for review. The user then
    /// presses Save to commit the new mapping (Save flow handles all the
    /// usual editor side effects - validation, group assignment, etc.).
    /// </summary>
    public void StartFromTemplate(CommandTemplate template)
    {
        // A null _editingMapping makes Save create a new mapping instead of updating one.
        _editingMapping = null;
        EditSpokenPhrase = template.SpokenPhrase;
        EditActionType = template.ActionType;
        SelectedActionTypeItem =
            ActionTypeOptions.FirstOrDefault(o => o.Value == template.ActionType)
            ?? ActionTypeOptions[0];
        PopulateEditFieldsFromParamsAsync(template.ActionType, template.ActionParamsJson);
        // The suggested group is matched to an existing group by name, ignoring case. If no group
        // matches, the mapping starts in Ungrouped.
        EditGroupId = string.IsNullOrEmpty(template.SuggestedGroup)
            ? null
            : Groups.FirstOrDefault(g =>
                string.Equals(g.Name, template.SuggestedGroup, StringComparison.OrdinalIgnoreCase))?.Model.Id;
        ValidationError = "";
        IsEditing = true;
    }

    [RelayCommand]
    private void StartAddMapping()
    {
        if (IsCommandsLocked)
        {
            ValidationError = "Adding voice commands requires a Pro subscription or Perpetual license.";
            return;
        }

        _editingMapping = null;
        EditSpokenPhrase = "";
        EditActionType = CommandActionType.SendKeys;
        // ActionTypeOptions[0] is Send Keys, matching the EditActionType set just above.
        SelectedActionTypeItem = ActionTypeOptions[0];
        // Leftover values from the previous edit must not carry into a new mapping.
        ResetAllEditFields();

        EditGroupId = null; // Ungrouped by default
        ValidationError = "";
        IsEditing = true;
    }

    [RelayCommand]
    private void AddMappingToGroup(CommandMappingGroupViewModel? groupVm)
    {
        if (groupVm is null) return;

        if (IsCommandsLocked)
        {
            ValidationError = "Adding voice commands requires a Pro subscription or Perpetual license.";
            return;
        }

        _editingMapping = null;
        EditSpokenPhrase = "";
        EditActionType = CommandActionType.SendKeys;
        SelectedActionTypeItem = ActionTypeOptions[0];
        ResetAllEditFields();
        EditGroupId = groupVm.Model.Id;
        ValidationError = "";
        IsEditing = true;
    }

    [RelayCommand]
    private void StartEditMapping(CommandMappingItemViewModel? itemVm)
    {
        if (itemVm is null) return;
        // Keeping a reference to the live model means Save updates it in place, so the list row
        // shares the same object.
        _editingMapping = itemVm.Model;
        EditSpokenPhrase = itemVm.Model.SpokenPhrase;
        EditActionType = itemVm.Model.ActionType;
        SelectedActionTypeItem =
            ActionTypeOptions.FirstOrDefault(o => o.Value == itemVm.Model.ActionType) ?? ActionTypeOptions[0];

        // Deserialize params JSON into Edit* fields based on ActionType
        PopulateEditFieldsFromParamsAsync(itemVm.Model.ActionType, itemVm.Model.ActionParamsJson);

        EditGroupId = itemVm.Model.GroupId;
        ValidationError = "";
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveMappingAsync()
    {
        // The lock is checked again at save time because the editor can be opened by routes that
        // skip the tier check.
        if (IsCommandsLocked)
        {
            ValidationError = "Saving voice commands requires a Pro subscription or Perpetual license.";
            return;
        }

        // The phrase is stored trimmed. Whitespace alone counts as empty.
        var phrase = EditSpokenPhrase.Trim();
        if (string.IsNullOrEmpty(phrase))
        {
            ValidationError = "Spoken phrase is required.";
            return;
        }

        // Reserved words are a hard block, because a mapping containing them never fires.
        if (ReservedWordError is not null)
        {
            ValidationError = ReservedWordError;
            return;
        }

        var actionValidation = ValidateActionFields();
        if (actionValidation is not null)
        {
            ValidationError = actionValidation;
            return;
        }

        ValidationError = "";

        try
        {
            // Params are built once, before the new/existing branch. For secret Send Keys this is
            // where the text gets encrypted.
            var paramsJson = await BuildActionParamsJsonAsync();

            if (_editingMapping is null)
            {
                var mapping = new CommandMapping
                {
                    SpokenPhrase = phrase,
                    ActionType = EditActionType,
                    ActionParamsJson = paramsJson,
                    GroupId = EditGroupId,
                    IsEnabled = true,
                };
                await _service.AddMappingAsync(mapping);
                var item = new CommandMappingItemViewModel(mapping);
                PlaceItemInCollection(item);
            }
            else
            {
                _editingMapping.SpokenPhrase = phrase;
                _editingMapping.ActionType = EditActionType;
                _editingMapping.ActionParamsJson = paramsJson;
                // The old group is captured before it is overwritten, because the UI row must be
                // located in its old collection.
                var oldGroupId = _editingMapping.GroupId;
                _editingMapping.GroupId = EditGroupId;
                await _service.UpdateMappingAsync(_editingMapping);

                // If the mapping's group changed, move it between collections
                if (oldGroupId != EditGroupId)
                {
                    // A group change needs a fresh item VM in the target collection. Refreshing in
                    // place would leave the row under the old group.
                    RemoveItemFromCollection(_editingMapping.Id, oldGroupId);
                    PlaceItemInCollection(new CommandMappingItemViewModel(_editingMapping));
                }
                else
                {
                    // Refresh item VM in case phrase changed
                    RefreshItem(_editingMapping.Id, EditGroupId);
                }
            }
            // The editor closes before the favorites check. The Edit* fields still hold the saved
            // values and are read below.
            IsEditing = false;
            _editingMapping = null;

            // If a specific app was selected (not auto), prompt to add it to favorites.
            if (!string.IsNullOrEmpty(EditAppIdentifier)
                && EditAppIdentifier != "auto"
                && _favoritesService is not null)
            {
                // A favorites failure is logged as a warning only. The mapping is already saved,
                // so it must not show as a save error.
                try
                {
                    var existing = await _favoritesService.GetAllAsync();
                    var alreadyFavorite = existing.Any(f => f.AppIdentifier == EditAppIdentifier);
                    if (!alreadyFavorite)
                    {
                        PromptAppIdentifier = EditAppIdentifier;
                        PromptAppDisplayName = EditAppDisplayName;
                        ShowAddToFavoritesPrompt = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to check favorites for add-to-favorites prompt");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save mapping");
            // The inner exception is preferred because it usually carries the underlying storage
            // message.
            ValidationError = "Save failed: " + (ex.InnerException?.Message ?? ex.Message);
        }
    }

    [RelayCommand]
    private async Task AcceptAddToFavoritesAsync()
    {
        if (_favoritesService is not null && PromptAppIdentifier is not null)
        {
            try
            {
                // With no display name, the identifier is used as the label.
                await _favoritesService.AddAsync(PromptAppIdentifier, PromptAppDisplayName ?? PromptAppIdentifier);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to add app to favorites from prompt");
            }
        }
        ShowAddToFavoritesPrompt = false;
    }

    [RelayCommand]
    private void DeclineAddToFavorites()
    {
        ShowAddToFavoritesPrompt = false;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _editingMapping = null;
        ValidationError = "";
    }

    [RelayCommand]
    private async Task DeleteMappingAsync(CommandMappingItemViewModel? itemVm)
    {
        if (itemVm is null) return;

        // Without a dialog host the mapping is deleted with no confirmation.
        if (ConfirmAction is not null)
        {
            var phrase = string.IsNullOrWhiteSpace(itemVm.SpokenPhrase)
                ? "this mapping"
                : $"\"{itemVm.SpokenPhrase}\"";
            var confirmed = await ConfirmAction(
                "Delete Mapping",
                $"Are you sure you want to delete the mapping {phrase}? This action cannot be undone.",
                "Delete",
                true);
            if (!confirmed) return;
        }

        try
        {
            await _service.DeleteMappingAsync(itemVm.Model.Id);
            // The mapping's own GroupId selects which collection to remove the row from.
            RemoveItemFromCollection(itemVm.Model.Id, itemVm.Model.GroupId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete mapping");
        }
    }

    [RelayCommand]
    private void CloneMapping(CommandMappingItemViewModel? itemVm)
    {
        _logger.LogInformation("CloneMapping invoked (hasItem={HasItem}, locked={Locked})",
            itemVm is not null, IsCommandsLocked);

        if (itemVm is null) return;

        // Clone reports the lock with a toast, unlike add and save, which set ValidationError.
        if (IsCommandsLocked)
        {
            ToastAction?.Invoke("Voice Commands require a Pro subscription or Perpetual license.");
            return;
        }

        var src = itemVm.Model;

        _editingMapping = null; // Clone = new mapping, not editing original
        EditActionType = src.ActionType;
        SelectedActionTypeItem =
            ActionTypeOptions.FirstOrDefault(o => o.Value == src.ActionType) ?? ActionTypeOptions[0];
        // Fields are populated from the source's params before the phrase is set. Setting the
        // phrase then triggers auto-fill, which only fills fields still empty, so the copied
        // values survive.
        PopulateEditFieldsFromParamsAsync(src.ActionType, src.ActionParamsJson);
        EditGroupId = src.GroupId; // Default to same group
        EditSpokenPhrase = src.SpokenPhrase; // Pre-fill; user edits to new name
        ValidationError = "";
        IsEditing = true;
        _logger.LogInformation("CloneMapping opened editor seeded from {Id} (phrase='{Phrase}', group={Group})",
            src.Id, src.SpokenPhrase, src.GroupId);
    }

    /// <summary>
    /// Reset all action edit fields to their defaults.
    /// </summary>
    private void ResetAllEditFields()
    {
        EditSendKeysText = "";
        EditSendEnterAfter = false;
        EditIsSecret = false;
        EditKeyComboKey = "";
        EditModCtrl = false;
        EditModShift = false;
        EditModAlt = false;
        EditModCmd = false;
        EditAppIdentifier = "";
        EditAppDisplayName = "";
        EditUseFocusedApp = false;
        EditManualAppIdentifier = "";
        // Clearing the picker and the pending selection stops an earlier mapping's app from being
        // selected into the next edit.
        AppPickerVm?.Reset();
        _pendingSelection = null;
        // Changing the mode triggers OnAppSelectionModeChanged, which writes the identifier fields
        // again. That handler only runs when the value actually changes, and the picker reset
        // above may have blanked the identifier, so the auto sentinel is written here as well.
        AppSelectionMode = 0;
        EditAppIdentifier = "auto";
        EditUrl = "";
        EditFilePath = "";
    }

    /// <summary>
    /// Deserialize strongly-typed params from JSON into the appropriate Edit* fields.
    /// </summary>
    private async Task PopulateEditFieldsFromParamsAsync(CommandActionType actionType, string paramsJson)
    {
        // A reset happens first so fields belonging to another action type never leak into this
        // one.
        ResetAllEditFields();

        try
        {
            switch (actionType)
            {
                case CommandActionType.SendKeys:
                    var sendKeys = JsonSerializer.Deserialize<SendKeysParams>(paramsJson, ParamsJsonOptions);
                    if (sendKeys is not null)
                    {
                        EditIsSecret = sendKeys.IsSecret;
                        EditSendEnterAfter = sendKeys.SendEnterAfter;
                        // Decryption runs only when the params are marked secret, a nonce is
                        // stored and the encryption service is available. Otherwise the stored
                        // text is shown as-is.
                        if (sendKeys.IsSecret && _encryptionService is not null && !string.IsNullOrEmpty(sendKeys.Nonce))
                        {
                            var decrypted = await _encryptionService.DecryptAsync(sendKeys.Text, sendKeys.Nonce);
                            // A failed decrypt leaves the text field empty instead of showing
                            // ciphertext.
                            EditSendKeysText = decrypted ?? "";
                            if (decrypted is null)
                                _logger.LogWarning("Failed to decrypt secret SendKeys text — master key may have changed");
                        }
                        else
                        {
                            EditSendKeysText = sendKeys.Text;
                        }
                    }
                    break;

                case CommandActionType.KeyCombo:
                    var keyCombo = JsonSerializer.Deserialize<KeyComboParams>(paramsJson, ParamsJsonOptions);
                    if (keyCombo is not null)
                    {
                        EditKeyComboKey = keyCombo.Key;
                        // The modifier names must match the strings written by BuildModifiersList
                        // exactly.
                        EditModCtrl = keyCombo.Modifiers.Contains("Ctrl");
                        EditModShift = keyCombo.Modifiers.Contains("Shift");
                        EditModAlt = keyCombo.Modifiers.Contains("Alt");
                        EditModCmd = keyCombo.Modifiers.Contains("Cmd");
                    }
                    break;

                case CommandActionType.OpenApp:
                    var openApp = JsonSerializer.Deserialize<OpenAppParams>(paramsJson, ParamsJsonOptions);
                    if (openApp is not null)
                        ApplyAppTargetParams(openApp.AppIdentifier, openApp.AppDisplayName, false);
                    break;

                case CommandActionType.CloseApp:
                    var closeApp = JsonSerializer.Deserialize<CloseAppParams>(paramsJson, ParamsJsonOptions);
                    if (closeApp is not null)
                        ApplyAppTargetParams(closeApp.AppIdentifier, closeApp.AppDisplayName, closeApp.UseFocusedApp);
                    break;

                case CommandActionType.ForceCloseApp:
                    var forceClose = JsonSerializer.Deserialize<ForceCloseAppParams>(paramsJson, ParamsJsonOptions);
                    if (forceClose is not null)
                        ApplyAppTargetParams(forceClose.AppIdentifier, forceClose.AppDisplayName, forceClose.UseFocusedApp);
                    break;

                case CommandActionType.BringToFront:
                    var bringFront = JsonSerializer.Deserialize<BringToFrontParams>(paramsJson, ParamsJsonOptions);
                    if (bringFront is not null)
                        ApplyAppTargetParams(bringFront.AppIdentifier, bringFront.AppDisplayName, bringFront.UseFocusedApp);
                    break;

                case CommandActionType.SendToBack:
                    var sendBack = JsonSerializer.Deserialize<SendToBackParams>(paramsJson, ParamsJsonOptions);
                    if (sendBack is not null)
                        ApplyAppTargetParams(sendBack.AppIdentifier, sendBack.AppDisplayName, sendBack.UseFocusedApp);
                    break;

                case CommandActionType.HideApp:
                    var hideApp = JsonSerializer.Deserialize<HideAppParams>(paramsJson, ParamsJsonOptions);
                    if (hideApp is not null)
                        ApplyAppTargetParams(hideApp.AppIdentifier, hideApp.AppDisplayName, hideApp.UseFocusedApp);
                    break;

                case CommandActionType.OpenUrl:
                    var openUrl = JsonSerializer.Deserialize<OpenUrlParams>(paramsJson, ParamsJsonOptions);
                    if (openUrl is not null)
                        EditUrl = openUrl.Url;
                    break;

                case CommandActionType.OpenFile:
                    var openFile = JsonSerializer.Deserialize<OpenFileParams>(paramsJson, ParamsJsonOptions);
                    if (openFile is not null)
                        EditFilePath = openFile.FilePath;
                    break;
            }
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is caught. The fields stay at their reset defaults.
            _logger.LogWarning(ex, "Failed to deserialize action params for {ActionType}", actionType);
        }
    }

    /// <summary>
    /// Determines the appIdentifier to persist for a save, honoring the user's
    /// "{app}" placeholder override. When the picker is in auto mode (which serializes
    /// as the literal "auto"), but the spoken phrase contains "{app}", the user clearly
    /// wants the app name parsed out of their spoken command - so we save the literal
    /// "{app}" string as the target and let the placeholder resolver fill it in at
    /// dispatch time. Falls back to the original identifier (typically the literal
    /// "auto" for the picker's default state) in every other case.
    /// </summary>
    private string ResolveAppIdentifierForSave()
    {
        var trimmed = EditAppIdentifier.Trim();
        // Example: in auto mode with the phrase "open {app}", the saved identifier is "{app}"
        // rather than "auto".
        if (string.Equals(trimmed, "auto", StringComparison.OrdinalIgnoreCase)
            && EditSpokenPhrase.Contains("{app}", StringComparison.OrdinalIgnoreCase))
        {
            return "{app}";
        }

        return trimmed;
    }

    /// <summary>
    /// Build a JSON string from the Edit* fields based on the selected ActionType.
    /// </summary>
    private async Task<string> BuildActionParamsJsonAsync()
    {
        if (EditActionType == CommandActionType.SendKeys)
        {
            var text = EditSendKeysText.Trim();
            string? nonce = null;

            // When the encryption service is unavailable, the text is stored unencrypted with a
            // null nonce. The loader treats a missing nonce as plain text.
            if (EditIsSecret && _encryptionService is not null)
            {
                var (encrypted, encNonce) = await _encryptionService.EncryptAsync(text);
                text = encrypted;
                nonce = encNonce;
            }

            return JsonSerializer.Serialize(new SendKeysParams
            {
                Text = text,
                SendEnterAfter = EditSendEnterAfter,
                IsSecret = EditIsSecret,
                Nonce = nonce,
            });
        }

        // Action types without a case here are saved as an empty JSON object.
        return EditActionType switch
        {
            CommandActionType.KeyCombo =>
                JsonSerializer.Serialize(new KeyComboParams
                {
                    Key = EditKeyComboKey.Trim(),
                    Modifiers = BuildModifiersList(),
                }),

            CommandActionType.OpenApp =>
                JsonSerializer.Serialize(new OpenAppParams
                {
                    AppIdentifier = ResolveAppIdentifierForSave(),
                    AppDisplayName = EditAppDisplayName.Trim(),
                }),

            CommandActionType.CloseApp =>
                JsonSerializer.Serialize(new CloseAppParams
                {
                    AppIdentifier = ResolveAppIdentifierForSave(),
                    AppDisplayName = EditAppDisplayName.Trim(),
                    UseFocusedApp = EditUseFocusedApp,
                }),

            CommandActionType.ForceCloseApp =>
                JsonSerializer.Serialize(new ForceCloseAppParams
                {
                    AppIdentifier = ResolveAppIdentifierForSave(),
                    AppDisplayName = EditAppDisplayName.Trim(),
                    UseFocusedApp = EditUseFocusedApp,
                }),

            CommandActionType.BringToFront =>
                JsonSerializer.Serialize(new BringToFrontParams
                {
                    AppIdentifier = ResolveAppIdentifierForSave(),
                    AppDisplayName = EditAppDisplayName.Trim(),
                    UseFocusedApp = EditUseFocusedApp,
                }),

            CommandActionType.SendToBack =>
                JsonSerializer.Serialize(new SendToBackParams
                {
                    AppIdentifier = ResolveAppIdentifierForSave(),
                    AppDisplayName = EditAppDisplayName.Trim(),
                    UseFocusedApp = EditUseFocusedApp,
                }),

            CommandActionType.HideApp =>
                JsonSerializer.Serialize(new HideAppParams
                {
                    AppIdentifier = ResolveAppIdentifierForSave(),
                    AppDisplayName = EditAppDisplayName.Trim(),
                    UseFocusedApp = EditUseFocusedApp,
                }),

            CommandActionType.OpenUrl =>
                JsonSerializer.Serialize(new OpenUrlParams { Url = EditUrl.Trim() }),

            CommandActionType.OpenFile =>
                JsonSerializer.Serialize(new OpenFileParams { FilePath = EditFilePath.Trim() }),

            _ => "{}",
        };
    }

    /// <summary>
    /// Build a list of enabled modifier key names from the toggle fields.
    /// </summary>
    private List<string> BuildModifiersList()
    {
        // The order is fixed: Ctrl, Shift, Alt, Cmd. Ctrl with Alt, for example, always gives
        // ["Ctrl","Alt"].
        var modifiers = new List<string>();
        if (EditModCtrl) modifiers.Add("Ctrl");
        if (EditModShift) modifiers.Add("Shift");
        if (EditModAlt) modifiers.Add("Alt");
        if (EditModCmd) modifiers.Add("Cmd");
        return modifiers;
    }

    /// <summary>
    /// Validate the Edit* fields relevant to the current ActionType. Returns error message or null.
    /// </summary>
    private string? ValidateActionFields()
    {
        switch (EditActionType)
        {
            case CommandActionType.SendKeys:
                if (string.IsNullOrWhiteSpace(EditSendKeysText))
                    return "Text to send is required.";
                break;

            case CommandActionType.KeyCombo:
                if (string.IsNullOrWhiteSpace(EditKeyComboKey))
                    return "Key is required for key combination.";
                break;

            case CommandActionType.OpenApp:
                // Auto mode needs no identifier, because the "auto" sentinel or {app} is saved
                // instead.
                if (AppSelectionMode != 0 && string.IsNullOrWhiteSpace(EditAppIdentifier))
                    return "Please select or enter an app identifier.";
                break;

            case CommandActionType.CloseApp:
            case CommandActionType.ForceCloseApp:
            case CommandActionType.BringToFront:
            case CommandActionType.SendToBack:
            case CommandActionType.HideApp:
                if (AppSelectionMode != 0 && string.IsNullOrWhiteSpace(EditAppIdentifier))
                    return "Please select or enter an app identifier.";
                break;

            case CommandActionType.OpenUrl:
                if (string.IsNullOrWhiteSpace(EditUrl))
                    return "URL is required.";
                break;

            case CommandActionType.OpenFile:
                if (string.IsNullOrWhiteSpace(EditFilePath))
                    return "File path is required.";
                break;
        }
        return null;
    }

    private void ApplyAppTargetParams(string appIdentifier, string appDisplayName, bool useFocusedApp)
    {
        EditAppIdentifier = appIdentifier;
        EditAppDisplayName = appDisplayName;
        EditUseFocusedApp = useFocusedApp;
        // Example: "auto" gives mode 0, "{app}" or any other non-blank value gives mode 1, and
        // blank gives mode 0.
        SetAppSelectionModeFromIdentifier(appIdentifier);

        // When loading an existing mapping into the picker, restore the selection.
        // If the app isn't in the picker's list yet, queue a pending selection which
        // ApplyPendingSelections will resolve once the list populates.
        if (AppSelectionMode == 1)
            RestorePickerSelection(appIdentifier, appDisplayName);
    }

    /// <summary>
    /// Selects the picker entry whose identifier matches the given one, pinning it
    /// to the top of the picker first. If the entry isn't in the picker's currently
    /// loaded list, the selection is queued for resolution once FilteredApps populates.
    /// </summary>
    private void RestorePickerSelection(string identifier, string displayName)
    {
        if (AppPickerVm is null || string.IsNullOrWhiteSpace(identifier)) return;

        // The old selection is cleared first so the picker never shows two apps or a stale
        // highlight.
        AppPickerVm.ClearSelection();
        AppPickerVm.PinToTop(identifier);

        // Identifiers are compared ignoring case here and in ApplyPendingSelections.
        var existing = AppPickerVm.FilteredApps.FirstOrDefault(
            a => string.Equals(a.Identifier, identifier, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            AppPickerVm.SelectApp(existing);
            return;
        }

        // While the selection is pending, the editor keeps the stored identifier and name, so
        // saving before the list loads keeps the original target.
        EditAppIdentifier = identifier;
        EditAppDisplayName = displayName;
        _pendingSelection = identifier;
    }

    /// <summary>
    /// Resolves a queued restore selection. Called after the picker has populated
    /// its FilteredApps.
    /// </summary>
    internal void ApplyPendingSelections()
    {
        if (_pendingSelection == null || AppPickerVm is null) return;

        var existing = AppPickerVm.FilteredApps.FirstOrDefault(
            a => string.Equals(a.Identifier, _pendingSelection, StringComparison.OrdinalIgnoreCase));

        // The request stays queued, so a later list change can still resolve it.
        if (existing is null) return; // unresolvable - leave the editor's values intact

        AppPickerVm.SelectApp(existing);
        _pendingSelection = null;
    }

    private void SetAppSelectionModeFromIdentifier(string identifier)
    {
        if (string.Equals(identifier, "auto", StringComparison.OrdinalIgnoreCase))
            AppSelectionMode = 0;
        else if (!string.IsNullOrWhiteSpace(identifier))
            AppSelectionMode = 1;
        else
            AppSelectionMode = 0;
    }

    // --- Helper methods ---

    private void PlaceItemInCollection(CommandMappingItemViewModel itemVm)
    {
        // A GroupId that matches no loaded group adds the item to neither list.
        if (itemVm.Model.GroupId is { } gid)
        {
            var group = Groups.FirstOrDefault(g => g.Model.Id == gid);
            group?.Mappings.Add(itemVm);
        }
        else
        {
            UngroupedMappings.Add(itemVm);
        }
    }

    private void RemoveItemFromCollection(Guid id, Guid? groupId)
    {
        if (groupId is { } gid)
        {
            var group = Groups.FirstOrDefault(g => g.Model.Id == gid);
            var item = group?.Mappings.FirstOrDefault(m => m.Model.Id == id);
            // A non-null item implies the group was found.
            if (item is not null) group!.Mappings.Remove(item);
        }
        else
        {
            var item = UngroupedMappings.FirstOrDefault(m => m.Model.Id == id);
            if (item is not null) UngroupedMappings.Remove(item);
        }
    }

    private void RefreshItem(Guid id, Guid? groupId)
    {
        CommandMappingItemViewModel? item = null;
        if (groupId is { } gid)
        {
            var group = Groups.FirstOrDefault(g => g.Model.Id == gid);
            item = group?.Mappings.FirstOrDefault(m => m.Model.Id == id);
        }
        else
        {
            item = UngroupedMappings.FirstOrDefault(m => m.Model.Id == id);
        }
        item?.NotifyChanged();
    }

    // =========================================================================
    //  Reserved code phrase validation
    //
    //  The wake-word engine intercepts the magic words "action", "command",
    //  "press", and the user's configured finish/cancel words before the custom
    //  command path runs. A mapping whose spoken phrase contains any of those
    //  words never fires. These fields feed the inline error and the
    //  confusion warning under the spoken-phrase field.
    // =========================================================================
    private void RefreshReservedWordError()
    {
        // A blank phrase clears both messages so an empty form shows no errors.
        if (string.IsNullOrWhiteSpace(EditSpokenPhrase))
        {
            ReservedWordError = null;
            ConfusionWarning = null;
            return;
        }

        var (wakeWord, finishWord, cancelWord) = GetWakePhrasesFromSettings();

        var reserved = new List<string>(ReservedCodeKeywords);
        if (!string.IsNullOrWhiteSpace(finishWord)) reserved.Add(finishWord);
        if (!string.IsNullOrWhiteSpace(cancelWord)) reserved.Add(cancelWord);

        // Distinct stops a finish or cancel word that duplicates a built-in keyword from being
        // listed twice.
        var hits = reserved
            .Where(k => ContainsAsWord(EditSpokenPhrase, k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (hits.Count == 0)
        {
            ReservedWordError = null;
        }
        else
        {
            var quoted = string.Join(", ", hits.Select(h => $"\"{h}\""));
            ReservedWordError = hits.Count == 1
                ? $"{quoted} is intercepted by the wake-word engine — this mapping would never fire. Pick different wording."
                : $"{quoted} are intercepted by the wake-word engine — this mapping would never fire. Pick different wording.";
        }

        // Example: the wake name "hey jarvis" checks both "hey jarvis" and "jarvis" as separate
        // words.
        var nameMatch = GetWakeNamePatterns(wakeWord)
            .Any(p => ContainsAsWord(EditSpokenPhrase, p));

        if (nameMatch)
        {
            var wakeForHint = wakeWord.Trim();
            ConfusionWarning = $"Your wake name \"{wakeForHint}\" appears in this phrase. To trigger this you'd say \"{wakeForHint} action {EditSpokenPhrase.Trim()}\" — feels redundant. Consider rephrasing.";
        }
        else
        {
            ConfusionWarning = null;
        }
    }

    /// <summary>
    /// Yields the wake-name patterns to check against the spoken phrase: the full
    /// configured wake name, plus its last whitespace-separated token when there is
    /// more than one token. Each is matched independently against the spoken phrase.
    ///
    /// Token length guard: a single character wake word ("i") would falsely match
    /// English pronouns everywhere; require at least 3 chars for the extracted
    /// last token to avoid spurious warnings on common short words.
    /// </summary>
    private static IEnumerable<string> GetWakeNamePatterns(string wakeName)
    {
        if (string.IsNullOrWhiteSpace(wakeName)) yield break;

        var trimmed = wakeName.Trim();
        yield return trimmed;

        var lastSpace = trimmed.LastIndexOf(' ');
        // A value of 0 or below means the name is a single token, so only the full name is
        // checked.
        if (lastSpace <= 0) yield break;

        var lastToken = trimmed[(lastSpace + 1)..];
        // Example: the wake name "ok go" yields only "ok go", because the token "go" is under
        // three characters.
        if (lastToken.Length < 3) yield break;

        yield return lastToken;
    }

    /// <summary>
    /// Word-boundary match. Treats the keyword as a literal substring bounded by
    /// non-word chars (or string edges) so "action" doesn't match inside "actions" or
    /// "interaction", but does match "action" as a standalone word in
    /// "computer action shutdown" and "shutdown action computer".
    /// </summary>
    private static bool ContainsAsWord(string phrase, string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword)) return false;
        // Escape treats the keyword as literal text. Example: "press" matches in "press enter now"
        // but not in "pressure".
        var pattern = @"\b" + System.Text.RegularExpressions.Regex.Escape(keyword.Trim()) + @"\b";
        return System.Text.RegularExpressions.Regex.IsMatch(phrase, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Reads the user's configured wake/finish/cancel words from settings through
    /// <c>App.Services</c> so this validation can run synchronously on every keystroke.
    /// Falls through to empty strings if the service isn't available or loading fails
    /// so the validation path never crashes.
    /// </summary>
    private static (string WakeWord, string FinishWord, string CancelWord) GetWakePhrasesFromSettings()
    {
        try
        {
            // Settings are read synchronously on every call. Any exception or missing service
            // yields empty words, which disables the checks that depend on them.
            var settings = App.Services?.GetService<Abstractions.Settings.ISettingsService>()?.LoadSync();
            var ww = settings?.WakeWord;
            return (
                ww?.WakeKeyword ?? "",
                ww?.FinishKeyword ?? "",
                ww?.CancelKeyword ?? "");
        }
        catch
        {
            return ("", "", "");
        }
    }

    /// <summary>
    /// Returns suggested parameter names based on the current action type.
    /// </summary>
    private List<string> GetSuggestedParams()
    {
        return EditActionType switch
        {
            // OpenApp: only {app} — whole phrase IS the target
            CommandActionType.OpenApp => ["app"],
            // Window operations: {app} only (phrase = "bring to front chrome")
            CommandActionType.BringToFront or
            CommandActionType.SendToBack or
            CommandActionType.CloseApp or
            CommandActionType.ForceCloseApp or
            CommandActionType.HideApp => ["app"],
            CommandActionType.SendKeys => ["text"],
            CommandActionType.OpenUrl => ["url", "query"],
            CommandActionType.OpenFile => ["path"],
            CommandActionType.KeyCombo => ["key"],
            _ => ["app", "text", "query", "url", "path", "key"],
        };
    }

    /// <summary>
    /// Insert a parameter placeholder at the end of the spoken phrase with closing brace.
    /// E.g., type "{" -> phrase becomes "{app}"
    /// </summary>
    [RelayCommand]
    private void InsertParam(string paramName)
    {
        // The phrase is assumed to end with the "{" that opened the suggestions. Example: "open {"
        // plus "app" gives "open {app}".
        EditSpokenPhrase += paramName + "}";
        ShowParamSuggestions = false;
    }

    /// <summary>
    /// Parse EditSpokenPhrase into segments for colored display.
    /// Plain text and {param} placeholders get separate segments.
    /// </summary>
    private void RebuildPhraseSegments(string phrase)
    {
        PhraseSegments.Clear();
        if (string.IsNullOrWhiteSpace(phrase)) return;

        // No braces = no segments
        var indexOfOpenBrace = phrase.IndexOf('{');
        // An empty segment list tells the view to show the phrase as plain text.
        if (indexOfOpenBrace < 0)
        {
            return; // empty = no segments, triggers plain display
        }

        var remaining = phrase;

        while (remaining.Length > 0)
        {
            var openBrace = remaining.IndexOf('{');

            if (openBrace < 0)
            {
                // No more braces - rest is plain text
                PhraseSegments.Add(new PhraseSegment(remaining, false));
                break;
            }

            if (openBrace > 0)
            {
                // Text before the brace
                PhraseSegments.Add(new PhraseSegment(remaining[..openBrace], false));
            }

            // The closing brace is searched for from the opening one, so a stray "}" earlier in
            // the text is ignored.
            var closeBrace = remaining.IndexOf('}', openBrace);
            if (closeBrace < 0)
            {
                // Unclosed brace - rest is plain text
                PhraseSegments.Add(new PhraseSegment(remaining[openBrace..], false));
                break;
            }

            // The {param} placeholder
            PhraseSegments.Add(new PhraseSegment(remaining[openBrace..(closeBrace + 1)], true));
            // Example: "open {app} now" splits into "open ", "{app}" and " now", with only the
            // middle segment marked as a param.
            remaining = remaining[(closeBrace + 1)..];
        }
    }

    /// <summary>
    /// Finds which known parameter name appears in the spoken phrase.
    /// Returns the placeholder string like "{app}" or null if none found.
    /// </summary>
    private static string? FindPlaceholder(string phrase, params string[] names)
    {
        foreach (var name in names)
        {
            // Names are inserted unescaped. Callers pass only fixed word-character literals.
            if (Regex.IsMatch(phrase, @"\{" + name + @"\}", RegexOptions.IgnoreCase))
                return "{" + name + "}";
        }
        return null;
    }

    private void RefreshPlaceholderHints()
    {
        // Names are tried in order, so {text} wins over {query} and {url} wins over {query}.
        SendKeysPlaceholderHint = FindPlaceholder(EditSpokenPhrase, "text", "query");
        KeyComboPlaceholderHint = FindPlaceholder(EditSpokenPhrase, "key");
        UrlPlaceholderHint = FindPlaceholder(EditSpokenPhrase, "url", "query");
        FilePathPlaceholderHint = FindPlaceholder(EditSpokenPhrase, "path");
        AppIdentifierPlaceholderHint = FindPlaceholder(EditSpokenPhrase, "app");
    }

    /// <summary>
    /// Pre-fills the matching action input when the spoken phrase contains the
    /// placeholder name for that action type AND the input is currently empty, so
    /// users don't have to retype the placeholder in the action input.
    ///
    /// Never overwrites user-typed content - only fills when the input is empty.
    /// Called on phrase changes and action-type changes.
    /// </summary>
    private void TryAutoFillEmptyActionFields()
    {
        // Each field is filled only while empty, so typed content is never overwritten.
        if (string.IsNullOrEmpty(EditSendKeysText) && SendKeysPlaceholderHint is { } sk)
            EditSendKeysText = sk;
        if (string.IsNullOrEmpty(EditKeyComboKey) && KeyComboPlaceholderHint is { } kck)
            EditKeyComboKey = kck;
        if (string.IsNullOrEmpty(EditUrl) && UrlPlaceholderHint is { } uh)
            EditUrl = uh;
        if (string.IsNullOrEmpty(EditFilePath) && FilePathPlaceholderHint is { } fph)
            EditFilePath = fph;
        // Auto-fill writes to the manual field. In manual mode that flows into EditAppIdentifier
        // through OnEditManualAppIdentifierChanged.
        if (string.IsNullOrEmpty(EditManualAppIdentifier) && AppIdentifierPlaceholderHint is { } aid)
            EditManualAppIdentifier = aid;
    }

    /// <summary>
    /// Inserts the {text}/{query} placeholder into SendKeysText. If the input is
    /// empty we seed it with the placeholder; otherwise we append.
    /// </summary>
    [RelayCommand]
    private void InsertSendKeysPlaceholder()
    {
        if (SendKeysPlaceholderHint is not { } hint) return;
        // An existing value gets the placeholder appended, not replaced. Example: "search "
        // becomes "search {query}".
        EditSendKeysText = string.IsNullOrEmpty(EditSendKeysText) ? hint : EditSendKeysText + hint;
    }

    /// <summary>
    /// Inserts the {key} placeholder into KeyComboKey. Gives a one-click way to
    /// link the spoken phrase's {key} marker to the actual key field.
    /// </summary>
    [RelayCommand]
    private void InsertKeyComboPlaceholder()
    {
        if (KeyComboPlaceholderHint is not { } hint) return;
        EditKeyComboKey = string.IsNullOrEmpty(EditKeyComboKey) ? hint : EditKeyComboKey + hint;
    }

    /// <summary>
    /// Inserts the {url} or {query} placeholder into Url. Picks whichever is in
    /// the phrase (url takes precedence).
    /// </summary>
    [RelayCommand]
    private void InsertUrlPlaceholder()
    {
        if (UrlPlaceholderHint is not { } hint) return;
        EditUrl = string.IsNullOrEmpty(EditUrl) ? hint : EditUrl + hint;
    }

    /// <summary>
    /// Inserts the {path} placeholder into FilePath.
    /// </summary>
    [RelayCommand]
    private void InsertFilePathPlaceholder()
    {
        if (FilePathPlaceholderHint is not { } hint) return;
        EditFilePath = string.IsNullOrEmpty(EditFilePath) ? hint : EditFilePath + hint;
    }

    /// <summary>
    /// Inserts the {app} placeholder into the manual app identifier field.
    /// </summary>
    [RelayCommand]
    private void InsertAppIdentifierPlaceholder()
    {
        if (AppIdentifierPlaceholderHint is not { } hint) return;
        EditManualAppIdentifier = string.IsNullOrEmpty(EditManualAppIdentifier) ? hint : EditManualAppIdentifier + hint;
    }

}

