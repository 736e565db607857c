using System.Globalization;
using System.Text.Json;
using BrasaVik.Abstractions.History;
using BrasaVik.Core.Sync;
using Microsoft.Data.Sqlite;

namespace BrasaVik.Core.History;

/// <summary>
/// The transaction_history table in brasavik.db (the table the usage statistics backfill reads).
/// Metadata is stored as camel-case JSON; status has its own column for the retry queries.
/// </summary>
public sealed class SqliteHistoryRepository : IHistoryRepository
{
    /// <summary>
    /// The order must match reader ordinals 0–5 in QueryAsync. Status is written separately in
    /// UpsertAsync.
    /// </summary>
    private const string Columns = "id, timestamp_utc, total_duration_seconds, raw_transcription, final_content, metadata";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _connectionString;
    /// <summary>
    /// IF NOT EXISTS makes schema creation idempotent, so two first opens racing on this flag are
    /// harmless.
    /// </summary>
    private volatile bool _initialized;

    public SqliteHistoryRepository(string? databasePath = null)
    {
        if (databasePath == null)
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik");
            Directory.CreateDirectory(appData);
            databasePath = Path.Combine(appData, "brasavik.db");
        }
        _connectionString = $"Data Source={databasePath}";
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await SqliteDatabasePragmas.ApplyAsync(connection);
        if (!_initialized)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS transaction_history (
                    id TEXT PRIMARY KEY,
                    timestamp_utc TEXT NOT NULL,
                    total_duration_seconds REAL NOT NULL DEFAULT 0,
                    raw_transcription TEXT,
                    final_content TEXT,
                    metadata TEXT,
                    status TEXT NOT NULL DEFAULT 'Completed'
                );
                CREATE INDEX IF NOT EXISTS ix_transaction_history_time ON transaction_history(timestamp_utc);
                """;
            await cmd.ExecuteNonQueryAsync();
            // This is set only after the schema command succeeds, so a failure is retried on the
            // next open.
            _initialized = true;
        }
        return connection;
    }

    public async Task UpsertAsync(TransactionRecord record)
    {
        await using var connection = await OpenAsync();
        using var cmd = connection.CreateCommand();
        // The id is the primary key, so saving the same record again replaces the whole row,
        // status included.
        cmd.CommandText = $"INSERT OR REPLACE INTO transaction_history ({Columns}, status) VALUES (@id, @ts, @dur, @raw, @final, @meta, @status);";
        cmd.Parameters.AddWithValue("@id", record.Id.ToString());
        // Timestamps are stored as round-trip "O" strings in UTC with seven fractional digits and
        // a Z. The width is fixed, so text ORDER BY and < follow chronological order.
        cmd.Parameters.AddWithValue("@ts", record.TimestampUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@dur", record.TotalDurationSeconds);
        // Null is stored as an empty string, and reads map NULL to empty too, so null and empty
        // are not distinguished.
        cmd.Parameters.AddWithValue("@raw", record.RawTranscription ?? string.Empty);
        cmd.Parameters.AddWithValue("@final", record.FinalContent ?? string.Empty);
        cmd.Parameters.AddWithValue("@meta", JsonSerializer.Serialize(record.Metadata, JsonOptions));
        cmd.Parameters.AddWithValue("@status", record.Status.ToString());
        await cmd.ExecuteNonQueryAsync();
    }

    public Task<IReadOnlyList<TransactionRecord>> GetRecentAsync(int limit, int skip) =>
        QueryAsync("ORDER BY timestamp_utc DESC LIMIT @limit OFFSET @skip", ("@limit", limit), ("@skip", skip));

    public Task<IReadOnlyList<TransactionRecord>> SearchAsync(string text, int limit) =>
        QueryAsync("WHERE final_content LIKE @q ESCAPE '\\' OR raw_transcription LIKE @q ESCAPE '\\' ORDER BY timestamp_utc DESC LIMIT @limit",
            ("@q", "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"), ("@limit", limit));

    public Task<IReadOnlyList<TransactionRecord>> GetByStatusAsync(TransactionStatus status) =>
        QueryAsync("WHERE status = @status ORDER BY timestamp_utc ASC", ("@status", status.ToString()));

    public Task<IReadOnlyList<TransactionRecord>> GetOlderThanAsync(DateTime cutoffUtc) =>
        QueryAsync("WHERE timestamp_utc < @cutoff", ("@cutoff", cutoffUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));

    public async Task<TransactionRecord?> GetAsync(Guid id) =>
        (await QueryAsync("WHERE id = @id", ("@id", id.ToString()))).FirstOrDefault();

    public async Task<TransactionRecord?> GetLatestAsync(CancellationToken cancellationToken = default) =>
        (await QueryAsync("ORDER BY timestamp_utc DESC LIMIT 1")).FirstOrDefault();

    public async Task<int> GetCountAsync()
    {
        await using var connection = await OpenAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM transaction_history;";
        // SQLite returns COUNT as a 64-bit integer, hence the conversion.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task DeleteAsync(Guid id)
    {
        await using var connection = await OpenAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM transaction_history WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAllAsync()
    {
        await using var connection = await OpenAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM transaction_history;";
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<IReadOnlyList<TransactionRecord>> QueryAsync(string tail, params (string Name, object Value)[] args)
    {
        await using var connection = await OpenAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM transaction_history {tail};";
        foreach (var (name, value) in args)
        {
            cmd.Parameters.AddWithValue(name, value);
        }
        var records = new List<TransactionRecord>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // RoundtripKind keeps DateTimeKind.Utc from the stored Z suffix. Null text columns and
            // null metadata read back as empty values.
            records.Add(new TransactionRecord
            {
                Id = Guid.Parse(reader.GetString(0)),
                TimestampUtc = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                TotalDurationSeconds = reader.GetDouble(2),
                RawTranscription = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                FinalContent = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                Metadata = reader.IsDBNull(5) ? new TransactionMetadata()
                    : JsonSerializer.Deserialize<TransactionMetadata>(reader.GetString(5), JsonOptions) ?? new TransactionMetadata()
            });
        }
        return records;
    }
}
