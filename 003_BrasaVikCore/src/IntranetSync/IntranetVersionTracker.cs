using Microsoft.Data.Sqlite;

namespace BrasaVik.Core.IntranetSync;

/// <summary>
/// Monotonic per-entity <c>intranet_version</c> counters in <c>brasavik.db</c>; paired devices pull
/// what changed since the highest version they have seen.
/// </summary>
public sealed class IntranetVersionTracker
{
    private readonly string _connectionString;

    public IntranetVersionTracker() : this($"Data Source={DefaultDbPath()}") { }

    internal IntranetVersionTracker(string connectionString) => _connectionString = connectionString;

    private static string DefaultDbPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "brasavik.db");
    }

    public Task IncrementWorkspaceVersionAsync(string id) => IncrementAsync("workspace", id);
    public Task IncrementEntryVersionAsync(string id) => IncrementAsync("workspace_entry", id);
    public Task IncrementProviderVersionAsync(string id) => IncrementAsync("ai_provider", id);
    public Task IncrementModelVersionAsync(string id) => IncrementAsync("ai_model", id);

    public async Task<long> GetMaxVersionAsync(string entityType)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(intranet_version), 0) FROM intranet_versions WHERE entity_type = @type;";
        cmd.Parameters.AddWithValue("@type", entityType);
        return (long)(await cmd.ExecuteScalarAsync())!;
    }

    // One counter across all types keeps versions strictly increasing, whatever entity changed.
    private async Task IncrementAsync(string entityType, string id)
    {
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
