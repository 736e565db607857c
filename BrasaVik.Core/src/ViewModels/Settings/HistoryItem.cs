using System;

namespace BrasaVik.Core.ViewModels.Settings;

/// <summary>
/// Discriminator for history rows so callers know which Delete path to use and which
/// navigation to trigger.
/// </summary>
public enum HistoryItemKind
{
    /// <summary>Single dictated utterance.</summary>
    Dictation,

    /// <summary>Live meeting transcript.</summary>
    LiveMeeting,

    /// <summary>File-imported transcript.</summary>
    FileImport,
}

/// <summary>
/// Common shape for history rows so dictations, live meetings and file imports can render
/// in a single timestamp-ordered list while keeping each row's kind.
/// </summary>
public interface IHistoryRow
{
    /// <summary>
    /// Rows from every kind are ordered by this UTC timestamp.
    /// </summary>
    DateTime TimestampUtc { get; }
    /// <summary>
    /// Decides which delete path and which navigation apply to the row.
    /// </summary>
    HistoryItemKind Kind { get; }
}
