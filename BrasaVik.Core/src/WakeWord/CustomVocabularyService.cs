/*
 * Keeps a SQLite table of recognition words with soft deletes and per-row update timestamps, and
 * mirrors its live rows in memory as an entry list and a case-insensitive word set. Every local
 * write takes one semaphore, runs inside a transaction, reloads the in-memory copies from the same
 * connection after commit, and raises VocabularyChanged after releasing the semaphore. Changes
 * whose source is "manual" are also queued in the pending change outbox within the same
 * transaction. The internal Try* methods apply remote upserts and deletes by comparing timestamps,
 * and they build sweep payloads, locating rows by a key derived from the word instead of a stored
 * id.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Sync;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// SQLite-backed store for custom vocabulary words. Thread-safe. Publishes local change events on add/remove
/// when signal is provided.
/// </summary>
public sealed class CustomVocabularyService : ICustomVocabularyService, IDisposable
{
    private readonly string _connectionString;
    private readonly ILogger<CustomVocabularyService> _logger;
    /// <summary>
    /// Falls back to NullLocalChangeSignal when none is passed, so outbox enqueues never receive
    /// null.
    /// </summary>
    private readonly ILocalChangeSignal _signal;
    /// <summary>
    /// Serializes every writer, including remote applies. Reads and cache loads for GetAllAsync and
    /// GetGrammarWordsAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    /// <summary>
    /// Set after the first successful schema setup so later connections skip it. It is not guarded
    /// by the semaphore, so two concurrent first opens can both run the idempotent schema script.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _cacheLoaded;
    /// <summary>
    /// Replaced as a whole list by LoadCacheAsync rather than mutated, so a list handed out by
    /// GetAllAsync reflects one snapshot of the table.
    /// </summary>
    private List<CustomVocabularyEntry> _cache = new();
    /// <summary>
    /// Swapped for a fresh set on every reload, which keeps callers holding the old set from seeing
    /// it change.
    /// </summary>
    private volatile HashSet<string> _grammarWordsCache = new(StringComparer.OrdinalIgnoreCase);
    private const string ManualSource = "manual";

    /// <inheritdoc />
    public event EventHandler? VocabularyChanged;

    /// <summary>Initializes a new instance using the specified data directory and logger.</summary>
    /// <param name="dataDirectory">Directory containing brasavik.db.</param>
    /// <param name="logger">Logger for diagnostics.</param>
    /// <param name="signal">Optional change signal; if null, uses NullLocalChangeSignal.</param>
    public CustomVocabularyService(string dataDirectory, ILogger<CustomVocabularyService> logger, ILocalChangeSignal? signal = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        // Creates the directory up front so SQLite can create brasavik.db inside it on first open.
        Directory.CreateDirectory(dataDirectory);
        _connectionString = $"Data Source={Path.Combine(dataDirectory, "brasavik.db")}";
        _logger = logger;
        _signal = signal ?? NullLocalChangeSignal.Instance;
    }

    /// <summary>
    /// Opens a new connection for each operation. The caller owns the connection and disposes it.
    /// The first open on this instance also creates or migrates the schema.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // SQLite foreign key enforcement is a per-connection setting, so it has to be switched on
        // for every connection opened here.
        using (var pragmaCmd = conn.CreateCommand())
        {
            pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
            await pragmaCmd.ExecuteNonQueryAsync();
        }

        await SqliteDatabasePragmas.ApplyAsync(conn);

        if (!_initialized)
        {
            _logger.LogDebug("Initializing CustomVocabularyService schema.");
            await EnsureSchemaAsync(conn);
            _initialized = true;
            _logger.LogInformation("CustomVocabularyService schema ready.");
        }

        return conn;
    }

    /// <summary>
    /// Order matters here: the table must exist before columns are added, and updated_at must exist
    /// before the backfill writes it.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // The unique NOCASE index on word is the conflict target that the ON CONFLICT(word)
        // upserts in AddAsync and AddBatchAsync depend on.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS custom_vocabulary (
                id          TEXT PRIMARY KEY,
                word        TEXT NOT NULL COLLATE NOCASE,
                source      TEXT NOT NULL DEFAULT 'manual',
                linked_app  TEXT,  -- references app_favorites(id), not enforced via FK
                created_at  TEXT NOT NULL DEFAULT (datetime('now'))
            );
            CREATE UNIQUE INDEX IF NOT EXISTS idx_vocab_word ON custom_vocabulary(word COLLATE NOCASE);
            """;
        await cmd.ExecuteNonQueryAsync();

        await MigrateAddColumnAsync(connection, "custom_vocabulary", "updated_at", "TEXT");
        await MigrateAddColumnAsync(connection, "custom_vocabulary", "deleted_at", "TEXT");
        // Gives rows that predate the updated_at column a timestamp, because the sync lookups
        // parse updated_at as a non-null string.
        await BackfillUpdatedAtAsync(connection);
        // The outbox table is created on this same connection so outbox enqueues can share the
        // vocabulary write transaction.
        await PendingChangeOutbox.EnsureSchemaAsync(connection);
    }

    /// <summary>
    /// Builds the upsert payload: the word, the favorite's entity key or null, and the timestamp in
    /// round-trip "O" format.
    /// </summary>
    private static string BuildWordPayload(string word, string? linkedAppEntityId, DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new { word, linkedApp = linkedAppEntityId, updatedAt = updatedAtUtc.ToString("O") });

    /// <summary>
    /// A delete payload carries only the timestamp. The word itself is identified by the outbox
    /// entity key.
    /// </summary>
    private static string BuildTombstonePayload(DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new { updatedAt = updatedAtUtc.ToString("O") });

    /// <summary>
    /// Adds a column for older databases. SQLite raises SqliteException when the column already
    /// exists, for example on every open after the first migration, and that exception is
    /// swallowed.
    /// </summary>
    private static async Task MigrateAddColumnAsync(SqliteConnection connection, string table, string column, string type)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            // Table, column and type are interpolated because DDL cannot take parameters. Only the
            // constant arguments in EnsureSchemaAsync reach this.
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException)
        {
        }
    }

    private static async Task BackfillUpdatedAtAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // Copies created_at into updated_at as a UTC "YYYY-MM-DDTHH:MM:SSZ" string, and only where
        // updated_at is still NULL, so rerunning it changes nothing.
        cmd.CommandText = """
            UPDATE custom_vocabulary
            SET updated_at = strftime('%Y-%m-%dT%H:%M:%SZ', created_at)
            WHERE updated_at IS NULL;
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Translates a local app_favorites id into the sync entity key built from the favorite's
    /// app_identifier. It yields null when no id is given, when the favorite is missing or
    /// soft-deleted, or when the query fails, for example if app_favorites does not exist.
    /// </summary>
    private static async Task<string?> ResolveFavoriteEntityIdAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string? linkedAppId)
    {
        if (linkedAppId is null)
        {
            return null;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            if (transaction is not null)
            {
                cmd.Transaction = transaction;
            }

            cmd.CommandText = "SELECT app_identifier FROM app_favorites WHERE id = @id AND deleted_at IS NULL;";
            cmd.Parameters.AddWithValue("@id", linkedAppId);
            // The pattern match also turns a NULL or non-string scalar into null.
            return await cmd.ExecuteScalarAsync() is string appIdentifier
                ? BrasaVik.Shared.Sync.SyncNaturalKey.ForAppFavorite(appIdentifier)
                : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CustomVocabularyEntry>> GetAllAsync()
    {
        // Always reloads from the database before returning, so the result reflects the table at
        // call time.
        using var conn = await OpenConnectionAsync();
        await LoadCacheAsync(conn);
        return _cache.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<int> AddAsync(string word, string source, string? linkedAppId = null)
    {
        // Words are stored trimmed and lowercased. For example, "  Hello " becomes "hello", and a
        // whitespace-only word returns 0 without touching the database.
        var trimmed = word.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(trimmed))
        {
            return 0;
        }

        int rows;
        // The semaphore is released in finally, so a failing insert or outbox write cannot leave
        // later writers blocked.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();

            var now = DateTime.UtcNow;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // The WHERE clause lets the conflict branch update only soft-deleted rows.
                // Re-adding a live word changes nothing and reports 0 rows, while re-adding a
                // deleted word revives it under its old id with the new source and link.
                cmd.CommandText = """
                    INSERT INTO custom_vocabulary (id, word, source, linked_app, updated_at)
                    VALUES (@id, @word, @source, @linked, @updatedAt)
                    ON CONFLICT(word) DO UPDATE SET
                        source = excluded.source,
                        linked_app = excluded.linked_app,
                        updated_at = excluded.updated_at,
                        deleted_at = NULL
                    WHERE custom_vocabulary.deleted_at IS NOT NULL;
                    """;
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("@word", trimmed);
                cmd.Parameters.AddWithValue("@source", source);
                // A null linked app is stored as SQL NULL.
                cmd.Parameters.AddWithValue("@linked", linkedAppId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@updatedAt", now.ToString("O"));
                rows = await cmd.ExecuteNonQueryAsync();
            }

            // Only "manual" words are queued for sync, and only when a row was inserted or
            // revived. The outbox entry commits or rolls back with the row.
            if (rows > 0 && string.Equals(source, ManualSource, StringComparison.Ordinal))
            {
                var appEntityId = await ResolveFavoriteEntityIdAsync(conn, transaction, linkedAppId);
                await PendingChangeOutbox.EnqueueAsync(
                    conn, transaction, "recognition_word",
                    BrasaVik.Shared.Sync.SyncNaturalKey.ForRecognitionWord(trimmed), "upsert",
                    BuildWordPayload(trimmed, appEntityId, now), _signal);
            }

            transaction.Commit();
            // Reloads from the same connection after commit, so readers see the write before
            // VocabularyChanged fires.
            await LoadCacheAsync(conn);

            if (rows > 0)
            {
                _logger.LogInformation("Added custom vocabulary word '{Word}' (source: {Source}).", trimmed, source);
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }

        // The event is raised outside the semaphore, so a handler can call back into this service
        // without deadlocking.
        if (rows > 0)
        {
            VocabularyChanged?.Invoke(this, EventArgs.Empty);
        }

        return rows;
    }

    /// <inheritdoc />
    public async Task<int> AddBatchAsync(string commaDelimitedWords, string source)
    {
        // Splits on commas and drops empty pieces and case-insensitive duplicates. For example,
        // "Foo, foo,,bar " yields ["foo", "bar"].
        var words = commaDelimitedWords
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(w => w.Trim().ToLowerInvariant())
            .Where(w => !string.IsNullOrEmpty(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (words.Count == 0)
        {
            return 0;
        }

        var totalAdded = 0;
        var isManual = string.Equals(source, ManualSource, StringComparison.Ordinal);

        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();

            // One timestamp covers the whole batch, so every word written here shares the same
            // updated_at and payload time.
            var now = DateTime.UtcNow;
            foreach (var w in words)
            {
                int rows;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // Works like the single-word upsert, but sets no linked_app. A revived row
                    // keeps whatever linked_app it already had, and the outbox payload sends a
                    // null link.
                    cmd.CommandText = """
                        INSERT INTO custom_vocabulary (id, word, source, updated_at)
                        VALUES (@id, @word, @source, @updatedAt)
                        ON CONFLICT(word) DO UPDATE SET
                            source = excluded.source,
                            updated_at = excluded.updated_at,
                            deleted_at = NULL
                        WHERE custom_vocabulary.deleted_at IS NOT NULL;
                        """;
                    cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                    cmd.Parameters.AddWithValue("@word", w);
                    cmd.Parameters.AddWithValue("@source", source);
                    cmd.Parameters.AddWithValue("@updatedAt", now.ToString("O"));
                    rows = await cmd.ExecuteNonQueryAsync();
                }

                // The count includes revived rows and excludes words that were already live.
                totalAdded += rows;
                if (rows > 0 && isManual)
                {
                    await PendingChangeOutbox.EnqueueAsync(
                        conn, transaction, "recognition_word",
                        BrasaVik.Shared.Sync.SyncNaturalKey.ForRecognitionWord(w), "upsert",
                        BuildWordPayload(w, null, now), _signal);
                }
            }

            // All words and their outbox entries commit together. An exception before this point
            // rolls back the whole batch when the transaction is disposed.
            transaction.Commit();
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        if (totalAdded > 0)
        {
            _logger.LogInformation("Added {Count} custom vocabulary words (source: {Source}).", totalAdded, source);
            VocabularyChanged?.Invoke(this, EventArgs.Empty);
        }

        return totalAdded;
    }

    /// <inheritdoc />
    public async Task RemoveAsync(string id)
    {
        // Removal is a soft delete: deleted_at and updated_at are stamped so the row can still be
        // matched by sync lookups afterward.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();

            var now = DateTime.UtcNow;

            // The word and source are read before the update because the tombstone's entity key
            // comes from the word, and only manual words are queued.
            string? word = null;
            string? source = null;
            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT word, source FROM custom_vocabulary WHERE id = @id AND deleted_at IS NULL;";
                readCmd.Parameters.AddWithValue("@id", id);
                await using var reader = await readCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    word = reader.GetString(0);
                    source = reader.GetString(1);
                }
            }

            // Matches only live rows, so removing an unknown or already-deleted id writes nothing
            // and queues no tombstone.
            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = """
                    UPDATE custom_vocabulary SET deleted_at = @now, updated_at = @now
                    WHERE id = @id AND deleted_at IS NULL;
                    """;
                readCmd.Parameters.AddWithValue("@id", id);
                readCmd.Parameters.AddWithValue("@now", now.ToString("O"));
                await readCmd.ExecuteNonQueryAsync();
            }

            if (word is not null && string.Equals(source, ManualSource, StringComparison.Ordinal))
            {
                await PendingChangeOutbox.EnqueueAsync(
                    conn, transaction, "recognition_word",
                    BrasaVik.Shared.Sync.SyncNaturalKey.ForRecognitionWord(word), "delete",
                    BuildTombstonePayload(now), _signal);
            }

            transaction.Commit();
            _logger.LogInformation("Removed custom vocabulary entry {Id}.", id);
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        // Raised after every call that did not throw, including ones where no row matched.
        VocabularyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> GetGrammarWordsAsync()
    {
        // Loads the set only on the first call. Later calls return the in-memory set, which stays
        // current because each successful write reloads it.
        if (!_cacheLoaded)
        {
            try
            {
                using var conn = await OpenConnectionAsync();
                await LoadCacheAsync(conn);
            }
            catch (Exception ex)
            {
                // A load failure is logged and not rethrown. The caller gets the current set,
                // which is empty if nothing has loaded yet, and the next call tries again.
                _logger.LogWarning(ex, "Failed to load vocabulary for grammar words");
            }
        }
        return _grammarWordsCache;
    }

    /// <summary>Returns the cached word count (non-deleted).</summary>
    public int GetWordCount() => _cache.Count;

    /// <summary>
    /// Reads every live row ordered by word and rebuilds both caches from the result. It is called
    /// after commits, outside the transaction.
    /// </summary>
    private async Task LoadCacheAsync(SqliteConnection conn)
    {
        var result = new List<CustomVocabularyEntry>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT id, word, source, linked_app, created_at FROM custom_vocabulary
                WHERE deleted_at IS NULL ORDER BY word;
                """;
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(new CustomVocabularyEntry(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    DateTime.Parse(reader.GetString(4))));
            }
        }

        // The list and set are assigned one after the other without a lock, so a concurrent reader
        // can briefly see a new list with the old set.
        _cache = result;
        _grammarWordsCache = new HashSet<string>(result.Select(r => r.Word), StringComparer.OrdinalIgnoreCase);
        // Marked only after both caches are assigned, so GetGrammarWordsAsync stops loading only
        // once a full load has finished.
        _cacheLoaded = true;
    }

    /// <summary>Releases managed resources.</summary>
    public void Dispose()
    {
        _writeSemaphore.Dispose();
    }

    /// <summary>
    /// Applies a remote upsert with last-writer-wins on updated_at. The local row, live or deleted,
    /// is overwritten unless its timestamp is strictly newer. For example, a local row at T+5s
    /// beats a remote change at T and the method returns false, while equal timestamps let the
    /// remote change win.
    /// </summary>
    internal async Task<bool> TryApplyRemoteWordAsync(string word, string? linkedApp, DateTime remoteUpdatedAtUtc)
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
                // Looks up by word without a deleted_at filter, so a remote upsert can revive a
                // locally deleted word.
                readCmd.CommandText = "SELECT id, updated_at FROM custom_vocabulary WHERE word = @word COLLATE NOCASE;";
                readCmd.Parameters.AddWithValue("@word", word);
                await using var reader = await readCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    id = reader.GetString(0);
                    localUpdatedAt = DateTime.Parse(reader.GetString(1)).ToUniversalTime();
                }
                else
                {
                    id = null;
                    localUpdatedAt = null;
                }
            }

            // Returning here disposes the uncommitted transaction. Nothing has been written by
            // this point, and the finally block still releases the semaphore.
            if (localUpdatedAt.HasValue && localUpdatedAt.Value > remoteUpdatedAtUtc)
            {
                return false;
            }

            // Throws when the linked favorite has not been synced locally. The whole apply then
            // fails uncommitted and no event fires.
            var localFavoriteId = await ResolveLocalFavoriteIdAsync(conn, transaction, linkedApp);

            using (var readCmd = conn.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // A remote write marks the row "manual" but queues no outbox entry, so an applied
                // remote change is not sent out again from here.
                if (id is not null)
                {
                    readCmd.CommandText = """
                        UPDATE custom_vocabulary
                        SET source = 'manual', linked_app = @linked, updated_at = @updatedAt, deleted_at = NULL
                        WHERE id = @id;
                        """;
                    readCmd.Parameters.AddWithValue("@id", id);
                }
                else
                {
                    readCmd.CommandText = """
                        INSERT INTO custom_vocabulary (id, word, source, linked_app, updated_at)
                        VALUES (@id, @word, 'manual', @linked, @updatedAt);
                        """;
                    readCmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                    readCmd.Parameters.AddWithValue("@word", word);
                }

                readCmd.Parameters.AddWithValue("@linked", localFavoriteId ?? (object)DBNull.Value);
                // Stores the remote timestamp, not the local clock, so a later comparison against
                // the same remote change finds equal times.
                readCmd.Parameters.AddWithValue("@updatedAt", remoteUpdatedAtUtc.ToString("O"));
                await readCmd.ExecuteNonQueryAsync();
            }

            transaction.Commit();
            await LoadCacheAsync(conn);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        VocabularyChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Applies a remote delete when a row with the matching derived key exists and its local
    /// timestamp is not strictly newer. An already-deleted row is re-stamped with the remote time.
    /// An unknown key returns false.
    /// </summary>
    internal async Task<bool> TryApplyRemoteWordDeleteAsync(string entityId, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            using var conn = await OpenConnectionAsync();
            using var transaction = conn.BeginTransaction();

            // The derived-key scan runs inside the write transaction, so the row it finds cannot
            // change before the update below.
            var row = await FindWordByDerivedIdAsync(conn, transaction, entityId);
            if (row is null || row.Value.UpdatedAt > remoteUpdatedAtUtc)
            {
                return false;
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE custom_vocabulary SET deleted_at = @now, updated_at = @now WHERE id = @id;";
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

        VocabularyChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Rebuilds the upsert payload for a live word from the database, returning null when the key
    /// matches no row or only a deleted one.
    /// </summary>
    internal async Task<string?> TryBuildWordSweepPayloadAsync(string entityId)
    {
        using var conn = await OpenConnectionAsync();
        var row = await FindWordByDerivedIdAsync(conn, null, entityId);
        if (row is null || row.Value.IsDeleted)
        {
            return null;
        }

        // The stored linked_app is a local favorite id, so it is translated back into the
        // favorite's entity key for the payload.
        var linkedAppEntity = await ResolveFavoriteEntityIdAsync(conn, null, row.Value.LinkedApp);
        return BuildWordPayload(row.Value.Word, linkedAppEntity, row.Value.UpdatedAt);
    }

    /// <summary>
    /// Returns the updated_at of the row matching the key whether or not that row is deleted, or
    /// null when no row matches.
    /// </summary>
    internal async Task<DateTime?> TryResolveWordTombstoneUpdatedAtAsync(string entityId)
    {
        using var conn = await OpenConnectionAsync();
        var row = await FindWordByDerivedIdAsync(conn, null, entityId);
        return row?.UpdatedAt;
    }

    /// <summary>
    /// Snapshot of one vocabulary row for the sync paths. The timestamp is already converted to
    /// UTC, and IsDeleted reflects a non-null deleted_at.
    /// </summary>
    private readonly record struct WordRow(string Id, string Word, string? LinkedApp, DateTime UpdatedAt, bool IsDeleted);

    /// <summary>
    /// Entity keys are derived from words rather than stored, so this scans every row, live and
    /// deleted, and computes the key for each. It returns the first match, and the cost grows
    /// linearly with the table size.
    /// </summary>
    private static async Task<WordRow?> FindWordByDerivedIdAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string entityId)
    {
        using var cmd = connection.CreateCommand();
        if (transaction is not null)
        {
            cmd.Transaction = transaction;
        }

        cmd.CommandText = "SELECT id, word, linked_app, updated_at, deleted_at FROM custom_vocabulary;";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var word = reader.GetString(1);
            // The key is computed from the stored lowercase word, so it matches only if the remote
            // side derives keys from the same form of the word.
            if (BrasaVik.Shared.Sync.SyncNaturalKey.ForRecognitionWord(word) != entityId)
            {
                continue;
            }

            return new WordRow(
                reader.GetString(0),
                word,
                reader.IsDBNull(2) ? null : reader.GetString(2),
                DateTime.Parse(reader.GetString(3)).ToUniversalTime(),
                IsDeleted: !reader.IsDBNull(4));
        }

        return null;
    }

    /// <summary>
    /// Reverse of ResolveFavoriteEntityIdAsync: it finds the local favorite whose app_identifier
    /// derives the given entity key by scanning all favorites. A null key gives null, and a
    /// soft-deleted favorite gives null so the word is stored without a link.
    /// </summary>
    private static async Task<string?> ResolveLocalFavoriteIdAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string? linkedAppEntityId)
    {
        if (linkedAppEntityId is null)
        {
            return null;
        }

        List<(string Id, string AppIdentifier, bool IsDeleted)> rows;
        try
        {
            using var cmd = connection.CreateCommand();
            // Assigning null is allowed here and leaves the command outside any transaction.
            cmd.Transaction = transaction;
            cmd.CommandText = "SELECT id, app_identifier, deleted_at FROM app_favorites;";
            rows = new List<(string Id, string AppIdentifier, bool IsDeleted)>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add((reader.GetString(0), reader.GetString(1), !reader.IsDBNull(2)));
            }
        }
        catch (SqliteException)
        {
            // A failed favorites query, such as a missing app_favorites table, is treated as
            // having no favorites, which leads to the exception below for any non-null key.
            rows = new List<(string Id, string AppIdentifier, bool IsDeleted)>();
        }

        foreach (var (id, appIdentifier, isDeleted) in rows)
        {
            if (BrasaVik.Shared.Sync.SyncNaturalKey.ForAppFavorite(appIdentifier) != linkedAppEntityId)
            {
                continue;
            }

            return isDeleted ? null : id;
        }

        // No favorite matches the key, so the apply is aborted instead of storing a dangling link.
        throw new InvalidOperationException(
            $"recognition_word references app_favorite '{linkedAppEntityId}' which has not synced to this device yet");
    }
}
