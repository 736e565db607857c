namespace BrasaVik.Abstractions.Statistics;

/// <summary>
/// UTC date range math for the Statistics page: preset ranges (Today / Last 7 Days /
/// Last 30 Days / Last 90 Days / All Time) and custom From/To ranges. "Last N Days" spans N days
/// INCLUDING today — Last 7 Days is today + 6 prior. From and To are both snapped to the
/// start of their UTC day.
/// </summary>
public static class UsageStatisticsRangeCalculator
{
    /// <summary>Preset From/To ranges plus a display label. Presets: 0 Today, 1 Last 7 Days,
    /// 2 Last 30 Days, 3 Last 90 Days, 4 All Time.</summary>
    /// <param name="presetIndex">Selected preset index.</param>
    /// <param name="utcNow">Timestamp to resolve "today" against.</param>
    /// <returns>Resolved From/To dates and user-facing label.</returns>
    public static (DateTime FromUtc, DateTime ToUtc, string Label) CreatePresetRange(int presetIndex, DateTime utcNow)
    {
        // Only the date part of utcNow is used, and it is marked Utc without converting, so a
        // local time must already be converted by the caller.
        DateTime today = UtcDate(utcNow);
        var (from, to) = presetIndex switch
        {
            0 => (today, today), // Today
            1 => (today.AddDays(-6), today), // Last 7 Days
            2 => (today.AddDays(-29), today), // Last 30 Days
            3 => (today.AddDays(-89), today), // Last 90 Days
            4 => (DateTime.MinValue, today), // All Time — no lower bound
            _ => (today.AddDays(-29), today), // unknown preset → Last 30 Days, ending today
        };
        return (from, to, BuildLabel(from, to));
    }

    /// <summary>Normalize an explicit From/To range to UTC date granularity. Both ends snap to
    /// their day's 00:00:00. A reversed selection swaps rather than failing.</summary>
    /// <param name="fromDate">Range start date.</param>
    /// <param name="toDate">Range end date.</param>
    /// <returns>Normalized From/To dates and user-facing label.</returns>
    public static (DateTime FromUtc, DateTime ToUtc, string Label) CreateCustomRange(DateTime fromDate, DateTime toDate)
    {
        DateTime from = UtcDate(fromDate);
        // To is the start of its day, so a query needs to include that whole day.
        DateTime to = UtcDate(toDate);
        // Swapping after snapping means equal dates on one day stay a single-day range.
        if (to < from)
        {
            (from, to) = (to, from);
        }
        return (from, to, BuildLabel(from, to));
    }

    private static DateTime UtcDate(DateTime value)
    {
        // SpecifyKind relabels without converting; a Local value keeps its local date.
        return DateTime.SpecifyKind(value.Date, DateTimeKind.Utc);
    }

    private static string BuildLabel(DateTime fromUtc, DateTime toUtc)
    {
        if (fromUtc == DateTime.MinValue)
        {
            return "All Time";
        }
        // Uses the current culture for month names; the year is shown only on the end date.
        return $"{fromUtc:MMM d} – {toUtc:MMM d, yyyy}";
    }
}

/// <summary>
/// Per-range aggregate for the Statistics page stats rows.
/// </summary>
public class UsageStatsSummary
{
    public int WordCount { get; init; }

    public int DictationCount { get; init; }

    /// <summary>Total recording time in the range, in seconds.</summary>
    public double RecordingSeconds { get; init; }

    /// <summary>Typing time saved in the range, in seconds.</summary>
    public double TypingTimeSavedSeconds { get; init; }

    /// <summary>Sum of Duration over every event in the range, in seconds.</summary>
    public double TotalDurationSeconds { get; init; }

    /// <summary>Event counts by app in the range.</summary>
    public Dictionary<string, int> TopApps { get; init; } = [];
}
