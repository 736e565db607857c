/*
 * Finds a dictation-diagnostic journal left by a run that did not end cleanly, rebuilds a test
 * result from its records, and then either sends it with a freshly collected report or deletes it.
 * CheckForOrphanedSession is the entry point: it passes the seven-day limit to Prune, deletes all
 * orphans but the newest, and returns that one's path with the rebuilt result. SendRecoveredAsync
 * and Discard take that record; a successful send deletes the journal, while a failed send leaves
 * it on disk. Errors are logged and turned into null or false instead of being thrown.
 */
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diagnostics;

/// <summary>A journal file found from a prior run that did not end cleanly.</summary>
public sealed record RecoveredDiagnostic(string JournalPath, DictationTestResult Result);

/// <summary>
/// Recovers dictation-diagnostic journals orphaned by a hard process death (native crash,
/// SIGKILL, power loss) so the user can send them — the crash is otherwise not reportable.
/// </summary>
public sealed class DiagnosticJournalRecovery
{
    static readonly TimeSpan JournalMaxAge = TimeSpan.FromDays(7);
    /// <summary>
    /// Rebuild keeps only the newest 800 verbose log lines.
    /// </summary>
    const int MaxRebuiltLogLines = 800;

    /// <summary>
    /// Used only to read step and accuracy records, whose JSON property names are camel-case.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IDiagnosticReportCollector _collector;
    private readonly IDiagnosticReportSender _sender;
    private readonly IStoragePathResolver _storagePaths;
    private readonly ILogger<DiagnosticJournalRecovery> _logger;

    public DiagnosticJournalRecovery(
        IDiagnosticReportCollector collector,
        IDiagnosticReportSender sender,
        IStoragePathResolver storagePaths,
        ILogger<DiagnosticJournalRecovery> logger)
    {
        _collector = collector;
        _sender = sender;
        _storagePaths = storagePaths;
        _logger = logger;
    }

    /// <summary>
    /// At most one recovered run is surfaced; older orphans are deleted to keep the
    /// directory bounded across repeated hard crashes.
    /// </summary>
    public RecoveredDiagnostic? CheckForOrphanedSession()
    {
        var directory = DictationDiagnosticSession.JournalDirectory(_storagePaths);
        try
        {
            DiagnosticSessionJournal.Prune(directory, JournalMaxAge);
            // Sorted newest last-write time first, so index 0 is the most recently written orphan.
            var orphans = DiagnosticSessionJournal.FindOrphans(directory)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();
            if (orphans.Count == 0) return null;

            // Each older orphan is deleted. A file that is locked or denied is silently skipped,
            // so one stuck file does not block recovery of the newest.
            foreach (var extra in orphans.Skip(1))
            {
                try { File.Delete(extra); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            // Any failure while reading or rebuilding reaches the outer catch, which logs it and
            // reports no orphan.
            var records = DiagnosticSessionJournal.Read(orphans[0]);
            var result = Rebuild(records);
            return new RecoveredDiagnostic(orphans[0], result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Diagnostic journal recovery scan failed");
            return null;
        }
    }

    /// <summary>Bundles current logs/audio/app state with <paramref name="recovered"/> and sends it.</summary>
    public async Task<bool> SendRecoveredAsync(RecoveredDiagnostic recovered, CancellationToken ct = default)
    {
        try
        {
            var payload = await _collector.CollectAsync(ct).ConfigureAwait(false);
            // The recovered result replaces whatever dictation test the collector filled in. Hints
            // are computed afterwards so they describe the crashed run, including its interrupted
            // outcome.
            payload = payload with { DictationTest = recovered.Result };
            payload = payload with { Hints = DiagnosticHeuristics.Compute(payload) };
            var outcome = await _sender.SendAsync(payload, ct).ConfigureAwait(false);
            if (!outcome.Ok)
            {
                _logger.LogWarning("Recovered diagnostic send failed: {Error}", outcome.ErrorMessage);
                return false;
            }

            _logger.LogInformation("Recovered diagnostic sent (reference {ReferenceId})", outcome.ReferenceId);
            // Only a confirmed send deletes the journal; a failed or thrown send returns false and
            // keeps the file.
            Discard(recovered);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recovered diagnostic send failed");
            return false;
        }
    }

    /// <summary>Removes the journal without sending (the user's "Dismiss").</summary>
    public void Discard(RecoveredDiagnostic recovered)
    {
        // I/O and permission errors are logged at debug level and swallowed, so Discard does not
        // throw for them.
        try { File.Delete(recovered.JournalPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not delete recovered journal (non-critical)");
        }
    }

    /// <summary>
    /// Replays the records in order into a result whose outcome is interrupted_crash. Unknown kinds
    /// are ignored and malformed JSON is skipped, so a journal cut off mid-write still gives a
    /// partial result. A later header or accuracy record overwrites an earlier one, and the metrics
    /// are recomputed from the timeline.
    /// </summary>
    static DictationTestResult Rebuild(IReadOnlyList<JournalRecord> records)
    {
        var sessionId = string.Empty;
        var startedAt = string.Empty;
        var timeline = new List<TimelineEvent>();
        var steps = new List<DiagnosticStepResult>();
        var log = new List<string>();
        DictationAccuracy? accuracy = null;

        foreach (var r in records)
        {
            switch (r.Kind)
            {
                case "header":
                    // The session id is taken from Name even when the header's JSON is missing or
                    // unreadable; startedAt then stays empty.
                    sessionId = r.Name ?? string.Empty;
                    if (r.Json is null) break;
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
                        if (doc.RootElement.TryGetProperty("startedAtUtc", out var started))
                            startedAt = started.GetString() ?? string.Empty;
                    }
                    catch (System.Text.Json.JsonException) { }
                    break;
                // Marks and events both go into the single timeline that the metrics are
                // calculated from.
                case "mark" or "event":
                    timeline.Add(new TimelineEvent(r.Name ?? string.Empty, r.Detail, r.TMs));
                    break;
                case "step":
                    if (r.Json is null) break;
                    try
                    {
                        var step = System.Text.Json.JsonSerializer.Deserialize<DiagnosticStepResult>(r.Json, JsonOpts);
                        if (step is not null) steps.Add(step);
                    }
                    catch (System.Text.Json.JsonException) { }
                    break;
                case "log":
                    // A log record's Json field holds the raw line, which is added as-is.
                    if (r.Json is not null) log.Add(r.Json);
                    break;
                case "accuracy":
                    if (r.Json is null) break;
                    try { accuracy = System.Text.Json.JsonSerializer.Deserialize<DictationAccuracy>(r.Json, JsonOpts); }
                    catch (System.Text.Json.JsonException) { }
                    break;
            }
        }

        // Drops the oldest lines from the front. With 1000 lines, the first 200 are removed and
        // the truncated flag is set.
        var truncated = log.Count > MaxRebuiltLogLines;
        if (truncated) log.RemoveRange(0, log.Count - MaxRebuiltLogLines);

        return new DictationTestResult
        {
            SessionId = sessionId,
            StartedAtUtc = startedAt,
            Outcome = "interrupted_crash",
            Steps = steps,
            Timeline = timeline,
            Metrics = DictationTestMetricsCalculator.Compute(timeline),
            Accuracy = accuracy,
            VerboseLogs = log,
            VerboseLogsTruncated = truncated
        };
    }
}
