using Microsoft.Data.Sqlite;

namespace BrasaVik.Core.IntranetSync;

/// <summary>
/// Monotonic per-entity <c>intranet_version</c> counters in <c>brasavik.db</c>; paired devices pull
/// what changed since the highest version they have seen.
/// </summary>
public sealed class IntranetVersionTracker
{
    private readonly string _connectionString;

    /// <summary>
    /// Builds the default database path, which creates the app-data folder on first use.
    /// </summary>
    public IntranetVersionTracker() : this($"Data Source={DefaultDbPath()}") { }

    internal IntranetVersionTracker(string connectionString) => _connectionString = connectionString;

    private static string DefaultDbPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik");
        // SQLite does not create missing parent folders, so the folder must exist before the first
        // open. This is a no-op when it already exists.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "brasavik.db");
    }

    public Task IncrementWorkspaceVersionAsync(string id) => IncrementAsync("workspace", id);
    public Task IncrementEntryVersionAsync(string id) => IncrementAsync("workspace_entry", id);
    public Task IncrementProviderVersionAsync(string id) => IncrementAsync("ai_provider", id);
    public Task IncrementModelVersionAsync(string id) => IncrementAsync("ai_model", id);

    public Task<List<Dictionary<string, object?>>> GetWorkspaceChangesSinceAsync(long since) => GetChangesSinceAsync("workspace", "workspaces", since);
    public Task<List<Dictionary<string, object?>>> GetEntryChangesSinceAsync(long since) => GetChangesSinceAsync("workspace_entry", "workspace_entries", since);
    public Task<List<Dictionary<string, object?>>> GetProviderChangesSinceAsync(long since) => GetChangesSinceAsync("ai_provider", "ai_providers", since);
    public Task<List<Dictionary<string, object?>>> GetModelChangesSinceAsync(long since) => GetChangesSinceAsync("ai_model", "ai_models", since);

    public async Task<long> GetMaxVersionAsync(string entityType)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // MAX over no rows is NULL, so a type with nothing tracked reports 0 instead of failing
        // the cast below.
        cmd.CommandText = "SELECT COALESCE(MAX(intranet_version), 0) FROM intranet_versions WHERE entity_type = @type;";
        cmd.Parameters.AddWithValue("@type", entityType);
        // SQLite hands INTEGER values back as Int64, so the cast holds.
        return (long)(await cmd.ExecuteScalarAsync())!;
    }

    // Rows of the entity table with their version (0 when never tracked); a pull from 0 returns every
    // row, so entities created before tracking began still reach a new device.
    private async Task<List<Dictionary<string, object?>>> GetChangesSinceAsync(string entityType, string table, long since)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Table names cannot be bound as parameters. Only the fixed names from the four wrappers
        // above reach this string.
        cmd.CommandText = $"""
            SELECT t.*, COALESCE(v.intranet_version, 0) AS intranet_version FROM {table} t
            LEFT JOIN intranet_versions v ON v.entity_type = @type AND v.entity_id = t.id
            WHERE @since = 0 OR v.intranet_version > @since
            ORDER BY COALESCE(v.intranet_version, 0);
            """;
        // With since > 0, untracked rows drop out because a NULL version never compares greater.
        // Rows come back in ascending version order, so the last row carries the new high-water
        // mark.
        cmd.Parameters.AddWithValue("@type", entityType);
        cmd.Parameters.AddWithValue("@since", since);
        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>();
            // The tracked version is the last column, so it wins over a table's own intranet_version.
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    // One counter across all types keeps versions strictly increasing, whatever entity changed.
    private async Task IncrementAsync(string entityType, string id)
    {
        // The subquery reads MAX over every entity type. If the highest version anywhere is 7, the
        // next change of any entity gets 8, and an entity bumped again replaces its old number.
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO intranet_versions (entity_type, entity_id, intranet_version)
            VALUES (@type, @id, (SELECT COALESCE(MAX(intranet_version), 0) + 1 FROM intranet_versions))
            ON CONFLICT(entity_type, entity_id) DO UPDATE SET intranet_version = excluded.intranet_version;
            """;
        cmd.Parameters.AddWithValue("@type", entityType);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        // Every call opens its own connection and ensures the table exists before any query runs.
        // The connection is returned open, and the caller disposes it.
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS intranet_versions (
                entity_type TEXT NOT NULL,
                entity_id TEXT NOT NULL,
                intranet_version INTEGER NOT NULL,
                PRIMARY KEY (entity_type, entity_id)
            );
            """;
        await cmd.ExecuteNonQueryAsync();
        return conn;
    }
}
