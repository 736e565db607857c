/*
 * Loads usage statistics for a chosen date range and exposes them to a dialog as formatted,
 * localized strings plus a ranked list of app entries. Preset buttons call SelectPresetAsync,
 * which marks one preset flag active, asks UsageStatisticsRangeCalculator for the range bounds and
 * loads. The custom path shows the date pickers and reloads whenever either date changes. Every
 * path ends in LoadStatsAsync, which writes the range label, the stat strings and TopApps and
 * wraps the work in IsBusy. Loads are started without being awaited, so they can overlap, and the
 * values shown come from whichever load finishes last.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Statistics;
using System;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// View model for the usage statistics dialog with time-range presets and date picker.
/// </summary>
[SuppressMessage("Design", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "OnPropertyChanged callbacks are intentional")]
public partial class UsageStatisticsDialogViewModel : ViewModelBase
{
    private readonly IUsageStatisticsService _statsService;
    private readonly ILocalizationService _loc;

    // ── Stat properties ────────────────────────────────────────────────────

    [ObservableProperty] private string _wordCount = "0";
    [ObservableProperty] private string _timeSaved = "0 min";
    [ObservableProperty] private string _totalDictations = "0";
    [ObservableProperty] private string _avgLength = "0 words";
    [ObservableProperty] private string _speakingTime = "0 min";
    [ObservableProperty] private string _streak = "0 days";

    // ── Filter / preset state ──────────────────────────────────────────────

    /// <summary>Currently selected preset index (5 = custom range).</summary>
    [ObservableProperty] private int _selectedPresetIndex = 2;

    /// <summary>Human-readable date range label shown below the header (e.g. “29 Jan – 28 Feb 2026”).</summary>
    [ObservableProperty] private string _dateRangeLabel = "";

    /// <summary>True when the custom date-picker row is shown.</summary>
    [ObservableProperty] private bool _isCustomRangeVisible;

    /// <summary>Custom start date (inclusive), null when not set.</summary>
    [ObservableProperty] private DateTime? _customFrom;

    /// <summary>Custom end date (inclusive), null when not set.</summary>
    [ObservableProperty] private DateTime? _customTo;

    [ObservableProperty] private bool _isPreset0Active;
    [ObservableProperty] private bool _isPreset1Active;
    [ObservableProperty] private bool _isPreset2Active = true;
    [ObservableProperty] private bool _isPreset3Active;
    [ObservableProperty] private bool _isPreset4Active;
    [ObservableProperty] private bool _isCustomActive;

    // ── Top apps ───────────────────────────────────────────────────────────

    [ObservableProperty] private bool _hasTopApps;
    /// <summary>
    /// The instance is never replaced; each load clears and refills it, so bindings keep the same
    /// collection.
    /// </summary>
    public ObservableCollection<TopAppEntry> TopApps { get; } = new();

    // ── Constructor ────────────────────────────────────────────────────────

    public UsageStatisticsDialogViewModel(IUsageStatisticsService statsService, ILocalizationService loc)
    {
        _statsService = statsService;
        _loc = loc;
        // Starts the first load without awaiting it, so the constructor returns before any data
        // arrives; index 2 matches the initial SelectedPresetIndex and IsPreset2Active.
        _ = SelectPresetAsync(2);
    }

    // ── Commands ───────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task SelectPresetAsync(object? param)
    {
        // A numeric string parameter works as well as an int, e.g. "3" gives 3; a null or
        // non-numeric parameter falls back to preset 2.
        var index = param switch
        {
            int i => i,
            string s when int.TryParse(s, out var n) => n,
            _ => 2
        };
        SelectedPresetIndex = index;
        IsCustomRangeVisible = false;
        UpdatePresetActiveStates(index);
        // Preset bounds are computed from DateTime.UtcNow, and the third tuple value is discarded.
        var (from, to, _) = UsageStatisticsRangeCalculator.CreatePresetRange(index, DateTime.UtcNow);
        await LoadStatsAsync(from, to);
    }

    [RelayCommand]
    private void ShowCustomRange()
    {
        SelectedPresetIndex = 5;
        IsCustomRangeVisible = true;
        UpdatePresetActiveStates(5);

        // hadRange must be read before the defaults are applied. Assigning a missing date fires
        // its change callback, which already loads; if both were null, setting CustomFrom does
        // nothing because CustomTo is still null, and setting CustomTo then loads. If both dates
        // were already set, nothing changes and no callback fires, so the load is started
        // explicitly.
        var hadRange = CustomFrom.HasValue && CustomTo.HasValue;
        CustomFrom ??= DateTime.Today.AddDays(-29);
        CustomTo ??= DateTime.Today;
        if (hadRange)
            _ = ApplyCustomRangeAsync();
    }

    /// <summary>
    /// Exactly one of the six flags is true for indexes 0 to 5, where 5 is custom; any other index
    /// clears them all.
    /// </summary>
    private void UpdatePresetActiveStates(int activeIndex)
    {
        IsPreset0Active = activeIndex == 0;
        IsPreset1Active = activeIndex == 1;
        IsPreset2Active = activeIndex == 2;
        IsPreset3Active = activeIndex == 3;
        IsPreset4Active = activeIndex == 4;
        IsCustomActive = activeIndex == 5;
    }

    [RelayCommand]
    private async Task ApplyCustomRangeAsync()
    {
        // Needed because the change callbacks fire while only one of the two dates may be set.
        if (!CustomFrom.HasValue || !CustomTo.HasValue)
            return;

        var (from, to, _) = UsageStatisticsRangeCalculator.CreateCustomRange(CustomFrom.Value, CustomTo.Value);
        await LoadStatsAsync(from, to);
    }

    /// <summary>
    /// Each edit of either date reloads at once, so the pickers need no separate apply step.
    /// </summary>
    partial void OnCustomFromChanged(DateTime? value)
    {
        _ = ApplyCustomRangeAsync();
    }

    partial void OnCustomToChanged(DateTime? value)
    {
        _ = ApplyCustomRangeAsync();
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private async Task LoadStatsAsync(DateTime fromUtc, DateTime toUtc)
    {
        try
        {
            IsBusy = true;

            // Build the human-readable range label
            DateRangeLabel = BuildDateRangeLabel(fromUtc, toUtc);

            // The streak query takes no range, so it ignores the selected dates.
            var summary = await _statsService.GetSummaryAsync(fromUtc, toUtc);
            var streak = await _statsService.GetCurrentStreakAsync();

            WordCount = summary.WordCount.ToString("N0");
            TimeSaved = FormatTime(summary.TypingTimeSavedSeconds);
            TotalDictations = summary.DictationCount.ToString("N0");
            // Integer division: 250 words over 3 dictations gives 83; zero dictations gives 0
            // rather than dividing by zero.
            AvgLength = _loc.GetString("stats.unit.words", summary.DictationCount > 0
                ? summary.WordCount / summary.DictationCount
                : 0);
            SpeakingTime = FormatTime(summary.RecordingSeconds);
            // Only a streak of exactly 1 uses the singular key.
            Streak = streak == 1
                ? _loc.GetString("stats.unit.day", streak)
                : _loc.GetString("stats.unit.days", streak);

            TopApps.Clear();
            HasTopApps = summary.TopApps.Count > 0;
            // DefaultIfEmpty(0) keeps Max from throwing on an empty dictionary. The largest app
            // gets fraction 1, so counts of 40 and 10 give fractions of 1.0 and 0.25.
            var maxCount = summary.TopApps.Values.DefaultIfEmpty(0).Max();
            foreach (var (appName, count) in summary.TopApps.OrderByDescending(kv => kv.Value))
            {
                TopApps.Add(new TopAppEntry
                {
                    AppName = appName,
                    Count = count,
                    BarWidthFraction = maxCount > 0 ? (double)count / maxCount : 0
                });
            }
        }
        catch
        {
            // Silently ignore
        }
        finally
        {
            // Runs after a successful load and after a swallowed exception alike, so the busy flag
            // is always cleared.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds the human-readable date range label shown in the header.
    /// Uses language-specific date formatting.
    /// </summary>
    private string BuildDateRangeLabel(DateTime fromUtc, DateTime toUtc)
    {
        // A start of DateTime.MinValue gets the all-time label instead of dates.
        if (fromUtc == DateTime.MinValue)
            return _loc.GetString("stats.preset.allTime");
        
        var culture = ResolveCulture();
        // Every language except "en" puts the day first, e.g. "29 Jan" instead of "Jan 29", and
        // the year goes only on the end date.
        var isEuropeanStyle = _loc.CurrentLanguage != "en";
        var fromFormat = isEuropeanStyle ? "d MMM" : "MMM d";
        var toFormat = isEuropeanStyle ? "d MMM yyyy" : "MMM d, yyyy";

        return fromUtc.ToString(fromFormat, culture) +
               " – " +
               toUtc.ToString(toFormat, culture);
    }

    /// <summary>
    /// Any language other than fr and vi falls back to en-US month names, even though it still gets
    /// day-first order.
    /// </summary>
    private CultureInfo ResolveCulture() => _loc.CurrentLanguage switch
    {
        "fr" => CultureInfo.GetCultureInfo("fr-FR"),
        "vi" => CultureInfo.GetCultureInfo("vi-VN"),
        _    => CultureInfo.GetCultureInfo("en-US")
    };

    /// <summary>
    /// Values under an hour are shown as whole minutes and longer values as hours with one decimal.
    /// For example, 90 s gives "2" minutes, 3590 s rounds to "60" minutes, and 5400 s gives "1.5"
    /// hours.
    /// </summary>
    private string FormatTime(double seconds)
    {
        if (seconds <= 0) return _loc.GetString("stats.unit.minutes", "0");
        var minutes = seconds / 60;
        if (minutes < 60) return _loc.GetString("stats.unit.minutes", minutes.ToString("F0"));
        var hours = minutes / 60;
        return _loc.GetString("stats.unit.hours", hours.ToString("F1"));
    }
}
