/*
 * Runs a settings screen for app favorites used by voice commands. It loads favorites from
 * IAppFavoritesService into a bound list, offers running apps as suggestions when that list is
 * empty, and shows grammar budget usage. Favorites are added through a suggestion click or an add
 * form that has a picker mode and a manual mode; after an add it makes sure an "open app"
 * auto-detect command mapping exists, then reloads. Removal works either through a confirm step
 * that holds the pending row or directly. The service's FavoritesChanged event also triggers a
 * reload, so changes made elsewhere show up here.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls;
using BrasaVik.UI.Views.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using BrasaVik.UI.Controls.AppPicker;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class VoiceFavoritesViewModel : ViewModelBase
{
    private readonly IAppFavoritesService _favoritesService;
    private readonly ILogger<VoiceFavoritesViewModel> _logger;
    /// <summary>
    /// Optional: when null, suggestions and the add picker are skipped.
    /// </summary>
    private readonly IInstalledAppService? _appService;
    /// <summary>
    /// Optional: when null, the budget shows 0 of 1000.
    /// </summary>
    private readonly IGrammarBudgetService? _budgetService;
    /// <summary>
    /// Optional: when null, the "open app" mapping is never auto-registered.
    /// </summary>
    private readonly ICommandMappingService? _commandMappingService;

    /// <summary>Parent window used as owner for dialogs.</summary>
    public Window? OwnerWindow { get; set; }

    public ObservableCollection<FavoriteItemViewModel> Favorites { get; } = [];
    public ObservableCollection<SuggestedAppViewModel> SuggestedApps { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _showSuggestions;
    [ObservableProperty] private int _budgetCurrent;
    [ObservableProperty] private int _budgetMax;

    public VoiceFavoritesViewModel(
        IAppFavoritesService favoritesService,
        ILogger<VoiceFavoritesViewModel> logger,
        IInstalledAppService? appService = null,
        IGrammarBudgetService? budgetService = null,
        ICommandMappingService? commandMappingService = null)
    {
        _favoritesService = favoritesService;
        _logger = logger;
        _appService = appService;
        _budgetService = budgetService;
        _commandMappingService = commandMappingService;

        // Auto-refresh when favorites change from any source
        _favoritesService.FavoritesChanged += (_, _) =>
        {
            // The event may be raised off the UI thread, so the reload is posted to the dispatcher
            // before it touches bound collections. LoadAsync catches its own exceptions, so this
            // async lambda does not fault.
            Dispatcher.UIThread.Post(async () =>
            {
                await LoadAsync();
                _logger.LogDebug("VoiceFavoritesViewModel refreshed via FavoritesChanged event");
            });
        };
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Stays true through the fetch, the suggestions and the budget recalculation; the finally
        // block resets it even when loading fails.
        IsLoading = true;
        try
        {
            var items = await _favoritesService.GetAllAsync();
            // Rows are rebuilt from scratch on every load, so alias text typed into the old rows
            // but not saved is dropped.
            Favorites.Clear();
            foreach (var item in items)
            {
                var vm = new FavoriteItemViewModel(item, _appService);
                Favorites.Add(vm);
                // Each icon load is started and not awaited, so the rows appear at once and icons
                // fill in later.
                _ = vm.LoadIconAsync();
            }

            // Auto-populate suggestions when the list is empty
            if (items.Count == 0)
            {
                // When favorites exist, the old suggestions are hidden but not cleared.
                ShowSuggestions = true;
                await LoadSuggestionsAsync();
            }
            else
            {
                ShowSuggestions = false;
            }

            // Load grammar budget status
            if (_budgetService != null)
            {
                await _budgetService.RecalculateAsync();
            }
            // Read after RecalculateAsync so that the values reflect the current favorites.
            BudgetCurrent = _budgetService?.CurrentUsage ?? 0;
            BudgetMax = _budgetService?.MaxWords ?? 1000;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load app favorites");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadSuggestionsAsync()
    {
        // Without the app service, ShowSuggestions can be true while the list stays as it was.
        if (_appService == null) return;
        try
        {
            // If this throws, the Clear below is skipped and the previous suggestions remain.
            var runningApps = await _appService.GetRunningAppsAsync();
            SuggestedApps.Clear();
            // Only the first ten running apps, in the order the service returns them, are offered.
            foreach (var app in runningApps.Take(10))
            {
                SuggestedApps.Add(new SuggestedAppViewModel
                {
                    Name = app.Name,
                    Identifier = app.BundleIdOrProcessName ?? app.Name
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load running apps for suggestions");
        }
    }

    [RelayCommand]
    private async Task AddSuggestionAsync(SuggestedAppViewModel suggestion)
    {
        if (suggestion == null) return;
        try
        {
            // Unlike ConfirmAddAsync, this path does no duplicate check against the current
            // favorites.
            await _favoritesService.AddAsync(suggestion.Identifier, suggestion.Name);
            await EnsureOpenAppMappingExistsAsync();
            ShowSuggestions = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add suggested app '{Name}'", suggestion.Name);
        }
    }

    // ─── Enhanced Add Form ─────────────────────────────────────

    [ObservableProperty] private bool _isAdding;
    [ObservableProperty] private int _addMode; // 0 = Select From List, 1 = Manual Entry
    [ObservableProperty] private string _manualAppIdentifier = "";
    [ObservableProperty] private string _manualAppName = "";
    [ObservableProperty] private string? _addValidationError;

    /// <summary>
    /// These computed flags get no change notification of their own; OnAddModeChanged raises them
    /// whenever AddMode changes.
    /// </summary>
    public bool IsAddModeSelect => AddMode == 0;
    public bool IsAddModeManual => AddMode == 1;

    partial void OnAddModeChanged(int value)
    {
        OnPropertyChanged(nameof(IsAddModeSelect));
        OnPropertyChanged(nameof(IsAddModeManual));
    }

    [RelayCommand] private void SetAddModeSelect() => AddMode = 0;
    [RelayCommand] private void SetAddModeManual() => AddMode = 1;

    /// <summary>Child picker VM — created on demand when ShowAddFavorite is called.</summary>
    public AppPickerViewModel? AddPickerVm { get; private set; }

    [RelayCommand]
    private void ShowAddFavorite()
    {
        if (_appService == null) return;
        // The picker is created once and then reused, and Reset clears its state each time the
        // form opens.
        if (AddPickerVm == null)
        {
            AddPickerVm = new AppPickerViewModel(_appService)
            {
                ShowAutoDetectToggle = false,
                ShowManualEntry = false,
                ShowMoreAppsButton = false,
                UseInternalScroll = true
            };
        }
        AddPickerVm.Reset();
        ManualAppIdentifier = "";
        ManualAppName = "";
        AddMode = 0; // default to Select From List
        AddValidationError = null;
        IsAdding = true;
        // AddPickerVm has a plain private setter, so bindings are told about it by hand, which
        // matters the first time the picker is created.
        OnPropertyChanged(nameof(AddPickerVm));
        // Start loading the app list right away so the picker is populated when shown.
        _ = LoadAndPreselectFavoritesAsync();
    }

    /// <summary>
    /// Loads the app list into the picker and pre-selects any rows already in the
    /// favorites list so re-opening the form shows checkmarks.
    /// </summary>
    private async Task LoadAndPreselectFavoritesAsync()
    {
        if (AddPickerVm == null) return;
        await AddPickerVm.LoadAppsCommand.ExecuteAsync(null);
        // Matching ignores case, so "Notes" in the favorites checks a picker row "notes". Only
        // rows present in FilteredApps at this point are preselected.
        var existing = Favorites.Select(f => f.AppIdentifier).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var app in AddPickerVm.FilteredApps)
        {
            if (existing.Contains(app.Identifier))
                AddPickerVm.SelectApp(app);
        }
    }

    [RelayCommand]
    private void CancelAdd() => IsAdding = false;

    [RelayCommand]
    private async Task ConfirmAddAsync()
    {
        try
        {
            // A mode of 0 is the picker; any other value is treated as manual entry.
            if (AddMode == 0)
            {
                // Select From List mode - multi-select from picker
                if (AddPickerVm == null || AddPickerVm.SelectedApps.Count == 0)
                {
                    AddValidationError = "Please select at least one app.";
                    return;
                }

                // Filter out duplicates
                var existingIds = Favorites.Select(f => f.AppIdentifier).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Apps that are already favorites are removed here. If every selected app is
                // already a favorite, as with rows that were only preselected, no batch call is
                // made, but the form still closes and reloads.
                var toAdd = AddPickerVm.SelectedApps
                    .Where(a => !existingIds.Contains(a.Identifier))
                    .Select(a => (a.Identifier, a.Name))
                    .ToList();

                if (toAdd.Count > 0)
                {
                    await _favoritesService.AddBatchAsync(toAdd);
                }
            }
            else
            {
                // Manual Entry mode
                if (string.IsNullOrWhiteSpace(ManualAppIdentifier))
                {
                    AddValidationError = "App identifier is required.";
                    return;
                }
                // The identifier is stored trimmed. The name is trimmed when one is given;
                // otherwise the identifier is used as it was typed.
                var displayName = string.IsNullOrWhiteSpace(ManualAppName) ? ManualAppIdentifier : ManualAppName.Trim();
                await _favoritesService.AddAsync(ManualAppIdentifier.Trim(), displayName);
            }

            // This is reached only after validation passes. Mapping failures are logged inside, so
            // the form still closes.
            await EnsureOpenAppMappingExistsAsync();
            IsAdding = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add app favorites");
            // The form stays open with this message so the user can retry.
            AddValidationError = "Failed to add app.";
        }
    }

    private async Task EnsureOpenAppMappingExistsAsync()
    {
        if (_commandMappingService == null) return;
        try
        {
            var mappings = await _commandMappingService.GetMappingsAsync();
            // This is a substring test: any OpenApp mapping whose parameter JSON contains a quoted
            // "auto" counts, whatever its spoken phrase is.
            var hasOpenAppAutoMapping = mappings.Any(m =>
                m.ActionType == CommandActionType.OpenApp &&
                m.ActionParamsJson.Contains("\"auto\"", StringComparison.OrdinalIgnoreCase));

            if (!hasOpenAppAutoMapping)
            {
                // The default mapping has the phrase "open app" and the identifier "auto", which
                // the check above will find on later adds.
                var mapping = new CommandMapping
                {
                    SpokenPhrase = "open app",
                    ActionType = CommandActionType.OpenApp,
                    ActionParamsJson = JsonSerializer.Serialize(new OpenAppParams { AppIdentifier = "auto", AppDisplayName = "" }),
                    IsEnabled = true
                };
                await _commandMappingService.AddMappingAsync(mapping);
                _logger.LogInformation("Auto-registered 'open app' command mapping with auto-detect");
            }
        }
        catch (Exception ex)
        {
            // Only a warning is logged, because the favorite was already added by the caller.
            _logger.LogWarning(ex, "Failed to auto-register 'open app' mapping");
        }
    }

    // ─── Delete Confirmation ─────────────────────────────────────

    [ObservableProperty] private bool _showDeleteConfirm;
    [ObservableProperty] private FavoriteItemViewModel? _pendingDeleteItem;

    [RelayCommand]
    private void ConfirmRemove(FavoriteItemViewModel item)
    {
        if (item == null) return;
        // Nothing is deleted yet; RemoveConfirmedAsync acts on the item stored here.
        PendingDeleteItem = item;
        ShowDeleteConfirm = true;
    }

    [RelayCommand]
    private async Task RemoveConfirmedAsync()
    {
        if (PendingDeleteItem == null) return;
        try
        {
            // The row is removed locally only after the service succeeds; on failure it stays in
            // the list.
            await _favoritesService.RemoveAsync(PendingDeleteItem.Id);
            Favorites.Remove(PendingDeleteItem);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove app favorite {Id}", PendingDeleteItem.Id);
        }
        finally
        {
            // The pending item is cleared and the dialog closed whether or not the removal worked.
            PendingDeleteItem = null;
            ShowDeleteConfirm = false;
        }
    }

    [RelayCommand]
    private void CancelRemove()
    {
        PendingDeleteItem = null;
        ShowDeleteConfirm = false;
    }

    [RelayCommand]
    private async Task RemoveDirectAsync(FavoriteItemViewModel item)
    {
        if (item == null) return;
        try
        {
            // Same order as the confirmed path, with no dialog: the service first, then the list.
            await _favoritesService.RemoveAsync(item.Id);
            Favorites.Remove(item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove app favorite {Id}", item.Id);
        }
    }

    [RelayCommand]
    private async Task ManageFavoritesAsync()
    {
        var owner = OwnerWindow;
        // With no owner window set, the dialog is not shown.
        if (owner == null) return;
        // The dialog receives this view model, so it works on the same Favorites list and
        // commands.
        await FavoritesManagementDialog.ShowAsync(owner, this);
    }

    [RelayCommand]
    private async Task UpdateAliasesAsync(FavoriteItemViewModel item)
    {
        if (item == null) return;
        try
        {
            // Comma-separated, trimmed, with blanks dropped: "home, work,,music " gives home, work
            // and music.
            var aliases = item.AliasesText
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            await _favoritesService.UpdateAliasesAsync(item.Id, aliases);
            // The row is marked clean only after the service accepts the update; on an exception
            // it stays dirty.
            item.IsDirty = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update aliases for {Id}", item.Id);
        }
    }
}
