using Microsoft.Data.Sqlite;

namespace BrasaVik.Core.Sync;

/// <summary>
/// Per-connection pragmas shared by every store that opens brasavik.db, so concurrent writers
/// wait for the lock instead of failing with SQLITE_BUSY.
/// </summary>
public static class SqliteDatabasePragmas
{
    public const int BusyTimeoutMs = 5000;

    public static async Task ApplyAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA journal_mode = WAL; PRAGMA busy_timeout = {BusyTimeoutMs}; PRAGMA synchronous = NORMAL;";
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
}
