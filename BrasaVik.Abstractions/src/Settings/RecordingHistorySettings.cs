namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// How long to keep on-disk storage — dictation history, saved recordings, and their audio.
/// </summary>
public enum HistoryRetention
{
    /// <summary>Never delete automatically — records are kept until manually removed.</summary>
    Forever,

    /// <summary>1 day.</summary>
    OneDay,

    /// <summary>7 days.</summary>
    OneWeek,

    /// <summary>30 days.</summary>
    OneMonth,

    /// <summary>90 days.</summary>
    ThreeMonths,

    /// <summary>180 days.</summary>
    SixMonths,

    /// <summary>365 days.</summary>
    OneYear
}

/// <summary>Extensions on <see cref="HistoryRetention"/>.</summary>
public static class HistoryRetentionExtensions
{
    /// <summary>Retention window in days, or <c>null</c> for <see cref="HistoryRetention.Forever"/> (no automatic deletion).</summary>
    public static int? ToDays(this HistoryRetention retention) => retention switch
    {
        HistoryRetention.OneDay => 1,
        HistoryRetention.OneWeek => 7,
        HistoryRetention.OneMonth => 30,
        HistoryRetention.ThreeMonths => 90,
        HistoryRetention.SixMonths => 180,
        HistoryRetention.OneYear => 365,
        _ => null,
    };
}
