/*
 * Aggregates completed dictation transactions into one SQLite row per day and answers summary and
 * streak queries from those rows. Each write goes through RecordTransactionAsync, which opens a
 * fresh connection, reads the day's per-app counts, merges the new app in and upserts the row
 * while holding a single-slot semaphore, so read-merge-write sequences from this instance do not
 * interleave. Reads open their own connections without the semaphore. The schema is created lazily
 * on the first opened connection. BackfillAsync can rebuild an empty table by replaying
 * transaction_history through the same write path, and SubscribeTo routes the pipeline's
 * completion event into it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Statistics;
using BrasaVik.Core.Sync;

namespace BrasaVik.Core.Statistics;

/// <summary>
/// Uses SQLite to store daily statistics.
/// Thread-safe: all writes are serialised via SemaphoreSlim.
/// </summary>
public sealed class SqliteUsageStatisticsService : IUsageStatisticsService, IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Set after the first schema check; volatile so other threads see it. Two connections opened
    /// before it is set can both run the CREATE statement, which does no harm because it uses IF
    /// NOT EXISTS.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Guards the read of top_apps and the following upsert as one unit; without it two writes for
    /// the same day could each read the old JSON, and one app increment would be lost.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);

    /// <summary>
    /// Used both to write and read top_apps and to parse metadata in BackfillAsync. The camelCase
    /// policy renames object properties such as the metadata fields; dictionary keys such as app
    /// names are stored unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The default store is brasavik.db in a BrasaVik folder under the user's roaming
    /// application-data directory; CreateDirectory does nothing if the folder already exists, and
    /// SQLite creates the file on first open.
    /// </summary>
    public SqliteUsageStatisticsService()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVik");
        Directory.CreateDirectory(appData);
        var dbPath = Path.Combine(appData, "brasavik.db");
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>
    /// Lets code in the same assembly point the service at another database, such as an in-memory
    /// or temporary one.
    /// </summary>
    internal SqliteUsageStatisticsService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Opens a new SqliteConnection with consistent pragmas applied.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        // Applied before schema creation so every statement, including CREATE TABLE, runs under
        // the same settings; the caller owns the returned connection and must dispose it.
        await SqliteDatabasePragmas.ApplyAsync(connection);
        if (!_initialized)
        {
            await EnsureSchemaAsync(connection);
            _initialized = true;
        }
        return connection;
    }

    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // Days are text keys in yyyy-MM-dd form, which sort lexicographically in date order, so
        // GetSummaryAsync can filter a range with plain string comparison. top_apps holds a JSON
        // object mapping app name to dictation count and may be NULL.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS daily_stats (
                date TEXT PRIMARY KEY,
                word_count INTEGER NOT NULL DEFAULT 0,
                dictation_count INTEGER NOT NULL DEFAULT 0,
                recording_seconds REAL NOT NULL DEFAULT 0,
                typing_time_saved_seconds REAL NOT NULL DEFAULT 0,
                total_duration_seconds REAL NOT NULL DEFAULT 0,
                top_apps TEXT
            );
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RecordTransactionAsync(TransactionRecord record)
    {
        // Skip cancelled transactions that produced no usable text.
        if (record.Metadata.WasCancelled && string.IsNullOrWhiteSpace(record.FinalContent))
            return;

        int wordCount = CountWords(record.FinalContent);
        double recordingSeconds = record.Metadata.RecordingDurationSeconds;

        // Estimated typing time at 40 words per minute, minus the time spent speaking. For
        // example, 80 words with 30 s of recording gives 120 - 30 = 90 s, while 10 words in 30 s
        // gives -15 s. Negative values are summed as they are.
        double typingTimeSaved = (wordCount / 40.0) * 60.0 - recordingSeconds;

        // The UTC timestamp is formatted directly, so each row covers a UTC day, unlike the
        // local-day streak below.
        var dateKey = record.TimestampUtc.ToString("yyyy-MM-dd");
        // Records with no app name are counted together under a single "Unknown" key.
        var appName = record.Metadata.ActiveAppName ?? "Unknown";

        await _writeSemaphore.WaitAsync();
        try
        {
            // Opening inside the semaphore means that, for writers, the first-call schema creation
            // also runs under it.
            await using var connection = await OpenConnectionAsync();

            // Read existing top_apps for this date
            var existingTopApps = await ReadTopAppsAsync(connection, dateKey);

            // Merge: increment the current app's count
            if (!existingTopApps.TryGetValue(appName, out var count)) count = 0;
            // The merge happens in memory, and the whole JSON object is then written back.
            existingTopApps[appName] = count + 1;
            var topAppsJson = JsonSerializer.Serialize(existingTopApps, JsonOptions);

            // Single atomic upsert
            using var cmd = connection.CreateCommand();
            // The first transaction of a day inserts its values with dictation_count 1, and later
            // ones add to each total. top_apps is replaced with the already-merged JSON, which
            // stays consistent only because the read above ran under the same semaphore.
            cmd.CommandText = """
                INSERT INTO daily_stats (date, word_count, dictation_count, recording_seconds, typing_time_saved_seconds, total_duration_seconds, top_apps)
                VALUES (@date, @word_count, 1, @recording_seconds, @typing_time_saved, @total_duration, @top_apps)
                ON CONFLICT(date) DO UPDATE SET
                    word_count = word_count + @word_count,
                    dictation_count = dictation_count + 1,
                    recording_seconds = recording_seconds + @recording_seconds,
                    typing_time_saved_seconds = typing_time_saved_seconds + @typing_time_saved,
                    total_duration_seconds = total_duration_seconds + @total_duration,
                    top_apps = @top_apps;
                """;
            cmd.Parameters.AddWithValue("@date", dateKey);
            cmd.Parameters.AddWithValue("@word_count", wordCount);
            cmd.Parameters.AddWithValue("@recording_seconds", recordingSeconds);
            cmd.Parameters.AddWithValue("@typing_time_saved", typingTimeSaved);
            // Total duration comes from the record itself and is not derived from recording time.
            cmd.Parameters.AddWithValue("@total_duration", record.TotalDurationSeconds);
            cmd.Parameters.AddWithValue("@top_apps", topAppsJson);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            // Released in finally so that a failed read, JSON parse or SQL error does not leave
            // later writes waiting.
            _writeSemaphore.Release();
        }
    }

    public async Task<UsageStatsSummary> GetSummaryAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Both bounds become day keys and the WHERE clause is inclusive at both ends, so any time
        // on the first or last day includes that whole day's row.
        var fromKey = fromUtc.ToString("yyyy-MM-dd");
        var toKey = toUtc.ToString("yyyy-MM-dd");

        // Reads do not take the write semaphore, so a summary can run alongside a write and see
        // that day either before or after it.
        await using var connection = await OpenConnectionAsync();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT word_count, dictation_count, recording_seconds, typing_time_saved_seconds, total_duration_seconds, top_apps
            FROM daily_stats
            WHERE date >= @from AND date <= @to;
            """;
        cmd.Parameters.AddWithValue("@from", fromKey);
        cmd.Parameters.AddWithValue("@to", toKey);

        // Totals start at zero, so a range with no rows returns zeros and an empty app map.
        int wordCount = 0, dictationCount = 0;
        double recordingSeconds = 0, typingTimeSaved = 0, totalDuration = 0;
        var topAppsMerged = new Dictionary<string, int>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            wordCount += reader.GetInt32(0);
            dictationCount += reader.GetInt32(1);
            recordingSeconds += reader.GetDouble(2);
            typingTimeSaved += reader.GetDouble(3);
            totalDuration += reader.GetDouble(4);

            // NULL top_apps values are skipped. Otherwise each app is summed across days: {"A":2}
            // and {"A":1,"B":4} give A=3 and B=4 before the top five are taken.
            if (!reader.IsDBNull(5))
            {
                var appsJson = reader.GetString(5);
                var apps = JsonSerializer.Deserialize<Dictionary<string, int>>(appsJson, JsonOptions);
                if (apps is not null)
                {
                    foreach (var (app, count) in apps)
                    {
                        if (!topAppsMerged.TryGetValue(app, out var existing)) existing = 0;
                        topAppsMerged[app] = existing + count;
                    }
                }
            }
        }

        // Convert merged top-apps to ranked dictionary (top 5)
        var topApps = topAppsMerged
            .OrderByDescending(kv => kv.Value)
            .Take(5)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        return new UsageStatsSummary
        {
            WordCount = wordCount,
            DictationCount = dictationCount,
            RecordingSeconds = recordingSeconds,
            TypingTimeSavedSeconds = typingTimeSaved,
            TotalDurationSeconds = totalDuration,
            TopApps = topApps
        };
    }

    /// <summary>
    /// Computes the current dictation streak: the number of consecutive days (ending today or
    /// yesterday) on which at least one transaction was recorded.
    ///
    /// Backed by the <c>transaction_history</c> table, evaluating <b>local-time</b> calendar days.
    /// Falls back to the <c>daily_stats</c> table (UTC days) when <c>transaction_history</c>
    /// yields no active days.
    /// </summary>
    public async Task<int> GetCurrentStreakAsync()
    {
        // One connection serves both the local-day read and the UTC fallback.
        await using var connection = await OpenConnectionAsync();

        var activeDays = await TryReadActiveLocalDaysAsync(connection);
        // Local-day history wins whenever it yields any day. The daily_stats path is used only
        // when that table is missing or empty, or holds no parseable timestamps.
        if (activeDays.Count > 0)
            return CountConsecutiveDays(activeDays, DateOnly.FromDateTime(DateTime.Now));

        return await CountUtcStreakAsync(connection);
    }

    /// <summary>
    /// Reads every distinct local calendar day that has at least one transaction, or returns an
    /// empty set when the <c>transaction_history</c> table is absent.
    /// </summary>
    private static async Task<HashSet<DateOnly>> TryReadActiveLocalDaysAsync(
        SqliteConnection connection)
    {
        var days = new HashSet<DateOnly>();

        using (var existsCmd = connection.CreateCommand())
        {
            existsCmd.CommandText =
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name='transaction_history';";
            // ExecuteScalarAsync returns null when the query yields no row, so a missing table is
            // detected without raising an error.
            if (await existsCmd.ExecuteScalarAsync() is null)
            {
                return days; // fall back to daily_stats
            }
        }

        using var cmd = connection.CreateCommand();
        // Every row is read, and the set keeps only distinct days.
        cmd.CommandText = "SELECT timestamp_utc FROM transaction_history;";
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            if (reader.IsDBNull(0)) continue;
            // RoundtripKind keeps the kind stated in the text: a trailing Z gives Utc, an offset
            // gives Local, and text with neither is Unspecified. Rows that cannot be parsed are
            // skipped instead of failing the streak.
            if (!DateTime.TryParse(
                    reader.GetString(0),
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var utc)) continue;
            // Timestamps without zone information are taken as UTC before being converted to the
            // local day.
            if (utc.Kind == DateTimeKind.Unspecified)
                utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);

            days.Add(DateOnly.FromDateTime(utc.ToLocalTime()));
        }

        return days;
    }

    /// <summary>
    /// Counts consecutive calendar days ending today (or yesterday, when today has no
    /// transaction yet) that exist in <paramref name="activeDays"/>.
    /// </summary>
    private static int CountConsecutiveDays(HashSet<DateOnly> activeDays, DateOnly today)
    {
        // Starting from yesterday when today is absent keeps a streak alive until the day ends.
        // For example, with activity on Monday and Tuesday and none yet on Wednesday, counting
        // starts at Tuesday and returns 2. If neither today nor yesterday is present, the result
        // is 0.
        var checkDay = activeDays.Contains(today) ? today : today.AddDays(-1);

        int streak = 0;
        while (activeDays.Contains(checkDay))
        {
            streak++;
            checkDay = checkDay.AddDays(-1);
        }
        return streak;
    }

    /// <summary>
    /// Counts the streak using UTC days from the <c>daily_stats</c> table.
    /// </summary>
    private async Task<int> CountUtcStreakAsync(SqliteConnection connection)
    {
        int streak = 0;
        // Counting starts at today's UTC date with no grace day, so a missing or zero-count row
        // for today gives 0. Each step runs one query, so the work grows with the streak length.
        var checkDate = DateTime.UtcNow.Date;

        while (true)
        {
            var key = checkDate.ToString("yyyy-MM-dd");
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT dictation_count FROM daily_stats WHERE date = @date;";
            cmd.Parameters.AddWithValue("@date", key);

            var result = await cmd.ExecuteScalarAsync();
            // A missing row, a NULL or a zero dictation_count each end the streak.
            if (result is null || result == DBNull.Value || Convert.ToInt32(result) == 0)
                break;

            streak++;
            checkDate = checkDate.AddDays(-1);
        }

        return streak;
    }

    public async Task BackfillAsync()
    {
        // Runs only when transaction_history exists and daily_stats has no rows. Once any row has
        // been written, later calls return without doing anything.
        await using var connection = await OpenConnectionAsync();

        // Check if daily_stats is empty and transaction_history exists
        using var existsCmd = connection.CreateCommand();
        existsCmd.CommandText = """
            SELECT 1 FROM sqlite_master WHERE type='table' AND name='transaction_history';
            """;
        if (await existsCmd.ExecuteScalarAsync() is null)
            return;

        using var checkCmd = connection.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM daily_stats;";
        var count = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());
        if (count > 0)
            return;

        // Replay transactions in batches to avoid loading everything into memory
        int offset = 0;
        const int batchSize = 500;

        while (true)
        {
            using var batchCmd = connection.CreateCommand();
            // Pages are ordered by timestamp and advanced by OFFSET. For example, 1234 history
            // rows are read as pages of 500, 500 and 234, and the short last page ends the loop
            // without an extra query.
            batchCmd.CommandText = """
                SELECT id, timestamp_utc, total_duration_seconds, raw_transcription, final_content, metadata
                FROM transaction_history
                ORDER BY timestamp_utc ASC
                LIMIT @limit OFFSET @offset;
                """;
            batchCmd.Parameters.AddWithValue("@limit", batchSize);
            batchCmd.Parameters.AddWithValue("@offset", offset);

            var records = new List<TransactionRecord>();
            await using var reader = await batchCmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var metadataJson = reader.IsDBNull(5) ? null : reader.GetString(5);
                // A non-GUID id or an unparseable timestamp throws and stops the backfill. Missing
                // metadata, or metadata that deserialises to null, becomes a default
                // TransactionMetadata.
                var record = new TransactionRecord
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    TimestampUtc = DateTime.Parse(reader.GetString(1), null, DateTimeStyles.RoundtripKind),
                    TotalDurationSeconds = reader.GetDouble(2),
                    RawTranscription = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    FinalContent = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    Metadata = metadataJson is not null
                        ? JsonSerializer.Deserialize<TransactionMetadata>(metadataJson, JsonOptions) ?? new TransactionMetadata()
                        : new TransactionMetadata()
                };
                records.Add(record);
            }

            if (records.Count == 0) break;

            foreach (var record in records)
            {
                // Applies the same skip rule that RecordTransactionAsync applies. Each call takes
                // the write semaphore and opens its own connection, so records are applied one at
                // a time.
                if (!record.Metadata.WasCancelled || !string.IsNullOrWhiteSpace(record.FinalContent))
                    await RecordTransactionAsync(record);
            }

            offset += records.Count;
            if (records.Count < batchSize) break;
        }
    }

    public void SubscribeTo(IPipelineOrchestrator pipeline)
    {
        // Each call adds another handler, so subscribing twice to the same pipeline counts every
        // transaction twice.
        pipeline.TransactionCompleted += OnTransactionCompleted;
    }

    private void OnTransactionCompleted(object? sender, TransactionCompletedEventArgs e)
    {
        // The write is started but not awaited, so the handler returns at once and exceptions from
        // the write are not observed here.
        _ = RecordTransactionAsync(e.Record);
    }

    private static async Task<Dictionary<string, int>> ReadTopAppsAsync(
        SqliteConnection connection, string dateKey)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT top_apps FROM daily_stats WHERE date = @date;";
        cmd.Parameters.AddWithValue("@date", dateKey);

        var result = await cmd.ExecuteScalarAsync();
        // A missing row, a NULL column or an empty string all give an empty map, so the first
        // dictation of a day starts its app counts at zero.
        if (result is not string json || string.IsNullOrEmpty(json))
            return new Dictionary<string, int>();

        return JsonSerializer.Deserialize<Dictionary<string, int>>(json, JsonOptions) ?? new Dictionary<string, int>();
    }

    private static int CountWords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // A null separator array splits on any Unicode whitespace, and RemoveEmptyEntries stops
        // runs of spaces or newlines from producing empty words; "  a  b\n" counts 2.
        return text.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries).Length;
    }

    public void Dispose()
    {
        // Only the semaphore needs disposing, because each connection is created and disposed
        // within a single call.
        _writeSemaphore.Dispose();
    }
}
