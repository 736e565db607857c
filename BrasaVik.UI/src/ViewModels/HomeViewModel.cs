using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Statistics;
using BrasaVik.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrasaVik.UI.ViewModels;

/// <summary>Home dashboard: activation state, this week's usage figures and the latest dictations.</summary>
public partial class HomeViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly ITransactionHistoryService _history;
    private readonly IUsageStatisticsService _stats;

    public HomeViewModel(ISettingsService settings, ITransactionHistoryService history, IUsageStatisticsService stats)
    {
        _settings = settings;
        _history = history;
        _stats = stats;
    }

    public Action? StartDictationRequested { get; set; }
    public Action<int, int>? NavigateToTab { get; set; }
    public Func<Task>? OpenStatisticsDialog { get; set; }

    [ObservableProperty] private string _greetingLabel = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isActivationEnabled;
    [ObservableProperty] private bool _isWakeWordEnabled;
    [ObservableProperty] private IEnumerable<string> _hotkeyKeys = [];
    [ObservableProperty] private string _hotkeySuffix = string.Empty;
    [ObservableProperty] private string _wakeWord = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasLastMatchedApp))] private string _lastMatchedApp = string.Empty;
    [ObservableProperty] private string _sessionCount = "0";
    [ObservableProperty] private string _wordsThisWeek = "0";
    [ObservableProperty] private string _timeSaved = "0m";
    [ObservableProperty] private string _timeSavedDetail = string.Empty;
    [ObservableProperty] private string _streakValue = "0 days";
    [ObservableProperty] private string _streakLabel = "Streak";
    [ObservableProperty] private string _streakDetail = string.Empty;

    public bool HasLastMatchedApp => !string.IsNullOrEmpty(LastMatchedApp);
    public ObservableCollection<HomeRecentItem> RecentItems { get; } = [];

    public async Task RefreshAsync()
    {
        var now = DateTime.Now;
        GreetingLabel = now.Hour < 12 ? "Good morning" : now.Hour < 18 ? "Good afternoon" : "Good evening";
        var s = await _settings.LoadAsync();
        // The chord that is registered: an unset one is its default.
        var hk = HotkeyRegistrationPlanner.Build(s).Registrations.FirstOrDefault(r => r.Id == HotkeyIds.Activation);
        IsActivationEnabled = hk.Id != 0 && !string.IsNullOrEmpty(hk.DisplayName);
        HotkeyKeys = (hk.DisplayName ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        HotkeySuffix = IsActivationEnabled ? "to start dictating" : string.Empty;
        IsWakeWordEnabled = s.WakeWord.Enabled;
        WakeWord = s.WakeWord.WakeKeyword;
        StatusText = IsActivationEnabled || IsWakeWordEnabled ? "Ready" : "No activation set up";

        var weekStart = DateTime.UtcNow.Date.AddDays(-6);
        var week = await _stats.GetSummaryAsync(weekStart, DateTime.UtcNow);
        var streak = await _stats.GetCurrentStreakAsync();
        SessionCount = week.DictationCount.ToString("N0");
        WordsThisWeek = week.WordCount.ToString("N0");
        TimeSaved = FormatMinutes(week.TypingTimeSavedSeconds);
        TimeSavedDetail = $"{FormatMinutes(week.RecordingSeconds)} speaking this week";
        StreakValue = streak == 1 ? "1 day" : $"{streak} days";
        StreakDetail = streak > 0 ? "in a row" : "dictate today to start one";

        var recent = await _history.GetRecentAsync(3);
        RecentItems.Clear();
        foreach (var r in recent)
            RecentItems.Add(new HomeRecentItem(r.Metadata.ActiveAppName ?? string.Empty,
                string.IsNullOrEmpty(r.FinalContent) ? r.RawTranscription : r.FinalContent,
                r.TimestampUtc.ToLocalTime().ToString("t")));
        LastMatchedApp = recent.Select(r => r.Metadata.ActiveAppName).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? string.Empty;
    }

    private static string FormatMinutes(double seconds)
        => seconds >= 3600 ? $"{seconds / 3600:0.#}h" : $"{Math.Round(seconds / 60)}m";

    [RelayCommand]
    private void Navigate(string? tab) => NavigateToTab?.Invoke(int.TryParse(tab, out var i) ? i : 0, -1);

    [RelayCommand]
    private async Task OpenStats()
    {
        if (OpenStatisticsDialog != null)
            await OpenStatisticsDialog();
    }

    [RelayCommand]
    private void StartSession() => StartDictationRequested?.Invoke();

    public record HomeRecentItem(string AppName, string Text, string Time);
}
