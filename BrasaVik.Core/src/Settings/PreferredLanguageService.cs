using Microsoft.Data.Sqlite;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Sync;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Unified SQLite CRUD for <see cref="PreferredLanguage"/> entries.
/// Schema created in the database file %AppData%/BrasaVik/brasavik.db.
/// </summary>
public sealed class PreferredLanguageService : IPreferredLanguageService, IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Allows one write at a time within this instance; reads do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    /// <summary>
    /// Schema creation runs once per instance; CREATE TABLE IF NOT EXISTS makes any repeat run
    /// harmless.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// A null value means the next GetAllAsync reloads the list from the database; every write sets
    /// it back to null.
    /// </summary>
    private volatile IReadOnlyList<PreferredLanguage>? _cachedLanguages;

    public PreferredLanguageService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVik");
        // SQLite creates a missing database file but not a missing folder, so the folder is
        // created first; this is a no-op if it already exists.
        Directory.CreateDirectory(folder);
        var dbPath = Path.Combine(folder, "brasavik.db");
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>Internal constructor for integration testing with a temp DB.</summary>
    internal PreferredLanguageService(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
        await pragmaCmd.ExecuteNonQueryAsync();
        await SqliteDatabasePragmas.ApplyAsync(connection);

        // The flag is set only after EnsureSchemaAsync succeeds, so a failed create is retried on
        // the next open.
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
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS preferred_languages (
                code TEXT PRIMARY KEY,
                display_name TEXT NOT NULL,
                is_default INTEGER DEFAULT 0,
                sort_order INTEGER DEFAULT 0
            );
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<PreferredLanguage>> GetAllAsync()
    {
        // The volatile field is copied to a local so the null check and the return use the same
        // list.
        var languages = _cachedLanguages;
        if (languages != null)
            return languages;

        await using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();
        // The code breaks ties on sort_order; for example, two rows at 0 come back alphabetically
        // by code.
        cmd.CommandText = "SELECT code, display_name, is_default, sort_order FROM preferred_languages ORDER BY sort_order, code;";

        var results = new List<PreferredLanguage>();
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            results.Add(ReadLanguage(reader));
        }

        _cachedLanguages = results;
        return results;
    }

    public async Task AddAsync(string code, string displayName)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT OR IGNORE INTO preferred_languages (code, display_name, is_default, sort_order)
                VALUES (@code, @display_name, 0, (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM preferred_languages));
                """;
            cmd.Parameters.AddWithValue("@code", code);
            cmd.Parameters.AddWithValue("@display_name", displayName);
            await cmd.ExecuteNonQueryAsync();
            _cachedLanguages = null;
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    public async Task RemoveAsync(string code)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM preferred_languages WHERE code = @code;";
            cmd.Parameters.AddWithValue("@code", code);
            await cmd.ExecuteNonQueryAsync();
            _cachedLanguages = null;
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    public async Task SetDefaultAsync(string? code)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();

            // Clear existing default
            using var clearCmd = connection.CreateCommand();
            // Clearing every row before setting one keeps at most one default. A null code or a
            // code that matches no row leaves no default at all.
            clearCmd.CommandText = "UPDATE preferred_languages SET is_default = 0;";
            await clearCmd.ExecuteNonQueryAsync();

            if (code != null)
            {
                using var setCmd = connection.CreateCommand();
                setCmd.CommandText = "UPDATE preferred_languages SET is_default = 1 WHERE code = @code;";
                setCmd.Parameters.AddWithValue("@code", code);
                await setCmd.ExecuteNonQueryAsync();
            }
            _cachedLanguages = null;
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    public async Task<PreferredLanguage?> GetDefaultAsync()
    {
        var cached = _cachedLanguages;
        if (cached != null)
        {
            // On a cache hit, this returns the first default in sort order, or null when none is
            // flagged.
            return cached.FirstOrDefault(l => l.IsDefault);
        }
        
        await using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT code, display_name, is_default, sort_order FROM preferred_languages WHERE is_default = 1 LIMIT 1;";

        await using var reader = await cmd.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            return ReadLanguage(reader);
        }

        return null;
    }

    public async Task UpdateSortOrderAsync(IReadOnlyList<string> orderedCodes)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            // Each code's list index becomes its sort_order, so ["de", "en"] gives de=0 and en=1.
            // Codes that are not listed keep their old value, and unknown codes update no rows.
            for (var i = 0; i < orderedCodes.Count; i++)
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "UPDATE preferred_languages SET sort_order = @sort_order WHERE code = @code;";
                cmd.Parameters.AddWithValue("@sort_order", i);
                cmd.Parameters.AddWithValue("@code", orderedCodes[i]);
                await cmd.ExecuteNonQueryAsync();
            }
            _cachedLanguages = null;
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    private static PreferredLanguage ReadLanguage(SqliteDataReader reader)
    {
        // The ordinals follow the column order of the SELECT statements above; any non-zero
        // is_default counts as true.
        return new PreferredLanguage
        {
            Code = reader.GetString(0),
            DisplayName = reader.GetString(1),
            IsDefault = reader.GetInt32(2) != 0,
            SortOrder = reader.GetInt32(3)
        };
    }

    public void Dispose()
    {
        _writeSemaphore.Dispose();
        // Release the pooled connection so the file handle is freed.
        using var release = new SqliteConnection(_connectionString);
        // The throwaway connection only identifies the pool by its connection string; ClearPool
        // closes that pool's idle connections.
        SqliteConnection.ClearPool(release);
    }
}
