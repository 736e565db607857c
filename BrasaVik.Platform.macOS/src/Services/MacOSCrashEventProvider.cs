using System.Text.Json;
using BrasaVik.Abstractions.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="ICrashEventProvider"/>. Reads the per-user
/// DiagnosticReports directory (<c>~/Library/Logs/DiagnosticReports/</c>) and
/// extracts recent BrasaVik crash/termination reports.
///
/// Desktop BrasaVik runs unsigned/ad-hoc, so macOS never enrolls it in SubmitDiagnosticReports
/// (Apple's crash daemon silently drops anonymous-CDHash reports). DiagnosticReports is therefore
/// the reliable macOS crash-autopsy trail.
///
/// macOS writes two formats into the directory:
/// <list type="bullet">
///   <item><c>*.ips</c> — JSON crash reports from the CrashReporter app bundle.</item>
///   <item><c>*.crash</c> — Plaintext crash reports from /Library/Logs/CrashReporter.</item>
/// </list>
/// Both formats are parsed for exception type; termination reason and faulting module
/// are extracted from .ips files only.
/// </summary>
public sealed class MacOSCrashEventProvider : ICrashEventProvider
{
    /// <summary>
    /// This is matched case-insensitively against the .ips header's app_name. .crash files are
    /// filtered only by the file-name prefix.
    /// </summary>
    private const string AppToken = "brasavik";

    private readonly ILogger<MacOSCrashEventProvider> _logger;
    private readonly string _reportsDir;

    /// <summary>Production constructor — resolves DiagnosticReports from the user profile.</summary>
    public MacOSCrashEventProvider(ILogger<MacOSCrashEventProvider> logger)
        : this(logger,
               System.IO.Path.Combine(
                   Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                   "Library", "Logs", "DiagnosticReports")) { }

    /// <summary>Testable constructor — accepts an explicit directory path for seam testing.</summary>
    internal MacOSCrashEventProvider(ILogger<MacOSCrashEventProvider> logger, string reportsDir)
    {
        _logger = logger;
        _reportsDir = reportsDir;
    }

    /// <summary>
    /// Returns at most maxEvents entries, newest first by file mtime. If maxEvents &lt;= 0 the list
    /// is empty. Any failure yields whatever was collected so far.
    /// </summary>
    public IReadOnlyList<CrashEventInfo> GetRecentCrashes(int maxEvents, TimeSpan window)
    {
        var results = new List<CrashEventInfo>();
        try
        {
            var dir = _reportsDir;
            if (!System.IO.Directory.Exists(dir)) return results;

            // The window is measured against the file's mtime, not the timestamp inside the
            // report; a 24-hour window keeps files written in the last 24 hours.
            var cutoff = DateTime.UtcNow - window;

            // Enumerate both .ips and .crash files, most-recent first.
            // macOS names crash reports: BrasaVik_YYYY-MM-DD-HHhMMmSSs_<Device>.ips
            //                       or:  BrasaVik-YYYY-MM-DD-HHhMMmSSs-<Device>.crash
            var files = new System.IO.DirectoryInfo(dir)
                .EnumerateFiles("BrasaVik*.*")
                .Where(f => (f.Extension == ".ips" || f.Extension == ".crash")
                            && f.LastWriteTimeUtc >= cutoff)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(maxEvents);

            // Take is applied before parsing, so rejected or unreadable files leave fewer than
            // maxEvents results.
            foreach (var file in files)
            {
                var parsed = TryParseFile(file);
                if (parsed is not null) results.Add(parsed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "macOS crash-event harvest failed (non-critical)");
        }
        return results;
    }

    // ── Format-specific parsing ──────────────────────────────────────────────

    private CrashEventInfo? TryParseFile(System.IO.FileInfo file)
    {
        try
        {
            var text = System.IO.File.ReadAllText(file.FullName);
            // The "O" round-trip format gives an ISO 8601 UTC string, used whenever the report has
            // no parseable timestamp.
            var fallbackUtc = file.LastWriteTimeUtc.ToString("O");

            // Only .ips and .crash pass the filter, so anything not .ips is parsed as .crash.
            return file.Extension == ".ips"
                ? ParseIps(text, fallbackUtc)
                : ParseCrash(text, fallbackUtc);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse macOS crash report {File}", file.Name);
            return null;
        }
    }

    /// <summary>
    /// Parses a modern .ips file. The file consists of two sequential concatenated
    /// JSON objects: a header object (app_name, timestamp) followed by the body
    /// (termination, exception, faultingThread, threads, usedImages).
    /// System frameworks for the faulting frame are skipped when resolving faultingModule.
    /// </summary>
    private static CrashEventInfo? ParseIps(string text, string fallbackUtc)
    {
        // The header is the first line. No newline, or an empty first line, gives null and the
        // file is dropped.
        var nl = text.IndexOf('\n');
        if (nl <= 0) return null;

        var headerJson = text[..nl];
        var bodyJson = text[(nl + 1)..];

        // 1. Filter by app_name and extract timestamp from the header.
        string timestampUtc = fallbackUtc;
        // If the header fails to parse, the mtime timestamp stays and the app_name filter is not
        // applied.
        try
        {
            using var doc = JsonDocument.Parse(headerJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("app_name", out var appEl))
            {
                var appName = appEl.GetString();
                // A missing or null app_name keeps the report.
                if (appName is not null && !appName.Contains(AppToken, StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            if (root.TryGetProperty("timestamp", out var tsEl))
            {
                var tsStr = tsEl.GetString();
                // The offset from the string is honoured, then converted to UTC.
                if (tsStr is not null && DateTimeOffset.TryParse(tsStr, out var tsParsed))
                    timestampUtc = tsParsed.ToUniversalTime().ToString("O");
            }
        }
        catch { /* fall through with file-mtime timestamp */ }

        // 2. Parse body for exception type, signal, termination, faulting module.
        string? exceptionCode = null;
        string? terminationReason = null;
        string? faultingModule = null;

        // If the body fails to parse, those fields stay null but the event is still returned.
        try
        {
            using var doc = JsonDocument.Parse(bodyJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("exception", out var exEl))
            {
                var typeStr = exEl.TryGetProperty("type", out var t) ? t.GetString() : null;
                var signalStr = exEl.TryGetProperty("signal", out var s) ? s.GetString() : null;
                // Type EXC_BAD_ACCESS with signal SIGSEGV gives "EXC_BAD_ACCESS (SIGSEGV)". When
                // one is missing, the other is used alone.
                exceptionCode = typeStr is not null && signalStr is not null
                    ? $"{typeStr} ({signalStr})"
                    : typeStr ?? signalStr;
            }

            if (root.TryGetProperty("termination", out var termEl))
            {
                // indicator wins, and namespace is used only when indicator is missing or null.
                terminationReason = (termEl.TryGetProperty("indicator", out var ind) ? ind.GetString() : null)
                    ?? (termEl.TryGetProperty("namespace", out var ns) ? ns.GetString() : null);
            }

            faultingModule = ExtractFaultingImage(root);
        }
        catch { /* best-effort */ }

        return new CrashEventInfo
        {
            TimeUtc           = timestampUtc,
            Source            = "macOS",
            ExceptionCode     = exceptionCode,
            TerminationReason = terminationReason,
            FaultingModule    = faultingModule,
        };
    }

    /// <summary>
    /// Resolves the faulting image from an parsed .ips body JSON root element.
    /// Uses <c>faultingThread</c> → <c>threads[].frames[]</c> → <c>imageIndex</c> →
    /// <c>usedImages[]</c> → <c>name</c>. Skips images under <c>/System/</c> or
    /// <c>/usr/lib/</c> — those are OS frameworks, not attributable to the app.
    /// Returns <c>null</c> on any structure mismatch.
    /// </summary>
    private static string? ExtractFaultingImage(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("faultingThread", out var faultingThreadEl)
                || faultingThreadEl.ValueKind != JsonValueKind.Number)
                return null;

            var faultingThread = faultingThreadEl.GetInt32();

            // GetArrayLength throws when threads is not an array, and the catch below turns that
            // into null.
            if (!root.TryGetProperty("threads", out var threadsEl)
                || faultingThread < 0
                || faultingThread >= threadsEl.GetArrayLength())
                return null;

            var thread = threadsEl[faultingThread];
            if (!thread.TryGetProperty("frames", out var framesEl)
                || framesEl.ValueKind != JsonValueKind.Array)
                return null;

            if (!root.TryGetProperty("usedImages", out var usedImagesEl)
                || usedImagesEl.ValueKind != JsonValueKind.Array)
                return null;

            string? firstMeaningful = null;

            foreach (var frame in framesEl.EnumerateArray())
            {
                if (!frame.TryGetProperty("imageIndex", out var idxEl) || idxEl.ValueKind != JsonValueKind.Number)
                    continue;

                var idx = idxEl.GetInt32();
                // An out-of-range index skips that frame instead of failing the whole lookup.
                if (idx < 0 || idx >= usedImagesEl.GetArrayLength())
                    continue;

                var image = usedImagesEl[idx];
                if (!image.TryGetProperty("name", out var nameEl)) continue;

                var name = nameEl.GetString();
                if (name is null || name.Length == 0) continue;

                // Remember the first non-null image as fallback.
                firstMeaningful ??= name;

                // Skip OS frameworks — they shadow the real faulting module.
                var path = image.TryGetProperty("path", out var pathEl) ? pathEl.GetString() : null;
                // An image with no path is not treated as an OS framework, so its name is
                // returned.
                if (path is not null && (
                    path.StartsWith("/System/", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith("/usr/lib/", StringComparison.OrdinalIgnoreCase)))
                    continue;

                return name; // first non-OS-framework image in the faulting thread
            }

            return firstMeaningful; // all system — surface whichever frame we saw first
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses a legacy .crash file — plaintext with "Key: Value" form.
    /// Anchors on <c>Exception Type:</c> (not <c>Exception Codes:</c>);
    /// termination reason is absent from .crash (field left null).
    /// Falls back to file mtime if <c>Date/Time:</c> is missing.
    /// </summary>
    private static CrashEventInfo? ParseCrash(string text, string fallbackUtc)
    {
        string? exceptionCode = null;
        var timestampUtc = fallbackUtc;

        // Trim strips the '\r' left over from "\r\n" line endings.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();

            if (exceptionCode is null && line.StartsWith("Exception Type:", StringComparison.OrdinalIgnoreCase))
                exceptionCode = line["Exception Type:".Length..].Trim();
            else if (line.StartsWith("Date/Time:", StringComparison.OrdinalIgnoreCase))
            {
                var dateStr = line["Date/Time:".Length..].Trim();
                if (DateTimeOffset.TryParse(dateStr, out var parsed))
                    timestampUtc = parsed.ToUniversalTime().ToString("O");
            }

            // The loop stops at the first Exception Type, so a Date/Time line after it is never
            // read and the mtime stays.
            if (exceptionCode is not null) break; // no faulting-module parse for .crash v1
        }

        return new CrashEventInfo
        {
            TimeUtc      = timestampUtc,
            Source       = "macOS",
            ExceptionCode = exceptionCode,
            // TerminationReason: not present in .crash format
            // FaultingModule: faulting-module parsing out of scope for legacy .crash v1
        };
    }
}
