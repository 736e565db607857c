/*
 * Keeps a user's app favorites, each with a display name and aliases, in a SQLite table, and
 * mirrors every local change into a pending-change outbox for sync. Each public write runs under
 * one semaphore and one transaction, so the row change and its outbox entry commit together. After
 * that it reloads an in-memory list and a lowercase word set for speech grammar, then raises
 * FavoritesChanged outside the lock. The internal Try methods apply remote changes by comparing
 * updated_at timestamps: a strictly newer local row wins, and a tie goes to the remote side. They
 * never enqueue outbox entries, so remote changes are not sent back. Rows are never physically
 * deleted; removal sets deleted_at, leaving a tombstone.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Sync;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// SQLite-backed implementation of <see cref="IAppFavoritesService"/>.
/// Persists favorites in the same database file as recordings.
/// </summary>
public sealed class AppFavoritesService : IAppFavoritesService, IDisposable
{
    /// <summary>
    /// Favorites share the database file brasavik.db in the data directory with other stores. The
    /// schema and pending-change outbox live alongside them.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<AppFavoritesService> _logger;
    private readonly ILocalChangeSignal _signal;
    /// <summary>
    /// Serializes writers within this instance only. Reads in GetAllAsync, GetGrammarWordsAsync and
    /// the sweep and tombstone lookups do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    /// <summary>
    /// Set after the first schema pass, so later connections skip it. It is not locked, so two
    /// first callers may both run the schema, and every schema step tolerates a repeated run.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Becomes true after any successful LoadCacheAsync, including the reload at the end of each
    /// write, and lets GetGrammarWordsAsync skip the database.
    /// </summary>
    private volatile bool _cacheLoaded;

    /// <summary>
    /// Replaced as a whole list on each load, never edited in place, so a read-only view handed out
    /// earlier keeps showing the older list.
    /// </summary>
    private List<AppFavorite> _cache = [];
    /// <summary>
    /// Swapped for a freshly built set by RebuildGrammarWords. The volatile write lets readers on
    /// other threads see either the old set or the new one, never a half-built set.
    /// </summary>
    private volatile HashSet<string> _grammarWordsCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised after the semaphore is released, so handlers may call back into write methods without
    /// deadlocking.
    /// </summary>
    public event EventHandler? FavoritesChanged;

    public AppFavoritesService(string dataDirectory, ILogger<AppFavoritesService> logger, ILocalChangeSignal? signal = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        Directory.CreateDirectory(dataDirectory);
        // All connections are opened fresh from this string. The caller of OpenConnectionAsync
        // owns each one and disposes it.
        _connectionString = $"Data Source={Path.Combine(dataDirectory, "brasavik.db")}";
        _logger = logger;
        // Without a signal, outbox entries are still written, but no one is notified of them.
        _signal = signal ?? NullLocalChangeSignal.Instance;
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Enable foreign key constraints
        using var pragmaCmd = conn.CreateCommand();
        pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
        await pragmaCmd.ExecuteNonQueryAsync();
        await SqliteDatabasePragmas.ApplyAsync(conn);

        if (!_initialized)
        {
            _logger.LogDebug("Initializing AppFavoritesService schema.");
            await EnsureSchemaAsync(conn);
            _initialized = true;
            _logger.LogInformation("AppFavoritesService schema ready.");
        }
        return conn;
    }

    /// <summary>
    /// The order matters: the table must exist before columns are added, and updated_at must exist
    /// before the backfill fills it. The outbox tables are created last, on the same connection.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS app_favorites (
                id              TEXT PRIMARY KEY,
                app_identifier  TEXT NOT NULL,
                display_name    TEXT NOT NULL,
                aliases         TEXT NOT NULL DEFAULT '[]',
                icon_data       BLOB,
                created_at      TEXT NOT NULL DEFAULT (datetime('now'))
            );
            CREATE UNIQUE INDEX IF NOT EXISTS idx_fav_identifier ON app_favorites(app_identifier);
            """;
        await cmd.ExecuteNonQueryAsync();
        await MigrateAddColumnAsync(connection, "app_favorites", "updated_at", "TEXT");
        await MigrateAddColumnAsync(connection, "app_favorites", "deleted_at", "TEXT");
        await BackfillUpdatedAtAsync(connection);
        await PendingChangeOutbox.EnsureSchemaAsync(connection);
    }

    /// <summary>
    /// Aliases are serialized twice, so the payload carries them as a JSON string that holds an
    /// array. For example, ["code"] becomes "Aliases":"[\"code\"]". UpdatedAt uses round-trip "O"
    /// format, so the receiver can parse it back exactly.
    /// </summary>
    private static string BuildFavoritePayload(string appIdentifier, string displayName, List<string> aliases, DateTime updatedAtUtc)
    {
        return JsonSerializer.Serialize(new
        {
            AppIdentifier = appIdentifier,
            DisplayName = displayName,
            Aliases = JsonSerializer.Serialize(aliases),
            UpdatedAt = updatedAtUtc.ToString("O")
        });
    }

    /// <summary>
    /// A tombstone carries only the deletion time. The entity is identified by the natural key
    /// passed to the outbox.
    /// </summary>
    private static string BuildTombstonePayload(DateTime updatedAtUtc)
    {
        return JsonSerializer.Serialize(new { UpdatedAt = updatedAtUtc.ToString("O") });
    }

    /// <summary>
    /// Table, column and type are placed directly in the SQL text, so only fixed names from
    /// EnsureSchemaAsync are passed here. Any SqliteException is treated as "column already exists"
    /// and swallowed.
    /// </summary>
    private static async Task MigrateAddColumnAsync(SqliteConnection connection, string table, string column, string type)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException)
        {
            // Column already exists
        }
    }

    /// <summary>
    /// Gives rows from before the updated_at column a timestamp, so sync comparisons can parse one.
    /// A created_at of "YYYY-MM-DD HH:MM:SS" becomes "YYYY-MM-DDTHH:MM:SSZ". Rows that already have
    /// a value are left alone, so repeated runs change nothing.
    /// </summary>
    private static async Task BackfillUpdatedAtAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            UPDATE app_favorites
            SET updated_at = strftime('%Y-%m-%dT%H:%M:%SZ', created_at)
            WHERE updated_at IS NULL;
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Always re-reads from the database rather than trusting the cache, and refreshes the grammar
    /// words as a side effect.
    /// </summary>
    public async Task<IReadOnlyList<AppFavorite>> GetAllAsync()
    {
        using var conn = await OpenConnectionAsync();
        await LoadCacheAsync(conn);
        return _cache.AsReadOnly();
    }

    public async Task AddAsync(string appIdentifier, string displayName, List<string>? aliases = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appIdentifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();
            var now = DateTime.UtcNow;
            // A null aliases argument is stored as "[]", never as NULL, which keeps the NOT NULL
            // column and the deserializer in LoadCacheAsync happy.
            var aliasList = aliases ?? [];

            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            // The upsert only takes effect for a tombstoned row, reviving it with the new values.
            // If a live row already has this app identifier, nothing changes and zero rows are
            // reported. A new row gets a fresh GUID id, while a revived row keeps its old id.
            cmd.CommandText = """
                INSERT INTO app_favorites (id, app_identifier, display_name, aliases, updated_at)
                VALUES (@id, @appId, @name, @aliases, @updatedAt)
                ON CONFLICT(app_identifier) DO UPDATE SET
                    display_name = excluded.display_name,
                    aliases = excluded.aliases,
                    updated_at = excluded.updated_at,
                    deleted_at = NULL
                WHERE app_favorites.deleted_at IS NOT NULL;
                """;
            cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("@appId", appIdentifier);
            cmd.Parameters.AddWithValue("@name", displayName);
            cmd.Parameters.AddWithValue("@updatedAt", now.ToString("O"));
            cmd.Parameters.AddWithValue("@aliases", JsonSerializer.Serialize(aliasList));
            var rows = await cmd.ExecuteNonQueryAsync();
            // Only an actual write is sent to sync. A duplicate add of a live favorite enqueues
            // nothing, yet still logs, reloads and raises the event below.
            if (rows > 0)
            {
                // Passing the transaction puts the outbox entry in the same commit as the row. If
                // the commit fails, neither is kept.
                await PendingChangeOutbox.EnqueueAsync(
                    conn,
                    transaction,
                    "app_favorite",
                    SyncNaturalKey.ForAppFavorite(appIdentifier),
                    "upsert",
                    BuildFavoritePayload(appIdentifier, displayName, aliasList, now),
                    _signal);
            }
            transaction.Commit();
            _logger.LogInformation("Added app favorite '{DisplayName}' ({AppIdentifier}).", displayName, appIdentifier);
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddBatchAsync(IReadOnlyList<(string AppIdentifier, string DisplayName)> apps)
    {
        // An empty batch returns before touching the database and raises no event.
        if (apps.Count == 0) return;

        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            // Disposing the transaction without a commit rolls it back, so an exception on any
            // item discards every insert and outbox entry in the batch.
            using var txn = conn.BeginTransaction(); // Write atomicity

            // All items share one timestamp, so every revived or inserted row in the batch gets
            // the same updated_at.
            var now = DateTime.UtcNow;
            foreach (var (appIdentifier, displayName) in apps)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = txn;
                cmd.CommandText = """
                    INSERT INTO app_favorites (id, app_identifier, display_name, aliases, updated_at)
                    VALUES (@id, @appId, @name, @aliases, @updatedAt)
                    ON CONFLICT(app_identifier) DO UPDATE SET
                        display_name = excluded.display_name,
                        aliases = excluded.aliases,
                        updated_at = excluded.updated_at,
                        deleted_at = NULL
                    WHERE app_favorites.deleted_at IS NOT NULL;
                    """;
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("@appId", appIdentifier);
                cmd.Parameters.AddWithValue("@name", displayName);
                cmd.Parameters.AddWithValue("@updatedAt", now.ToString("O"));
                // Batch items carry no aliases, so reviving a tombstoned favorite here resets its
                // aliases to an empty list. A repeated identifier in the same batch hits the
                // now-live row and is skipped.
                cmd.Parameters.AddWithValue("@aliases", JsonSerializer.Serialize(Array.Empty<string>()));
                var writeRows = await cmd.ExecuteNonQueryAsync();
                if (writeRows > 0)
                {
                    await PendingChangeOutbox.EnqueueAsync(
                        conn,
                        txn,
                        "app_favorite",
                        SyncNaturalKey.ForAppFavorite(appIdentifier),
                        "upsert",
                        BuildFavoritePayload(appIdentifier, displayName, [], now),
                        _signal);
                }
            }

            txn.Commit();
            // Logs the number requested, not the number of rows written, so skipped duplicates are
            // counted too.
            _logger.LogInformation("Batch added {Count} app favorites.", apps.Count);
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This is a soft delete: the row stays as a tombstone with deleted_at and updated_at both set
    /// to now, so sync can compare it against remote edits.
    /// </summary>
    public async Task RemoveAsync(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();
            var now = DateTime.UtcNow;

            string? appIdentifier;

            // The app identifier is read before the update because the outbox key is derived from
            // it, not from the row id. The read skips tombstones, so an unknown or already removed
            // id leaves it null.
            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT app_identifier FROM app_favorites WHERE id = @id AND deleted_at IS NULL;";
                readCmd.Parameters.AddWithValue("@id", id);
                appIdentifier = await readCmd.ExecuteScalarAsync() as string;
            }

            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = """
                    UPDATE app_favorites SET deleted_at = @now, updated_at = @now
                    WHERE id = @id AND deleted_at IS NULL;
                    """;
                readCmd.Parameters.AddWithValue("@id", id);
                readCmd.Parameters.AddWithValue("@now", now.ToString("O"));
                await readCmd.ExecuteNonQueryAsync();
            }

            // When the id matched no live row, the UPDATE touched nothing and no tombstone is
            // enqueued. The method still logs, reloads and raises FavoritesChanged.
            if (appIdentifier is not null)
            {
                await PendingChangeOutbox.EnqueueAsync(
                    conn,
                    transaction,
                    "app_favorite",
                    SyncNaturalKey.ForAppFavorite(appIdentifier),
                    "delete",
                    BuildTombstonePayload(now),
                    _signal);
            }

            transaction.Commit();
            _logger.LogInformation("Removed app favorite {Id}.", id);
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task UpdateAliasesAsync(string id, List<string> aliases)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(aliases);

        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();
            var now = DateTime.UtcNow;

            string? appIdentifier;
            string? displayName;

            // Read current row to get app_identifier and display_name for sync payload
            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // This read skips tombstoned rows. For an unknown or deleted id both values stay
                // null, the UPDATE touches nothing, and nothing is enqueued.
                readCmd.CommandText = "SELECT app_identifier, display_name FROM app_favorites WHERE id = @id AND deleted_at IS NULL;";
                readCmd.Parameters.AddWithValue("@id", id);
                await using var reader = await readCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    appIdentifier = reader.GetString(0);
                    displayName = reader.GetString(1);
                }
                else
                {
                    appIdentifier = null;
                    displayName = null;
                }
            }

            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // The list is stored as given, with no trimming or removal of duplicates. An empty
                // list clears every alias.
                readCmd.CommandText = "UPDATE app_favorites SET aliases = @aliases, updated_at = @updatedAt WHERE id = @id AND deleted_at IS NULL;";
                readCmd.Parameters.AddWithValue("@id", id);
                readCmd.Parameters.AddWithValue("@updatedAt", now.ToString("O"));
                readCmd.Parameters.AddWithValue("@aliases", JsonSerializer.Serialize(aliases));
                await readCmd.ExecuteNonQueryAsync();
            }

            if (appIdentifier is not null && displayName is not null)
            {
                await PendingChangeOutbox.EnqueueAsync(
                    conn,
                    transaction,
                    "app_favorite",
                    SyncNaturalKey.ForAppFavorite(appIdentifier),
                    "upsert",
                    BuildFavoritePayload(appIdentifier, displayName, aliases, now),
                    _signal);
            }

            transaction.Commit();
            _logger.LogInformation("Updated aliases for app favorite {Id}.", id);
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<IReadOnlySet<string>> GetGrammarWordsAsync()
    {
        // Once the cache is loaded, this returns the last built set without touching the database. On a
        // load failure it logs a warning and returns the previous, possibly empty, set instead of
        // throwing.
        if (!_cacheLoaded)
        {
            try
            {
                using var conn = await OpenConnectionAsync();
                await LoadCacheAsync(conn);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load favorites for grammar words");
            }
        }
        return _grammarWordsCache;
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private async Task LoadCacheAsync(SqliteConnection conn)
    {
        var result = new List<AppFavorite>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, app_identifier, display_name, aliases, icon_data, created_at
            FROM app_favorites
            WHERE deleted_at IS NULL
            ORDER BY display_name;
            """;
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var aliases = JsonSerializer.Deserialize<List<string>>(reader.GetString(3)) ?? [];
            byte[]? icon = reader.IsDBNull(4) ? null : (byte[])reader[4];
            result.Add(new AppFavorite(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                aliases,
                icon,
                DateTime.Parse(reader.GetString(5))));
        }

        // The flag is set only after both the list and the word set are rebuilt, so a reader that
        // sees it true also sees the new word set.
        _cache = result;
        RebuildGrammarWords();
        _cacheLoaded = true;
    }

    /// <summary>
    /// Words come from splitting on single spaces only, so tabs and punctuation stay inside words.
    /// For example, "Visual Studio Code" with alias "vs code" yields {visual, studio, code, vs}.
    /// Because the set ignores case, "Code" and "code" count once.
    /// </summary>
    private void RebuildGrammarWords()
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fav in _cache)
        {
            foreach (var word in fav.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                words.Add(word.ToLowerInvariant());
            foreach (var alias in fav.Aliases)
                foreach (var word in alias.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    words.Add(word.ToLowerInvariant());
        }
        _grammarWordsCache = words;
    }

    /// <summary>
    /// Only the semaphore needs disposal, since connections are opened and disposed per call.
    /// </summary>
    public void Dispose() => _writeSemaphore.Dispose();

    // Internal hooks used by the sync package to apply remote changes to the local app-favorite store.

    internal async Task<bool> TryApplyRemoteFavoriteAsync(string appIdentifier, string displayName, List<string> aliases, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();

            string? id;
            DateTime? localUpdatedAt;

            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // This lookup includes tombstones, so a local deletion newer than the remote edit
                // blocks the favorite from coming back. An older one is revived by the UPDATE
                // below.
                readCmd.CommandText = "SELECT id, updated_at FROM app_favorites WHERE app_identifier = @appId;";
                readCmd.Parameters.AddWithValue("@appId", appIdentifier);
                await using var reader = await readCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    id = reader.GetString(0);
                    // The stored "O" string ends in Z, so Parse returns local time;
                    // ToUniversalTime converts it back for a like-for-like comparison.
                    localUpdatedAt = DateTime.Parse(reader.GetString(1)).ToUniversalTime();
                }
                else
                {
                    id = null;
                    localUpdatedAt = null;
                }
            }

            if (localUpdatedAt is { } local && local > remoteUpdatedAtUtc)
            {
                // Returning inside the try disposes the transaction uncommitted, releases the
                // semaphore and skips the event.
                return false;
            }

            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            if (id is null)
            {
                cmd.CommandText = """
                    INSERT INTO app_favorites (id, app_identifier, display_name, aliases, updated_at)
                    VALUES (@id, @appId, @name, @aliases, @updatedAt);
                    """;
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("@appId", appIdentifier);
            }
            else
            {
                cmd.CommandText = """
                    UPDATE app_favorites
                    SET display_name = @name, aliases = @aliases, updated_at = @updatedAt, deleted_at = NULL
                    WHERE id = @id;
                    """;
                cmd.Parameters.AddWithValue("@id", id);
            }

            cmd.Parameters.AddWithValue("@name", displayName);
            cmd.Parameters.AddWithValue("@aliases", JsonSerializer.Serialize(aliases));
            // The row takes the remote timestamp rather than now, so both sides hold the same
            // updated_at and a later comparison treats them as equal.
            cmd.Parameters.AddWithValue("@updatedAt", remoteUpdatedAtUtc.ToString("O"));
            // Unlike the local writes, no outbox entry is enqueued, so the applied change is not
            // sent back out as a new local edit.
            await cmd.ExecuteNonQueryAsync();

            transaction.Commit();
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// A remote delete with no matching local row returns false rather than creating a tombstone. A
    /// matching row that is already deleted is deleted again with the remote time, unless its own
    /// time is newer.
    /// </summary>
    internal async Task<bool> TryApplyRemoteFavoriteDeleteAsync(string entityId, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();

            var row = await FindFavoriteByDerivedIdAsync(conn, transaction, entityId);
            if (row is null || row.Value.UpdatedAt > remoteUpdatedAtUtc)
            {
                return false;
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // deleted_at and updated_at both take the remote time, so this tombstone later
                // compares equal to the one that caused it.
                cmd.CommandText = "UPDATE app_favorites SET deleted_at = @now, updated_at = @now WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", row.Value.Id);
                cmd.Parameters.AddWithValue("@now", remoteUpdatedAtUtc.ToString("O"));
                await cmd.ExecuteNonQueryAsync();
            }

            transaction.Commit();
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }
        FavoritesChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Rebuilds an upsert payload from the stored row, with no lock or transaction. It returns null
    /// for a missing or tombstoned favorite, so only live rows yield a payload. The payload carries
    /// the stored updated_at, not the current time.
    /// </summary>
    internal async Task<string?> TryBuildFavoriteSweepPayloadAsync(string entityId)
    {
        using var conn = await OpenConnectionAsync();
        var row = await FindFavoriteByDerivedIdAsync(conn, null, entityId);
        if (row is null || row.Value.IsDeleted)
        {
            return null;
        }

        return BuildFavoritePayload(row.Value.AppIdentifier, row.Value.DisplayName, row.Value.Aliases, row.Value.UpdatedAt);
    }

    /// <summary>
    /// Returns updated_at for a row whether it is live or deleted, and null only when no row's
    /// derived key matches.
    /// </summary>
    internal async Task<DateTime?> TryResolveFavoriteTombstoneUpdatedAtAsync(string entityId)
    {
        using var conn = await OpenConnectionAsync();
        var row = await FindFavoriteByDerivedIdAsync(conn, null, entityId);
        return row?.UpdatedAt;
    }

    /// <summary>
    /// The sync key is computed in code from app_identifier and is not stored. Matching it
    /// therefore means reading every row, tombstones included, and deriving each key in turn. The
    /// first match wins. The cost grows with the size of the table.
    /// </summary>
    private static async Task<FavoriteRow?> FindFavoriteByDerivedIdAsync(SqliteConnection connection, SqliteTransaction? transaction, string entityId)
    {
        using var cmd = connection.CreateCommand();
        if (transaction is not null)
        {
            // When a transaction is open on the connection, Microsoft.Data.Sqlite requires each
            // command to be enrolled in it, so callers inside a transaction must pass it.
            cmd.Transaction = transaction;
        }

        cmd.CommandText = "SELECT id, app_identifier, display_name, aliases, updated_at, deleted_at FROM app_favorites;";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var appIdentifier = reader.GetString(1);
            if (SyncNaturalKey.ForAppFavorite(appIdentifier) != entityId)
            {
                continue;
            }

            var aliases = JsonSerializer.Deserialize<List<string>>(reader.GetString(3)) ?? [];
            return new FavoriteRow(
                reader.GetString(0),
                appIdentifier,
                reader.GetString(2),
                aliases,
                DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
                !reader.IsDBNull(5));
        }

        return null;
    }

    /// <summary>
    /// A snapshot of one row, including tombstones, for the sync hooks. UpdatedAt is normalized to
    /// UTC, and IsDeleted is true when deleted_at is not NULL.
    /// </summary>
    private readonly record struct FavoriteRow(
        string Id,
        string AppIdentifier,
        string DisplayName,
        List<string> Aliases,
        DateTime UpdatedAt,
        bool IsDeleted);
}
