using System.Text.RegularExpressions;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Reads the app's own .NET log files (in the directory given by <c>ILogPathProvider</c>)
/// for in-app bug-report attachments.
/// </summary>
/// <remarks>
/// Unlike <c>ILogStore</c> (which only retains Warning+ for <c>/api/logs</c>), these files
/// contain every captured level — including the watchdog/telemetry breadcrumbs
/// (Information…Debug) diagnosing PortAudio hang patterns on real user hardware.
///
/// Multi-line entries (exception stacks, nested/pretty-printed structured objects) are
/// reassembled: physical lines that don't begin with a timestamp belong to the preceding
/// entry. Level filtering and content selection then operate on complete entries, so a
/// "Warning+" request always carries an error's full stack trace rather than just its cause
/// line, and a multi-line watchdog snapshot is never split across non-consecutive cap slots.
/// Bounded: a global max, reading newest file first and stopping once filled.
/// </remarks>
public sealed class DiagnosticLogReader : IDiagnosticLogReader
{
    // Matches the file-log timestamp prefix, e.g. "2026-01-15 10:30:45.123 +00:00 [VRB] ..."
    static readonly Regex EntryStart = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}", RegexOptions.Compiled);

    /// <summary>
    /// Levels are matched anywhere in the first line of the entry, not only in the prefix position.
    /// </summary>
    static readonly Regex WarnPlus = new(@"\[(WRN|ERR|FTL)\]", RegexOptions.Compiled);
    static readonly Regex DebugPlus = new(@"\[(VRB|DBG|INF|WRN|ERR|FTL)\]", RegexOptions.Compiled);
    static readonly Regex WatchdogMarker = new(
        @"(?i)(dead.?stream|watchdog|audioinputunavailable|device list changed|device reset|reset device|portaudiolock contended|stale (port)?audio|stale device|pa_openstream)",
        RegexOptions.Compiled);

    /// <summary>
    /// Safety net against pathological files (corrupt, no reassemblable entries); independent of
    /// the caller's <c>maxLines</c>. Enforced while streaming, so a malformed large file can't
    /// balloon memory.
    /// </summary>
    const int MaxPhysicalLinesPerFile = 8000;

    private readonly string _logDirectory;

    public DiagnosticLogReader(ILogPathProvider logPaths) => _logDirectory = logPaths.LogDirectory;

    internal DiagnosticLogReader(string logDirectory) => _logDirectory = logDirectory;

    public IReadOnlyList<string> ReadRecent(int maxLines, bool includeDebugInfo)
    {
        // The debug set adds VRB, DBG and INF to the warning set, so it is a superset of the
        // default filter.
        var levelFilter = includeDebugInfo ? DebugPlus : WarnPlus;
        return Collect(maxLines, firstLine => levelFilter.IsMatch(firstLine));
    }

    public IReadOnlyList<string> ReadWatchdogEvents(int max)
        => Collect(max, firstLine => WatchdogMarker.IsMatch(firstLine));

    // Entry-granular newest→oldest walk: whole entries (the matching physical line plus its
    // continuations) fill the budget; the entry that overflows it is kept but truncated to the
    // remaining slots, so the visible tail of an over-large entry survives.
    private IReadOnlyList<string> Collect(int maxLines, Func<string, bool> entryMatches)
    {
        // A zero or negative budget returns nothing and never touches the log directory.
        if (maxLines <= 0) return Array.Empty<string>();

        var newestFirst = new List<LogEntry>();
        var collected = 0;
        foreach (var file in GetLogFilesNewestFirst())
        {
            // The filter applies only to an entry's first line, so continuation lines like stack
            // frames cannot select an entry on their own but always travel with a selected one.
            var matching = ParseEntries(SafeReadLines(file)).Where(e => entryMatches(e.FirstLine)).ToList();
            // Walk matches backwards so the newest entries claim the budget first; a file is read
            // only if the newer ones left room.
            for (var i = matching.Count - 1; i >= 0 && collected < maxLines; i--)
            {
                newestFirst.Add(matching[i]);
                // Whole entries are counted, so collected can overshoot maxLines; the overflow is
                // clipped after reordering.
                collected += matching[i].Lines.Count;
            }

            if (collected >= maxLines) break;
        }

        // Oldest→newest, with the final entry clipped to exactly maxLines total.
        var results = new List<string>(collected);
        // Reversing the newest-first list restores chronological order across and within files.
        for (var i = newestFirst.Count - 1; i >= 0; i--)
            foreach (var line in newestFirst[i].Lines)
                results.Add(DiagnosticTextSanitizer.Scrub(line));

        // Clipping keeps the last maxLines lines, e.g. a 30-line oldest entry with 10 slots left
        // loses its first 20 lines but keeps its tail.
        if (results.Count > maxLines)
            results = results.GetRange(results.Count - maxLines, maxLines);

        return results;
    }

    /// <summary>
    /// Application log files newest-first. Frame-stats CSVs and any <c>brasavik-stats-*</c> files
    /// in the same directory are excluded so they never compete for slots against the app's own
    /// <c>brasavik-*.log</c> output.
    /// </summary>
    private IEnumerable<string> GetLogFilesNewestFirst()
    {
        if (!Directory.Exists(_logDirectory)) return Array.Empty<string>();

        // File names sort ordinally, so newest-first holds only while names embed a sortable date.
        return Directory.GetFiles(_logDirectory, "brasavik-*.log")
            .Where(f => !Path.GetFileName(f).StartsWith("brasavik-stats-", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal);
    }

    /// <summary>
    /// Reads at most the last <see cref="MaxPhysicalLinesPerFile"/> physical lines of <paramref name="file"/>,
    /// streaming with a bounded tail queue so the whole file is never held in memory.
    /// </summary>
    private static IReadOnlyList<string> SafeReadLines(string file)
    {
        try
        {
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var tail = new Queue<string>(MaxPhysicalLinesPerFile);

            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // The queue keeps only the last 8000 lines, so an entry whose start is cut off
                // loses its leading continuations in ParseEntries.
                if (tail.Count == MaxPhysicalLinesPerFile) tail.Dequeue();
                tail.Enqueue(line);
            }

            IReadOnlyList<string> lines;
            if (tail.Count == 0)
                lines = Array.Empty<string>();
            else
                lines = new List<string>(tail);
            return lines;
        }
        catch
        {
            // Any read failure, including a file rotated away mid-scan, counts as an empty file
            // rather than stopping collection from other files.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Reassembles physical lines into entries: a line starting with the file-log timestamp opens a
    /// new entry; every other line (stack-frame continuations, pretty-printed object lines) attaches
    /// to the open one. Lines preceding the first timestamp are discarded.
    /// </summary>
    private static IEnumerable<LogEntry> ParseEntries(IReadOnlyList<string> lines)
    {
        LogEntry? current = null;
        foreach (var line in lines)
        {
            if (EntryStart.IsMatch(line))
            {
                if (current is not null) yield return current;
                current = new LogEntry(line);
            }
            else
            {
                // Continuation lines seen before any timestamped line have no entry to join and
                // are dropped.
                current?.Append(line);
            }
        }

        if (current is not null) yield return current;
    }

    /// <summary>One timestamp-started log entry plus its appended continuation lines.</summary>
    private sealed class LogEntry
    {
        public string FirstLine { get; }
        public List<string> Lines { get; }

        public LogEntry(string firstLine)
        {
            FirstLine = firstLine;
            Lines = new List<string> { firstLine };
        }

        public void Append(string line) => Lines.Add(line);
    }
}
