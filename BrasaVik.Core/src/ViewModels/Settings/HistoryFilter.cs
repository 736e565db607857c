using System.Collections.Generic;
using System.Linq;
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.ViewModels.Settings;

/// <summary>
/// Which history kinds are shown; all true = "show all".
/// </summary>
public sealed record HistoryFilter(bool ShowDictation, bool ShowLiveMeetings, bool ShowFileImports);

public static class HistoryMerge
{
    /// <summary>
    /// Applies <paramref name="filter"/> and orders the union newest-first (TimestampUtc desc).
    /// </summary>
    public static IReadOnlyList<IHistoryRow> Build(
        IEnumerable<IHistoryRow> dictation,
        IEnumerable<IHistoryRow> recordings,
        HistoryFilter filter)
    {
        var kept = new List<IHistoryRow>();

        // Dictation rows are also checked by Kind, so a non-dictation row in that sequence is
        // dropped even when ShowDictation is true.
        if (filter.ShowDictation)
            kept.AddRange(dictation.Where(r => r.Kind == HistoryItemKind.Dictation));

        // Two filter bits over one recordings sequence, partitioned by row kind.
        kept.AddRange(recordings.Where(r =>
            (filter.ShowLiveMeetings && r.Kind == HistoryItemKind.LiveMeeting)
            || (filter.ShowFileImports && r.Kind == HistoryItemKind.FileImport)));

        // OrderByDescending is a stable sort, so rows with equal timestamps keep dictation before
        // recordings in their input order.
        return kept.OrderByDescending(r => r.TimestampUtc).ToList();
    }
}
