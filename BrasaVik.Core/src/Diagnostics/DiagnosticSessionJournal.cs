using System.Text.Json;

namespace BrasaVik.Core.Diagnostics;

/// <summary>One journal line: Kind is "header", "mark", "event", "step", "log" or "accuracy".</summary>
public sealed record JournalRecord(string Kind, string? Name, string? Detail, double TMs, string? Json);

/// <summary>
/// Append-only JSON Lines journal of one dictation diagnostic run, so a run cut short by a crash
/// can be rebuilt at the next start. A cleanly ended run deletes its journal; what remains is orphaned.
/// </summary>
public static class DiagnosticSessionJournal
{
    public const string Extension = ".jsonl";

    public static Writer Create(string directory, string sessionId)
    {
        Directory.CreateDirectory(directory);
        return new Writer(Path.Combine(directory, sessionId + Extension));
    }

    /// <summary>Deletes journals older than <paramref name="maxAge"/>.</summary>
    public static void Prune(string directory, TimeSpan maxAge)
    {
        var cutoff = DateTime.UtcNow - maxAge;
        foreach (var file in FindOrphans(directory).Where(f => File.GetLastWriteTimeUtc(f) < cutoff))
        {
            try { File.Delete(file); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static IEnumerable<string> FindOrphans(string directory) =>
        Directory.Exists(directory) ? Directory.GetFiles(directory, "*" + Extension) : [];

    /// <summary>Reads every parseable line; a torn last line (crash mid-write) is skipped.</summary>
    public static IReadOnlyList<JournalRecord> Read(string path)
    {
        var records = new List<JournalRecord>();
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                if (JsonSerializer.Deserialize<JournalRecord>(line) is { } r) records.Add(r);
            }
            catch (JsonException) { }
        }
        return records;
    }

    public sealed class Writer : IDisposable
    {
        private readonly StreamWriter _stream;
        private readonly object _gate = new();

        internal Writer(string path)
        {
            Path = path;
            _stream = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public string Path { get; }

        public void Append(JournalRecord record)
        {
            var line = JsonSerializer.Serialize(record);
            lock (_gate) _stream.WriteLine(line);
        }

        public void Dispose()
        {
            lock (_gate) _stream.Dispose();
        }
    }
}
