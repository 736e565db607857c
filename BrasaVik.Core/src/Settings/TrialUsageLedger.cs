using Microsoft.Data.Sqlite;

using System.Data.Common;

namespace BrasaVik.Core.Settings;

/// <summary>
/// One ledger row without its synced flag; CreatedAt is the round-trip UTC text written by
/// InsertAsync.
/// </summary>
public sealed record TrialUsageLedgerEntry(
    string Id,
    double AudioSeconds,
    string AsrSource,
    string? ModelId,
    string CreatedAt);

public sealed class SqliteTrialUsageLedgerRepository : IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Volatile so that the lock-free first check in OpenConnectionAsync sees a true value set by
    /// another thread.
    /// </summary>
    private volatile bool _initialized;
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    private readonly SemaphoreSlim _initSemaphore = new(1, 1);

    public SqliteTrialUsageLedgerRepository()
    {
        var basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVik");
        Directory.CreateDirectory(basePath);
        var dbPath = Path.Combine(basePath, "brasavik.db");
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>
    /// Allows any connection string, for example a temporary database file.
    /// </summary>
    internal SqliteTrialUsageLedgerRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await using (var pragmaCmd = connection.CreateCommand())
        {
            // SQLite applies foreign_keys per connection, so it must be set on every newly opened
            // connection.
            pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
            await pragmaCmd.ExecuteNonQueryAsync();
        }

        await Sync.SqliteDatabasePragmas.ApplyAsync(connection);

        // Double-checked: the outer test skips the semaphore once the schema exists, and the inner
        // test stops a second waiter from rerunning it. If EnsureSchemaAsync throws, _initialized
        // stays false, so the next open retries.
        if (!_initialized)
        {
            await _initSemaphore.WaitAsync();
            try
            {
                if (!_initialized)
                {
                    await EnsureSchemaAsync(connection);
                    _initialized = true;
                }
            }
            finally
            {
                _initSemaphore.Release();
            }
        }

        return connection;
    }

    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        // IF NOT EXISTS makes this harmless against a database created by an earlier run.
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS trial_usage_ledger (
                id TEXT PRIMARY KEY,
                audio_seconds REAL NOT NULL,
                asr_source TEXT NOT NULL,
                model_id TEXT,
                synced INTEGER DEFAULT 0,
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_trial_usage_synced ON trial_usage_ledger(synced);
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task InsertAsync(string id, double audioSeconds, string asrSource, string? modelId)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();

            await using var cmd = connection.CreateCommand();
            // OR IGNORE keeps the first row when an id is reused, so retrying an insert with the
            // same id never counts the audio twice.
            cmd.CommandText =
                """
                INSERT OR IGNORE INTO trial_usage_ledger (id, audio_seconds, asr_source, model_id, synced, created_at)
                VALUES (@id, @audio_seconds, @asr_source, @model_id, 0, @created_at);
                """;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@audio_seconds", audioSeconds);
            cmd.Parameters.AddWithValue("@asr_source", asrSource);
            cmd.Parameters.AddWithValue("@model_id", (object?)modelId ?? DBNull.Value);
            // The "O" format in UTC has a fixed layout, so the text ORDER BY in GetUnsyncedAsync
            // follows chronological order.
            cmd.Parameters.AddWithValue("@created_at", DateTime.UtcNow.ToString("O"));

            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    public async Task<List<TrialUsageLedgerEntry>> GetUnsyncedAsync()
    {
        await using var connection = await OpenConnectionAsync();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT id, audio_seconds, asr_source, model_id, created_at
            FROM trial_usage_ledger
            WHERE synced = 0
            ORDER BY created_at;
            """;

        var entries = new List<TrialUsageLedgerEntry>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            entries.Add(new TrialUsageLedgerEntry(
                reader.GetString(0),
                reader.GetDouble(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4)));
        }

        return entries;
    }

    public async Task MarkSyncedAsync(IReadOnlyList<string> ids)
    {
        // An empty list returns without opening a connection or taking the semaphore.
        if (ids.Count == 0) return;

        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();

            // One transaction flags all ids or none; ids with no matching row update nothing and
            // raise no error.
            await using var transaction = connection.BeginTransaction();
            foreach (var id in ids)
            {
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE trial_usage_ledger SET synced = 1 WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }

            // If any update throws first, the transaction is disposed without this commit and is
            // rolled back.
            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Only the semaphores need releasing; each connection is disposed inside the call that opened
    /// it.
    /// </summary>
    public void Dispose()
    {
        _writeSemaphore.Dispose();
        _initSemaphore.Dispose();
    }
}
