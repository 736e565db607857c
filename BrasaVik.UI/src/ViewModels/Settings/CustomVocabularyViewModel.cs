/*
 * Backs the custom vocabulary settings screen by keeping an observable list of entries and the
 * budget figures in step with the vocabulary and grammar budget services. LoadAsync is the central
 * refresh: it runs on demand, after a successful add, and on every VocabularyChanged event. The
 * budget properties are computed rather than stored, so every path that changes usage has to raise
 * their change notifications by hand.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class CustomVocabularyViewModel : ViewModelBase
{
    private readonly ICustomVocabularyService _vocabularyService;
    private readonly IGrammarBudgetService _budgetService;
    private readonly ILogger<CustomVocabularyViewModel> _logger;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Must be set before ManageVocabularyAsync runs; while it is null that command does nothing.
    /// </summary>
    public Avalonia.Controls.Window? OwnerWindow { get; set; }
    [ObservableProperty]
    private string _inputText = "";

    [ObservableProperty]
    private int _inputWordCount;

    [ObservableProperty]
    private string? _errorMessage;

    public ObservableCollection<CustomVocabularyEntryViewModel> Entries { get; } = new();

    public int MaxWords => _budgetService.MaxWords;
    public int CurrentUsage => _budgetService.CurrentUsage;
    /// <summary>
    /// Guards against a zero budget: 30 used of 120 gives 0.25, and a MaxWords of 0 gives 0 instead
    /// of a division by zero.
    /// </summary>
    public double UsageRatio => MaxWords > 0 ? (double)CurrentUsage / MaxWords : 0;
    public string BudgetStatusText => $"{CurrentUsage} / {MaxWords} words used";
    public string BudgetCompactText => $"Vocabulary: {CurrentUsage}/{MaxWords}";

    public CustomVocabularyViewModel(
        ICustomVocabularyService vocabularyService,
        IGrammarBudgetService budgetService,
        ILogger<CustomVocabularyViewModel> logger)
    {
        _vocabularyService = vocabularyService;
        _budgetService = budgetService;
        _logger = logger;

        // Posting to the UI dispatcher makes the reload run on the UI thread, whatever thread
        // raises the event, because the reload rewrites Entries and raises change notifications.
        _vocabularyService.VocabularyChanged += (_, _) =>
            Dispatcher.UIThread.Post(async () =>
            {
                await LoadAsync();
                _logger.LogDebug("CustomVocabularyViewModel refreshed via VocabularyChanged event");
            });
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // The budget is recalculated first so the usage figures raised below reflect the
            // stored words. Entries is cleared only after the fetch succeeds, so a failed fetch
            // leaves the old list shown.
            await _budgetService.RecalculateAsync();

            var entries = await _vocabularyService.GetAllAsync();
            Entries.Clear();
            foreach (var entry in entries)
                Entries.Add(new CustomVocabularyEntryViewModel(entry));

            OnPropertyChanged(nameof(CurrentUsage));
            OnPropertyChanged(nameof(UsageRatio));
            OnPropertyChanged(nameof(BudgetStatusText));
            OnPropertyChanged(nameof(BudgetCompactText));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load custom vocabulary");
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnInputTextChanged(string value)
    {
        // Counts comma-separated items and ignores blanks and whitespace, so "cat, dog,, " gives
        // 2. CanAddWords depends on this count, so its notification is raised here.
        var wordCount = string.IsNullOrWhiteSpace(value)
            ? 0
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        InputWordCount = wordCount;
        OnPropertyChanged(nameof(CanAddWords));
    }

    public bool CanAddWords => InputWordCount > 0 && _budgetService.CanAdd(InputWordCount);

    [RelayCommand]
    private async Task AddWordsAsync()
    {
        ErrorMessage = null;

        var input = InputText.Trim();
        if (string.IsNullOrWhiteSpace(input))
            return;

        // The budget is refreshed before the check so that the comparison uses current usage
        // rather than the figures from the last load.
        await _budgetService.RecalculateAsync();

        if (!_budgetService.CanAdd(InputWordCount))
        {
            ErrorMessage = $"Cannot add — grammar budget exceeded ({_budgetService.CurrentUsage}/{_budgetService.MaxWords})";
            return;
        }

        try
        {
            var added = await _vocabularyService.AddBatchAsync(input, "manual");
            // When nothing is added, InputText is kept so the user can correct it.
            if (added == 0)
            {
                ErrorMessage = "No new words added (already exist or invalid).";
                return;
            }

            // Clearing the input also resets InputWordCount to 0 through OnInputTextChanged.
            InputText = "";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add vocabulary words");
            ErrorMessage = "Failed to add words: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(CustomVocabularyEntryViewModel item)
    {
        if (item == null) return;

        try
        {
            // The service removal runs first; if it throws, the item stays in Entries and the
            // budget figures are left unchanged.
            await _vocabularyService.RemoveAsync(item.Id);
            Entries.Remove(item);
            await _budgetService.RecalculateAsync();
            OnPropertyChanged(nameof(CurrentUsage));
            OnPropertyChanged(nameof(UsageRatio));
            OnPropertyChanged(nameof(BudgetStatusText));
            OnPropertyChanged(nameof(BudgetCompactText));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove vocabulary entry {Id}", item.Id);
        }
    }

    [RelayCommand]
    private async Task ManageVocabularyAsync()
    {
        var owner = OwnerWindow;
        if (owner is null) return;
        // The dialog is handed this same view model instance rather than a new one.
        await VocabularyManagementDialog.ShowAsync(owner, this);
    }
}
