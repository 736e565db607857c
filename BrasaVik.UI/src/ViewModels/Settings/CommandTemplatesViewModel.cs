using System.Collections.ObjectModel;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.WakeWord;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>One entry of the category list; <see cref="Key"/> null is "all", <see cref="Favorites"/> the pinned templates.</summary>
public sealed record CategoryItem(string Name, string? Key, bool Favorites = false);

/// <summary>
/// Template browser: filter templates by category and search text, pin favourites, and add the picked
/// templates as voice-command mappings. Adding and editing need Pro (or Perpetual).
/// </summary>
public partial class CommandTemplatesViewModel : ViewModelBase
{
    private readonly ICommandTemplateService _templates;
    private readonly ICommandMappingService _mappings;
    private readonly ILogger<CommandTemplatesViewModel> _logger;
    private readonly ISettingsService? _settings = App.Services?.GetService<ISettingsService>();
    private readonly List<TemplateRow> _rows;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasProAccess))] private bool _isProTier;
    [ObservableProperty] private CategoryItem? _selectedCategory;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _autoCreateGroups = true;
    [ObservableProperty] private bool _showHowItWorksTip = true;
    [ObservableProperty] private int _selectedCount;

    public CommandTemplatesViewModel(ICommandTemplateService templates, ICommandMappingService mappings, ILogger<CommandTemplatesViewModel> logger)
    {
        _templates = templates;
        _mappings = mappings;
        _logger = logger;
        var favorites = _settings?.LoadSync().FavoriteCommandTemplateIds ?? [];
        _rows = templates.GetAll().Select(t => new TemplateRow(t) { IsFavorite = favorites.Contains(t.Id) }).ToList();
        foreach (var row in _rows)
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TemplateRow.IsSelected)) SelectedCount = _rows.Count(r => r.IsSelected); };
        Categories = [new("All", null), new("Favorites", null, true), .. templates.GetCategories().Select(c => new CategoryItem(c, c))];
        _selectedCategory = Categories[0];
        _ = MarkConflictsAsync();
        ApplyFilter();
    }

    public bool HasProAccess => IsProTier;

    /// <summary>Opens the mapping editor pre-filled from a template (CommandMappingsViewModel.StartFromTemplate).</summary>
    public Action<CommandTemplate>? EditRequestAction { get; set; }
    public Func<string, string, string, bool, Task<bool>>? ConfirmAction { get; set; }
    public Action? CloseAction { get; set; }

    public ObservableCollection<CategoryItem> Categories { get; }
    public ObservableCollection<TemplateRow> FilteredTemplates { get; } = [];

    partial void OnSelectedCategoryChanged(CategoryItem? value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        FilteredTemplates.Clear();
        foreach (var row in _rows.Where(r =>
                     (SelectedCategory is not { } c || (c.Favorites ? r.IsFavorite : c.Key is null || r.Template.Category == c.Key))
                     && (query.Length == 0 || r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || r.SpokenPhrase.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || r.Description.Contains(query, StringComparison.OrdinalIgnoreCase))))
            FilteredTemplates.Add(row);
    }

    /// <summary>A template whose phrase is already mapped is flagged, and adding skips it.</summary>
    private async Task MarkConflictsAsync()
    {
        try
        {
            var phrases = (await _mappings.GetMappingsAsync()).Select(m => m.SpokenPhrase.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _rows) row.HasConflict = phrases.Contains(row.SpokenPhrase.Trim());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read existing command mappings");
        }
    }

    [RelayCommand]
    private void DismissTip() => ShowHowItWorksTip = false;

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var row in _rows) row.IsSelected = false;
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync(TemplateRow row)
    {
        row.IsFavorite = !row.IsFavorite;
        if (SelectedCategory?.Favorites == true) ApplyFilter();
        if (_settings is null) return;
        var settings = await _settings.LoadAsync();
        settings.FavoriteCommandTemplateIds = _rows.Where(r => r.IsFavorite).Select(r => r.Template.Id).ToList();
        await _settings.SaveAsync(settings, savedBy: "CommandTemplates");
    }

    [RelayCommand]
    private async Task AddTemplateAsync(TemplateRow row)
    {
        if (!HasProAccess) return;
        await AddRowsAsync([row]);
    }

    [RelayCommand]
    private async Task AddSelectedAsync()
    {
        if (!HasProAccess) return;
        await AddRowsAsync(_rows.Where(r => r.IsSelected).ToList());
        CloseAction?.Invoke();
    }

    [RelayCommand]
    private void EditTemplate(TemplateRow row)
    {
        if (!HasProAccess) return;
        EditRequestAction?.Invoke(row.Template);
        CloseAction?.Invoke();
    }

    private async Task AddRowsAsync(IReadOnlyList<TemplateRow> rows)
    {
        try
        {
            var groups = (await _mappings.GetGroupsAsync()).ToList();
            foreach (var row in rows.Where(r => !r.HasConflict))
            {
                Guid? groupId = null;
                if (AutoCreateGroups && !string.IsNullOrWhiteSpace(row.SuggestedGroup))
                {
                    var group = groups.FirstOrDefault(g => string.Equals(g.Name, row.SuggestedGroup, StringComparison.OrdinalIgnoreCase));
                    if (group is null)
                    {
                        group = new CommandMappingGroup { Name = row.SuggestedGroup, SortOrder = groups.Count };
                        await _mappings.AddGroupAsync(group);
                        groups.Add(group);
                    }
                    groupId = group.Id;
                }
                await _mappings.AddMappingAsync(_templates.Instantiate(row.Template, groupId));
                row.HasConflict = true;
                row.IsSelected = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Adding command templates failed");
            ShowErrorToast(ex.Message);
        }
    }
}
