using System.Text.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Sync;
using BrasaVik.Shared.Sync;
using Microsoft.Data.Sqlite;

namespace BrasaVik.Core.Settings;

/// <summary>
/// SQLite implementation of AI provider and model repository.
/// Uses Microsoft.Data.Sqlite for local storage.
/// </summary>
/// <remarks>
/// <para>Thread safety note: This repository uses SQLite WAL (Write-Ahead Logging) mode.</para>
/// <para>WAL mode requires exclusive access for writes. To prevent "database is locked" errors,
/// all write operations use an application-level semaphore to serialize access.</para>
/// </remarks>
public sealed class SqliteAiProviderRepository : IDisposable
{
    /// <summary>
    /// Every method builds a fresh SqliteConnection from this string, so no connection is shared
    /// between calls or threads.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Handed to every PendingChangeOutbox.EnqueueAsync call. When the constructors get null, it
    /// falls back to NullLocalChangeSignal.Instance, so it is never null.
    /// </summary>
    private readonly ILocalChangeSignal _signal;

    // Fires after a sync-driven write commits.
    public event EventHandler? RemoteChangeApplied;
    /// <summary>
    /// Volatile so that the unlocked first check in OpenConnectionAsync sees a true written by
    /// another thread. Once it is true, schema setup is skipped for the life of this instance.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Count 1: only one local or remote write transaction is in flight per instance. Read methods
    /// do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    /// <summary>
    /// Separate from the write semaphore so that first-time schema setup can run while a write is
    /// already holding _writeSemaphore. Write methods call OpenConnectionAsync after taking that
    /// semaphore.
    /// </summary>
    private readonly SemaphoreSlim _initSemaphore = new(1, 1);

    /// <summary>
    /// Places the database under the user's roaming application-data folder, in a "BrasaVik"
    /// subfolder, so the path is fixed per user. Nothing is opened here; the file is created on the
    /// first OpenConnectionAsync.
    /// </summary>
    public SqliteAiProviderRepository(ILocalChangeSignal? signal = null)
    {
        // Callers may omit the signal, and outbox enqueues still receive a non-null instance.
        _signal = signal ?? NullLocalChangeSignal.Instance;
        var dbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVik",
            "brasavik.db");

        // GetDirectoryName can return null or empty for a root-only path. The guard keeps
        // CreateDirectory from being called with such a value.
        var dbDir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dbDir))
        {
            // CreateDirectory does nothing if the folder already exists, so constructing the
            // repository repeatedly is harmless.
            Directory.CreateDirectory(dbDir);
        }

        // Only Data Source is set, so every other connection option keeps the
        // Microsoft.Data.Sqlite default.
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>Test seam: wraps an existing SQLite connection string.</summary>
    internal SqliteAiProviderRepository(string connectionString, ILocalChangeSignal? signal = null)
    {
        // The string is used as given: no folder is created, and the caller controls where the
        // database lives.
        _connectionString = connectionString;
        _signal = signal ?? NullLocalChangeSignal.Instance;
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. Every method in this class
    /// wraps it in a using declaration.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // SQLite keeps foreign_keys per connection and starts with it off. It must be set on each
        // new connection for the REFERENCES ai_providers(id) clause to be enforced. For example,
        // inserting a model whose provider_id has no provider row then throws.
        using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
        await pragmaCmd.ExecuteNonQueryAsync();

        await SqliteDatabasePragmas.ApplyAsync(connection);

        // Double-checked locking: the cheap first test skips the semaphore once setup has
        // happened. The second test inside the lock stops two threads that both saw false from
        // running the schema twice.
        if (!_initialized)
        {
            await _initSemaphore.WaitAsync();
            try
            {
                if (!_initialized)
                {
                    // Runs on the connection the caller is about to use, so its tables exist
                    // before the caller's first statement.
                    await EnsureSchemaAsync(connection);
                    // Set only after EnsureSchemaAsync returns. If setup throws, the flag stays
                    // false and the next OpenConnectionAsync tries again.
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

    /// <summary>
    /// Creates the base tables, then adds columns one at a time, so a database at any earlier state
    /// ends up with the full set of columns. Every step can be repeated: IF NOT EXISTS on the
    /// tables and indexes, and duplicate-column errors swallowed by MigrateAddColumnAsync.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // The unique index on (provider_id, model_id) is the constraint that the revive, purge and
        // ON CONFLICT paths below are built around. Soft-deleted rows still count against it.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS ai_providers (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                api_base_url TEXT NOT NULL,
                timeout_seconds INTEGER DEFAULT 30,
                extras TEXT DEFAULT '{}',
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS ai_models (
                id TEXT PRIMARY KEY,
                provider_id TEXT NOT NULL REFERENCES ai_providers(id) ON DELETE CASCADE,
                model_id TEXT NOT NULL,
                display_name TEXT NOT NULL,
                capabilities INTEGER NOT NULL,
                extras TEXT DEFAULT '{}',
                created_at TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_ai_models_provider_id ON ai_models(provider_id);

            CREATE UNIQUE INDEX IF NOT EXISTS uq_ai_models_provider_model ON ai_models(provider_id, model_id);
            """;
        // The multi-statement text runs as one command. Microsoft.Data.Sqlite executes each
        // statement in turn.
        await cmd.ExecuteNonQueryAsync();

        // Migration: add per-provider temperature column
        await MigrateAddColumnAsync(connection, "ai_providers", "temperature", "REAL");

        // Migration: add per-model temperature column
        await MigrateAddColumnAsync(connection, "ai_models", "temperature", "REAL");

        // Migration: classify platform-managed providers (is_built_in = 1).
        // is_built_in: default 0 — client-created providers are personal; stamping 1 would exempt them from sync.
        await MigrateAddColumnAsync(connection, "ai_providers", "is_built_in", "INTEGER DEFAULT 0");
        // Nullable, and written as DBNull when the provider has no PlatformUserId. ReadProvider
        // maps NULL back to null.
        await MigrateAddColumnAsync(connection, "ai_providers", "platform_user_id", "TEXT");

        // Migration: intranet-visibility metadata
        await MigrateAddColumnAsync(connection, "ai_providers", "intranet_version", "INTEGER DEFAULT 0");
        // Rows present when a column with DEFAULT 0 is added take 0, as SQLite fills existing rows
        // with the default.
        await MigrateAddColumnAsync(connection, "ai_models", "intranet_version", "INTEGER DEFAULT 0");
        // Written by create, update, revive and batch import, and read into UpstreamProvider.
        // Remote model apply leaves it untouched.
        await MigrateAddColumnAsync(connection, "ai_models", "upstream_provider", "TEXT");

        // Migration: per-model performance tier and per-model limits
        await MigrateAddColumnAsync(connection, "ai_models", "tier", "TEXT");
        // Both limits are nullable integers. Writes use DBNull when the model has no value, and
        // ReadModel maps NULL back to null.
        await MigrateAddColumnAsync(connection, "ai_models", "max_audio_seconds", "INTEGER");
        // BatchUpsertModelsAsync keeps an existing non-null value in this column rather than
        // overwriting it. See the COALESCE there.
        await MigrateAddColumnAsync(connection, "ai_models", "max_context_tokens", "INTEGER");

        // Migration: cross-device sync metadata.
        await MigrateAddColumnAsync(connection, "ai_providers", "deleted_at", "TEXT");
        // A NULL deleted_at marks a live row, and every read that serves the UI filters on
        // deleted_at IS NULL. updated_at drives the last-writer-wins comparisons.
        await MigrateAddColumnAsync(connection, "ai_models", "updated_at", "TEXT");
        // Rows that existed before this column was added get NULL here, so they stay live.
        await MigrateAddColumnAsync(connection, "ai_models", "deleted_at", "TEXT");
        using (var backfill = connection.CreateCommand())
        {
            // Gives model rows from before the updated_at column a timestamp.
            // FindModelByDerivedIdAsync reads updated_at with GetString, which would fail on NULL.
            // ReadModel also falls back to created_at for the same case.
            backfill.CommandText = "UPDATE ai_models SET updated_at = created_at WHERE updated_at IS NULL;";
            await backfill.ExecuteNonQueryAsync();
        }
        // The outbox tables are created on the same connection during the same one-time setup, so
        // enqueue calls never run against a missing table.
        await PendingChangeOutbox.EnsureSchemaAsync(connection);
    }

    /// <summary>
    /// Sync payload for a provider. It carries only name, URL, timeout, temperature and updated
    /// time; extras, is_built_in and platform_user_id never leave this device. The "O" round-trip
    /// format keeps the full tick precision and the UTC marker.
    /// </summary>
    private static string BuildProviderPayload(AiProvider provider) =>
        JsonSerializer.Serialize(new
        {
            name = provider.Name,
            apiBaseUrl = provider.ApiBaseUrl,
            timeoutSeconds = provider.TimeoutSeconds,
            temperature = provider.Temperature,
            updatedAtUtc = provider.UpdatedAtUtc.ToString("O"),
        });

    /// <summary>
    /// Takes updatedAtUtc separately because the write paths stamp their own "now" instead of
    /// trusting the model object. The sweep passes the stored row's updated_at. Tier and
    /// upstream_provider are not included, and TryApplyRemoteModelAsync does not expect them.
    /// </summary>
    private static string BuildModelPayload(AiModel model, DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new
        {
            providerId = model.ProviderId.ToString(),
            modelId = model.ModelId,
            displayName = model.DisplayName,
            capabilities = (int)model.Capabilities,
            temperature = model.Temperature,
            maxAudioSeconds = model.MaxAudioSeconds,
            maxContextTokens = model.MaxContextTokens,
            updatedAtUtc = updatedAtUtc.ToString("O"),
        });

    /// <summary>
    /// A delete carries only its timestamp. The receiver compares it with its local updated_at to
    /// decide whether the delete wins.
    /// </summary>
    private static string BuildTombstonePayload(DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new { updatedAtUtc = updatedAtUtc.ToString("O") });

    /// <summary>
    /// Returns true or false from the is_built_in column, or null when no provider row has that id.
    /// The lookup does not filter on deleted_at, so soft-deleted providers still answer. Callers
    /// test "!= true", so a missing provider counts as not built in and the change is still
    /// enqueued.
    /// </summary>
    private static async Task<bool?> IsProviderBuiltInAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid providerId)
    {
        using var cmd = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with an open transaction
        // unless the command is enlisted in it, so the transaction must be set here.
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT is_built_in FROM ai_providers WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", providerId.ToString());
        var result = await cmd.ExecuteScalarAsync();
        // ExecuteScalar returns null when no row matched. SQLite integers come back as long, so 1
        // becomes 1L and compares as built in.
        return result is null ? null : Convert.ToInt64(result) != 0L;
    }

    /// <summary>
    /// Adds one column and treats "already exists" as success. Any other SQLite error, or code 1
    /// with a different message, propagates and aborts schema setup.
    /// </summary>
    private static async Task MigrateAddColumnAsync(SqliteConnection connection, string table, string column, string type)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            // Table and column names cannot be bound as parameters, so they are interpolated.
            // Every caller in this class passes fixed literals.
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 && ex.Message.Contains("duplicate column"))
        {
            // Column already exists, ignore
        }
    }

    #region AiProvider Operations

    /// <summary>
    /// Retrieves all AI providers.
    /// </summary>
    public async Task<IReadOnlyList<AiProvider>> GetAllProvidersAsync()
    {
        // No write semaphore: reads can run while a write is in progress.
        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();

        // Soft-deleted providers are hidden. Rows come back ordered by name, using SQLite's
        // default binary collation, so the ordering is case-sensitive.
        cmd.CommandText = """
            SELECT id, name, api_base_url, timeout_seconds, created_at, updated_at, extras, temperature, is_built_in, platform_user_id FROM ai_providers WHERE deleted_at IS NULL ORDER BY name;
            """;

        var providers = new List<AiProvider>();

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // ReadProvider depends on the exact column order of this SELECT, which is not the
            // order of the properties it fills.
            providers.Add(ReadProvider(reader));
        }

        return providers;
    }

    /// <summary>
    /// Retrieves an AI provider by ID.
    /// </summary>
    public async Task<AiProvider?> GetProviderByIdAsync(Guid id)
    {
        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();

        // Returns null for a soft-deleted provider as well as for an unknown id.
        cmd.CommandText = """
            SELECT id, name, api_base_url, timeout_seconds, created_at, updated_at, extras, temperature, is_built_in, platform_user_id FROM ai_providers WHERE id = @id AND deleted_at IS NULL;
            """;
        // Ids are stored as the default Guid.ToString() text, so lookups must format the Guid the
        // same way to match.
        cmd.Parameters.AddWithValue("@id", id.ToString());

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return ReadProvider(reader);
        }

        return null;
    }

    /// <summary>
    /// Creates a new AI provider.
    /// </summary>
    public async Task CreateProviderAsync(AiProvider provider)
    {
        // The wait comes before opening the connection, so a queued writer does not keep a
        // connection open while it waits.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            // The insert and its outbox entry commit together, or neither does. If anything throws
            // before Commit, disposing the transaction rolls it back.
            using var transaction = connection.BeginTransaction();

            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
                INSERT INTO ai_providers (id, name, api_base_url, timeout_seconds, extras, created_at, updated_at, temperature, is_built_in, platform_user_id)
                VALUES (@id, @name, @api_base_url, @timeout_seconds, @extras, @created_at, @updated_at, @temperature, @is_built_in, @platform_user_id);
                """;

            // provider.Id is inserted as given. A duplicate id hits the primary key and the
            // exception propagates, leaving nothing enqueued.
            cmd.Parameters.AddWithValue("@id", provider.Id.ToString());
            cmd.Parameters.AddWithValue("@name", provider.Name);
            cmd.Parameters.AddWithValue("@api_base_url", provider.ApiBaseUrl);
            cmd.Parameters.AddWithValue("@timeout_seconds", provider.TimeoutSeconds);
            cmd.Parameters.AddWithValue("@extras", provider.Extras);
            cmd.Parameters.AddWithValue("@created_at", provider.CreatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("@updated_at", provider.UpdatedAtUtc.ToString("O"));
            // The conditional yields object in both branches because DBNull is used for a missing
            // value.
            cmd.Parameters.AddWithValue("@temperature", provider.Temperature.HasValue
                ? provider.Temperature.Value
                : DBNull.Value);
            cmd.Parameters.AddWithValue("@is_built_in", provider.IsBuiltIn ? 1 : 0);
            cmd.Parameters.AddWithValue("@platform_user_id", (object?)provider.PlatformUserId ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();

            // Built-in providers are kept out of sync: only user-created providers are queued for
            // other devices.
            if (!provider.IsBuiltIn)
            {
                await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                    "ai_provider", provider.Id.ToString(), "upsert",
                    BuildProviderPayload(provider), _signal);
            }

            // Commit runs after the enqueue, so a failed enqueue also discards the insert.
            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Updates an existing AI provider.
    /// </summary>
    public async Task UpdateProviderAsync(AiProvider provider)
    {
        // Same order as create: semaphore, then connection, then a transaction spanning the update
        // and its outbox entry.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // Does not filter on deleted_at, so updating a soft-deleted provider changes its
            // fields but leaves it deleted. created_at is never rewritten.
            cmd.CommandText = """
                UPDATE ai_providers SET name = @name, api_base_url = @api_base_url,
                    timeout_seconds = @timeout_seconds, extras = @extras, updated_at = @updated_at,
                    temperature = @temperature, is_built_in = @is_built_in, platform_user_id = @platform_user_id
                WHERE id = @id;
                """;

            cmd.Parameters.AddWithValue("@id", provider.Id.ToString());
            cmd.Parameters.AddWithValue("@name", provider.Name);
            cmd.Parameters.AddWithValue("@api_base_url", provider.ApiBaseUrl);
            cmd.Parameters.AddWithValue("@timeout_seconds", provider.TimeoutSeconds);
            cmd.Parameters.AddWithValue("@extras", provider.Extras);
            cmd.Parameters.AddWithValue("@updated_at", provider.UpdatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("@temperature", provider.Temperature.HasValue
                ? provider.Temperature.Value
                : DBNull.Value);
            cmd.Parameters.AddWithValue("@is_built_in", provider.IsBuiltIn ? 1 : 0);
            cmd.Parameters.AddWithValue("@platform_user_id", (object?)provider.PlatformUserId ?? DBNull.Value);

            // An unknown id updates zero rows without error, but the upsert below is still
            // enqueued for a non-built-in provider.
            await cmd.ExecuteNonQueryAsync();

            // Built-in status comes from the object passed in, not from the stored row, so
            // flipping IsBuiltIn here also changes whether this update syncs.
            if (!provider.IsBuiltIn)
            {
                await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                    "ai_provider", provider.Id.ToString(), "upsert",
                    BuildProviderPayload(provider), _signal);
            }

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Deletes an AI provider and all its models (soft delete with cascade).
    /// </summary>
    public async Task DeleteProviderAsync(Guid id)
    {
        // Soft delete: the provider and its live models get deleted_at, and only one provider
        // tombstone goes to the outbox. No per-model deletes are queued.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();
            var now = DateTime.UtcNow;

            // Read inside the transaction so the built-in check and the soft delete see the same
            // row state.
            bool isBuiltIn;
            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT is_built_in FROM ai_providers WHERE id = @id AND deleted_at IS NULL;";
                readCmd.Parameters.AddWithValue("@id", id.ToString());
                var result = await readCmd.ExecuteScalarAsync();
                if (result is null)
                {
                    // Unknown or already-deleted id: the method returns without committing. The
                    // using disposal rolls back the empty transaction, and the finally still
                    // releases the semaphore.
                    return;
                }

                isBuiltIn = Convert.ToInt64(result) != 0L;
            }

            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // Both updates use the same @now, so the models and the provider share one
                // timestamp that matches the tombstone payload. Clearing extras to '{}' drops any
                // stored per-provider data along with the delete.
                readCmd.CommandText = """
                    UPDATE ai_models SET deleted_at = @now, updated_at = @now
                    WHERE provider_id = @id AND deleted_at IS NULL;

                    UPDATE ai_providers SET deleted_at = @now, updated_at = @now, extras = '{}'
                    WHERE id = @id AND deleted_at IS NULL;
                    """;
                readCmd.Parameters.AddWithValue("@id", id.ToString());
                readCmd.Parameters.AddWithValue("@now", now.ToString("O"));
                await readCmd.ExecuteNonQueryAsync();
            }

            // The flag read before the update decides whether the delete syncs, mirroring create
            // and update.
            if (!isBuiltIn)
            {
                await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                    "ai_provider", id.ToString(), "delete",
                    BuildTombstonePayload(now), _signal);
            }

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    #endregion

    #region AiModel Operations

    /// <summary>
    /// Retrieves all AI models.
    /// </summary>
    public async Task<IReadOnlyList<AiModel>> GetAllModelsAsync()
    {
        // Lists live models of every provider. Models of a soft-deleted provider are excluded too,
        // because DeleteProviderAsync also stamps them.
        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();

        // ReadModel expects this exact column list. Column 11 (updated_at) is last, and ReadModel
        // falls back to created_at in column 5 when it is NULL.
        cmd.CommandText = """
            SELECT id, provider_id, model_id, display_name, capabilities, created_at, temperature, upstream_provider, tier, max_audio_seconds, max_context_tokens, updated_at FROM ai_models WHERE deleted_at IS NULL ORDER BY display_name;
            """;

        var models = new List<AiModel>();

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            models.Add(ReadModel(reader));
        }

        return models;
    }

    /// <summary>
    /// Retrieves all AI models for a specific provider.
    /// </summary>
    public async Task<IReadOnlyList<AiModel>> GetModelsByProviderIdAsync(Guid providerId)
    {
        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();

        // Returns an empty list for an unknown provider id as well as for a provider with no live
        // models.
        cmd.CommandText = """
            SELECT id, provider_id, model_id, display_name, capabilities, created_at, temperature, upstream_provider, tier, max_audio_seconds, max_context_tokens, updated_at FROM ai_models WHERE provider_id = @provider_id AND deleted_at IS NULL ORDER BY display_name;
            """;
        cmd.Parameters.AddWithValue("@provider_id", providerId.ToString());

        var models = new List<AiModel>();

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            models.Add(ReadModel(reader));
        }

        return models;
    }

    /// <summary>
    /// Retrieves an AI model by ID.
    /// </summary>
    public async Task<AiModel?> GetModelByIdAsync(Guid id)
    {
        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();

        cmd.CommandText = """
            SELECT id, provider_id, model_id, display_name, capabilities, created_at, temperature, upstream_provider, tier, max_audio_seconds, max_context_tokens, updated_at FROM ai_models WHERE id = @id AND deleted_at IS NULL;
            """;
        cmd.Parameters.AddWithValue("@id", id.ToString());

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return ReadModel(reader);
        }

        return null;
    }

    /// <summary>
    /// Returns the id of a tombstone with the same provider and model id after bringing it back to
    /// life, or null if none exists. The revived row keeps its id, created_at and extras, and its
    /// other fields take the new model's values.
    /// </summary>
    private static async Task<Guid?> TryReviveModelAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        AiModel model,
        DateTime now)
    {
        // A soft-deleted row still holds the UNIQUE (provider_id, model_id) slot,
        // so a plain INSERT would violate it and silently drop the pushed model.
        // Revive that tombstone instead, keeping its id.
        using var findCmd = connection.CreateCommand();
        findCmd.Transaction = transaction;
        findCmd.CommandText = """
            SELECT id FROM ai_models
            WHERE provider_id = @provider_id AND model_id = @model_id AND deleted_at IS NOT NULL;
            """;
        findCmd.Parameters.AddWithValue("@provider_id", model.ProviderId.ToString());
        findCmd.Parameters.AddWithValue("@model_id", model.ModelId);

        // The unique index allows at most one row per (provider_id, model_id), so a single scalar
        // is enough. The "as string" cast turns a missing row into null.
        var tombstoneId = await findCmd.ExecuteScalarAsync() as string;
        if (tombstoneId is null)
        {
            return null;
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            UPDATE ai_models
            SET display_name = @display_name, capabilities = @capabilities, temperature = @temperature,
                upstream_provider = @upstream_provider, tier = @tier,
                max_audio_seconds = @max_audio_seconds, max_context_tokens = @max_context_tokens,
                updated_at = @updated_at, deleted_at = NULL
            WHERE id = @id;
            """;
        cmd.Parameters.AddWithValue("@id", tombstoneId);
        cmd.Parameters.AddWithValue("@display_name", model.DisplayName);
        cmd.Parameters.AddWithValue("@capabilities", (int)model.Capabilities);
        // Temperature follows the same NULL-for-missing rule as the inserts. provider_id and
        // model_id are left as they are because they already match.
        cmd.Parameters.AddWithValue("@temperature", model.Temperature.HasValue ? model.Temperature.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@upstream_provider", (object?)model.UpstreamProvider ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tier", (object?)model.Tier ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@max_audio_seconds", (object?)model.MaxAudioSeconds ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@max_context_tokens", (object?)model.MaxContextTokens ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
        // The stored text came from Guid.ToString(), so parsing it back cannot fail for rows this
        // class wrote.
        return Guid.Parse(tombstoneId);
    }

    /// <summary>
    /// Creates a new AI model.
    /// </summary>
    public async Task CreateModelAsync(AiModel model)
    {
        // Revive-or-insert followed by a conditional outbox upsert, all in one transaction under
        // the write semaphore.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();
            // One timestamp serves as the row's updated_at and the payload's updatedAtUtc, so a
            // receiver comparing them sees the same value.
            var now = DateTime.UtcNow;

            var revivedId = await TryReviveModelAsync(connection, transaction, model, now);
            if (revivedId is not null)
            {
                // Writes the tombstone's id back onto the caller's object, so after the call
                // model.Id names the real row rather than the id the caller proposed.
                model.Id = revivedId.Value;
            }
            else
            {
            // Insert path, used when no tombstone holds the key. If a live row already has this
            // provider and model id, the unique index throws and the transaction rolls back.
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
                INSERT INTO ai_models (id, provider_id, model_id, display_name, capabilities, extras, created_at, temperature, upstream_provider, tier, max_audio_seconds, max_context_tokens, updated_at)
                VALUES (@id, @provider_id, @model_id, @display_name, @capabilities, '{}', @created_at, @temperature, @upstream_provider, @tier, @max_audio_seconds, @max_context_tokens, @updated_at);
                """;

            // The caller's id is kept only on this insert path. The revive path above replaced it.
            cmd.Parameters.AddWithValue("@id", model.Id.ToString());
            cmd.Parameters.AddWithValue("@provider_id", model.ProviderId.ToString());
            cmd.Parameters.AddWithValue("@model_id", model.ModelId);
            cmd.Parameters.AddWithValue("@display_name", model.DisplayName);
            cmd.Parameters.AddWithValue("@capabilities", (int)model.Capabilities);
            cmd.Parameters.AddWithValue("@created_at", model.CreatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));
            cmd.Parameters.AddWithValue("@temperature", model.Temperature.HasValue
                ? model.Temperature.Value
                : DBNull.Value);
            cmd.Parameters.AddWithValue("@upstream_provider", (object?)model.UpstreamProvider ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tier", (object?)model.Tier ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@max_audio_seconds", (object?)model.MaxAudioSeconds ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@max_context_tokens", (object?)model.MaxContextTokens ?? DBNull.Value);

            // With foreign_keys on, this throws if model.ProviderId names no provider row.
            await cmd.ExecuteNonQueryAsync();
            }

            // Built-in status is read from the stored provider, not passed in. A null result (no
            // provider row) is treated as not built in.
            if (await IsProviderBuiltInAsync(connection, transaction, model.ProviderId) != true)
            {
                await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                    "ai_model",
                    SyncNaturalKey.ForAiModel(model.ProviderId.ToString(), model.ModelId),
                    "upsert",
                    BuildModelPayload(model, now), _signal);
            }

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Updates an existing AI model.
    /// </summary>
    public async Task UpdateModelAsync(AiModel model)
    {
        // Runs three steps in one transaction: clear any tombstone blocking the new model_id, read
        // the old model_id, then update. Outbox entries are written last.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();
            var now = DateTime.UtcNow;

            // Purge stale soft-deleted row that holds the target model_id slot (prevents UNIQUE crash)
            using (var purgeCmd = connection.CreateCommand())
            {
                purgeCmd.Transaction = transaction;
                // Hard-deletes tombstones, other than this row, that hold the target (provider_id,
                // model_id). The provider comes from this row's stored provider_id. For example,
                // if row X is renamed to "m2" while a deleted "m2" exists under the same provider,
                // the deleted row is removed so the UPDATE below does not break the unique index.
                purgeCmd.CommandText = """
                    DELETE FROM ai_models
                    WHERE model_id = @model_id AND id != @id AND deleted_at IS NOT NULL
                      AND provider_id = (SELECT provider_id FROM ai_models WHERE id = @id);
                    """;
                purgeCmd.Parameters.AddWithValue("@id", model.Id.ToString());
                purgeCmd.Parameters.AddWithValue("@model_id", model.ModelId);
                await purgeCmd.ExecuteNonQueryAsync();
            }

            string? oldModelId;
            using (var purgeCmd = connection.CreateCommand())
            {
                purgeCmd.Transaction = transaction;
                // No deleted_at filter: a soft-deleted row still yields its model_id. A null
                // result means the id does not exist.
                purgeCmd.CommandText = "SELECT model_id FROM ai_models WHERE id = @id;";
                purgeCmd.Parameters.AddWithValue("@id", model.Id.ToString());
                oldModelId = await purgeCmd.ExecuteScalarAsync() as string;
            }

            using (var purgeCmd = connection.CreateCommand())
            {
                purgeCmd.Transaction = transaction;
                // provider_id and deleted_at are not in the SET list: an update never moves a
                // model to another provider and never revives or deletes it.
                purgeCmd.CommandText = """
                    UPDATE ai_models SET model_id = @model_id, display_name = @display_name,
                    capabilities = @capabilities, temperature = @temperature, upstream_provider = @upstream_provider, tier = @tier,
                    max_audio_seconds = @max_audio_seconds, max_context_tokens = @max_context_tokens,
                    updated_at = @updated_at
                    WHERE id = @id;
                    """;
                purgeCmd.Parameters.AddWithValue("@id", model.Id.ToString());
                purgeCmd.Parameters.AddWithValue("@model_id", model.ModelId);
                purgeCmd.Parameters.AddWithValue("@display_name", model.DisplayName);
                purgeCmd.Parameters.AddWithValue("@capabilities", (int)model.Capabilities);
                purgeCmd.Parameters.AddWithValue("@temperature", model.Temperature.HasValue
                    ? model.Temperature.Value
                    : DBNull.Value);
                purgeCmd.Parameters.AddWithValue("@upstream_provider", (object?)model.UpstreamProvider ?? DBNull.Value);
                purgeCmd.Parameters.AddWithValue("@tier", (object?)model.Tier ?? DBNull.Value);
                purgeCmd.Parameters.AddWithValue("@max_audio_seconds", (object?)model.MaxAudioSeconds ?? DBNull.Value);
                purgeCmd.Parameters.AddWithValue("@max_context_tokens", (object?)model.MaxContextTokens ?? DBNull.Value);
                purgeCmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));
                // If a live row under the same provider already has the new model_id, the unique
                // index throws here and the whole transaction, purge included, rolls back.
                await purgeCmd.ExecuteNonQueryAsync();
            }

            // The sweep locates a model by its uid-independent key (providerId_modelId),
            // so renaming the model must retire the old key or it would linger as an
            // orphan the next time another device sweeps. Tombstone the old ID, then
            // upsert the new one.
            if (oldModelId is not null && await IsProviderBuiltInAsync(connection, transaction, model.ProviderId) != true)
            {
                // The outbox keys use model.ProviderId from the argument, while the purge above
                // used the stored provider_id. They agree only when the caller passes the row's
                // real provider.
                var newEntityId = SyncNaturalKey.ForAiModel(model.ProviderId.ToString(), model.ModelId);
                // Ordinal comparison: a rename that changes only letter case still retires the old
                // key. For example, renaming "m1" to "m2" queues a delete for the key of "m1"
                // followed by an upsert for "m2", while saving "m1" unchanged queues only the
                // upsert.
                if (!string.Equals(oldModelId, model.ModelId, StringComparison.Ordinal))
                {
                    // The delete is enqueued before the upsert, so the outbox holds them in that
                    // order for the same transaction.
                    await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                        "ai_model",
                        SyncNaturalKey.ForAiModel(model.ProviderId.ToString(), oldModelId), "delete",
                        BuildTombstonePayload(now), _signal);
                }

                await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                    "ai_model", newEntityId, "upsert",
                    BuildModelPayload(model, now), _signal);
            }

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Deletes an AI model.
    /// </summary>
    public async Task DeleteModelAsync(Guid id)
    {
        // Soft-deletes one model and queues a delete keyed by its natural key, unless its provider
        // is built in.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();
            var now = DateTime.UtcNow;

            // Read provider/model first: the sweep keys on both, and a propagated
            // delete that spelt them ""/"" would never match the record it targets.
            string? providerId = null;
            string? modelId = null;
            // Only live rows match. For an unknown or already-deleted id both values stay null,
            // which skips the enqueue below.
            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT provider_id, model_id FROM ai_models WHERE id = @id AND deleted_at IS NULL;";
                readCmd.Parameters.AddWithValue("@id", id.ToString());
                using var reader = await readCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // Both columns are declared NOT NULL, so GetString cannot meet a NULL here.
                    providerId = reader.GetString(0);
                    modelId = reader.GetString(1);
                }
            }

            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = """
                    UPDATE ai_models SET deleted_at = @now, updated_at = @now
                    WHERE id = @id AND deleted_at IS NULL;
                    """;
                readCmd.Parameters.AddWithValue("@id", id.ToString());
                readCmd.Parameters.AddWithValue("@now", now.ToString("O"));
                // An unknown or already-deleted id updates nothing, and the transaction still
                // commits empty.
                await readCmd.ExecuteNonQueryAsync();
            }

            if (providerId is not null && modelId is not null
                && await IsProviderBuiltInAsync(connection, transaction, Guid.Parse(providerId)) != true)
            {
                await PendingChangeOutbox.EnqueueAsync(connection, transaction,
                    "ai_model", SyncNaturalKey.ForAiModel(providerId, modelId), "delete",
                    BuildTombstonePayload(now), _signal);
            }

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Imports discovered models from a fetch, inserting new ones and updating metadata
    /// on existing ones in the same operation.
    /// </summary>
    public async Task BatchUpsertModelsAsync(IReadOnlyList<AiModel> models)
    {
        // An empty list returns before taking the semaphore or opening a connection, so nothing is
        // written and no schema setup is triggered.
        if (models.Count == 0) return;

        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            // One transaction covers the whole list: if any row fails, none of the batch is kept.
            using var transaction = connection.BeginTransaction();

            // Batch import never enqueues outbox changes and never raises RemoteChangeApplied.
            foreach (var model in models)
            {
                using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                // On conflict the existing row keeps its id, created_at, extras and temperature,
                // so a user-set temperature survives a catalogue refresh. max_context_tokens is
                // filled only when empty. For example, a stored 8000 stays 8000 when the fetch
                // says 4000, but a stored NULL becomes 4000.
                cmd.CommandText = """
                    INSERT INTO ai_models (id, provider_id, model_id, display_name, capabilities, extras, created_at, temperature, upstream_provider, tier, max_audio_seconds, max_context_tokens, updated_at)
                    VALUES (@id, @provider_id, @model_id, @display_name, @capabilities, '{}', @created_at, @temperature, @upstream_provider, @tier, @max_audio_seconds, @max_context_tokens, @updated_at)
                    ON CONFLICT(provider_id, model_id) DO UPDATE SET
                        display_name = @display_name,
                        -- The catalog owns capabilities: an admin retyping a model (audio →
                        -- audio_refine) must reach the client. Omitting this column pinned a row
                        -- to whatever type it happened to have when first inserted, so the text
                        -- picker — which rebuilds from this column — never offered "Same as
                        -- speech model" for a retyped model. Unlike temperature and
                        -- max_context_tokens below, this is not a user override to preserve.
                        capabilities = @capabilities,
                        upstream_provider = @upstream_provider,
                        tier = @tier,
                        max_audio_seconds = @max_audio_seconds,
                        max_context_tokens = COALESCE(ai_models.max_context_tokens, @max_context_tokens),
                        updated_at = @updated_at,
                        -- The conflicting row may be a tombstone (the catalogue refresh deletes
                        -- models missing from a fetch, and a later fetch can bring them back).
                        -- Without this the refresh would update a row that stays invisible.
                        deleted_at = NULL;
                    """;

                // Used only when the row is new. On conflict the stored id stays, so the caller's
                // model.Id may not match the row afterwards.
                cmd.Parameters.AddWithValue("@id", model.Id.ToString());
                cmd.Parameters.AddWithValue("@provider_id", model.ProviderId.ToString());
                cmd.Parameters.AddWithValue("@model_id", model.ModelId);
                cmd.Parameters.AddWithValue("@display_name", model.DisplayName);
                cmd.Parameters.AddWithValue("@capabilities", (int)model.Capabilities);
                cmd.Parameters.AddWithValue("@created_at", model.CreatedAtUtc.ToString("O"));
                // Each row gets its own UtcNow, so timestamps within one batch can differ by the
                // time spent writing earlier rows.
                cmd.Parameters.AddWithValue("@updated_at", DateTime.UtcNow.ToString("O"));
                cmd.Parameters.AddWithValue("@temperature", model.Temperature.HasValue
                    ? model.Temperature.Value
                    : DBNull.Value);
                cmd.Parameters.AddWithValue("@upstream_provider", (object?)model.UpstreamProvider ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tier", (object?)model.Tier ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@max_audio_seconds", (object?)model.MaxAudioSeconds ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@max_context_tokens", (object?)model.MaxContextTokens ?? DBNull.Value);

                await cmd.ExecuteNonQueryAsync();
            }

            // Rows stay invisible to other connections until this commit.
            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Column ordinals follow the SELECTs in the provider read methods. Extras is column 6 although
    /// it is listed after the two timestamps at 4 and 5.
    /// </summary>
    private static AiProvider ReadProvider(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(0)),
        Name = reader.GetString(1),
        ApiBaseUrl = reader.GetString(2),
        TimeoutSeconds = reader.GetInt32(3),
        Extras = reader.IsDBNull(6) ? "{}" : reader.GetString(6),
        CreatedAtUtc = DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
        UpdatedAtUtc = DateTime.Parse(reader.GetString(5)).ToUniversalTime(),
        Temperature = reader.IsDBNull(7) ? null : reader.GetDouble(7),
        IsBuiltIn = !reader.IsDBNull(8) && reader.GetInt32(8) != 0,
        PlatformUserId = reader.IsDBNull(9) ? null : reader.GetString(9),
    };

    /// <summary>
    /// Column ordinals follow the SELECTs in the model read methods, which put updated_at last at
    /// 11.
    /// </summary>
    private static AiModel ReadModel(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(0)),
        ProviderId = Guid.Parse(reader.GetString(1)),
        ModelId = reader.GetString(2),
        DisplayName = reader.GetString(3),
        Capabilities = (ModelCapability)reader.GetInt32(4),
        CreatedAtUtc = DateTime.Parse(reader.GetString(5)).ToUniversalTime(),
        Temperature = reader.IsDBNull(6) ? null : reader.GetDouble(6),
        UpstreamProvider = reader.IsDBNull(7) ? null : reader.GetString(7),
        Tier = reader.IsDBNull(8) ? null : reader.GetString(8),
        MaxAudioSeconds = reader.IsDBNull(9) ? null : reader.GetInt32(9),
        MaxContextTokens = reader.IsDBNull(10) ? null : reader.GetInt32(10),
        UpdatedAtUtc = ParseUtc(reader.IsDBNull(11) ? reader.GetString(5) : reader.GetString(11)),
    };

    /// <summary>
    /// AssumeUniversal treats text without an offset as UTC rather than local time.
    /// AdjustToUniversal returns a value whose Kind is Utc, so a string without a zone is not
    /// shifted by the machine's offset.
    /// </summary>
    private static DateTime ParseUtc(string raw) =>
        DateTime.Parse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

    #endregion

    /// <summary>
    /// Only the semaphores need disposing, because every method disposes its own connection. A call
    /// made after Dispose fails when it tries to wait on a disposed semaphore.
    /// </summary>
    public void Dispose()
    {
        _writeSemaphore.Dispose();
        _initSemaphore.Dispose();
    }

    #region Sync Outbox Apply Operations

    /// <summary>
    /// Applies a remote provider change from the sync outbox list-for-sweep pull step.
    /// </summary>
    /// <returns>True when applied; false when local row is newer than remote.</returns>
    internal async Task<bool> TryApplyRemoteProviderAsync(
        Guid id,
        string name,
        string apiBaseUrl,
        int timeoutSeconds,
        double? temperature,
        DateTime remoteUpdatedAtUtc)
    {
        // Applies an incoming provider upsert under the same write semaphore as local writes. It
        // never writes to the outbox, so an applied remote change is not sent back out.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();

            bool exists;
            DateTime? localUpdatedAt;
            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // No deleted_at filter: a tombstoned provider also counts as existing, and the
                // update below revives it.
                readCmd.CommandText = "SELECT updated_at FROM ai_providers WHERE id = @id;";
                readCmd.Parameters.AddWithValue("@id", id.ToString());
                var value = await readCmd.ExecuteScalarAsync();
                // A missing row leaves both values unset, which selects the insert path.
                exists = value is string;
                localUpdatedAt = value is string s ? DateTime.Parse(s).ToUniversalTime() : null;
            }

            // The local row wins only when it is strictly newer. Equal timestamps apply the remote
            // change, so redelivering the same change is harmless.
            if (localUpdatedAt is { } local && local > remoteUpdatedAtUtc)
            {
                // Returning inside the try skips the commit, and disposal rolls back the read-only
                // transaction. The event after the finally block is not raised.
                return false;
            }

            using var writeCmd = connection.CreateCommand();
            writeCmd.Transaction = transaction;

            if (exists)
            {
                // Clearing deleted_at revives a tombstoned provider. extras, is_built_in and
                // platform_user_id keep their local values.
                writeCmd.CommandText = """
                    UPDATE ai_providers
                    SET name = @name, api_base_url = @api_base_url, timeout_seconds = @timeout_seconds,
                        temperature = @temperature, updated_at = @updated_at, deleted_at = NULL
                    WHERE id = @id;
                    """;
            }
            else
            {
                // New providers from sync are always personal (is_built_in 0). created_at takes
                // the remote updated time because the payload has no creation time.
                writeCmd.CommandText = """
                    INSERT INTO ai_providers (id, name, api_base_url, timeout_seconds, extras, created_at, updated_at, temperature, is_built_in)
                    VALUES (@id, @name, @api_base_url, @timeout_seconds, '{}', @created_at, @updated_at, @temperature, 0);
                    """;
                writeCmd.Parameters.AddWithValue("@created_at", remoteUpdatedAtUtc.ToString("O"));
            }

            // Parameters shared by both statements are added after the branch. SQLite ignores none
            // of them because both statements use each one.
            writeCmd.Parameters.AddWithValue("@id", id.ToString());
            writeCmd.Parameters.AddWithValue("@name", name);
            writeCmd.Parameters.AddWithValue("@api_base_url", apiBaseUrl);
            writeCmd.Parameters.AddWithValue("@timeout_seconds", timeoutSeconds);
            writeCmd.Parameters.AddWithValue("@temperature", temperature.HasValue ? temperature.Value : DBNull.Value);
            writeCmd.Parameters.AddWithValue("@updated_at", remoteUpdatedAtUtc.ToString("O"));
            await writeCmd.ExecuteNonQueryAsync();

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }

        // Raised only after commit and after the semaphore is released, so handlers can call back
        // into this repository without deadlocking.
        RemoteChangeApplied?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Applies a remote provider tombstone from the sync outbox list-for-sweep pull step.
    /// </summary>
    /// <returns>True when applied; false when row is missing locally or local row is newer.</returns>
    internal async Task<bool> TryApplyRemoteProviderDeleteAsync(Guid id, DateTime remoteUpdatedAtUtc)
    {
        // Applies an incoming provider tombstone with the same last-writer-wins rule as the
        // upsert.
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();

            DateTime? localUpdatedAt;
            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT updated_at FROM ai_providers WHERE id = @id;";
                readCmd.Parameters.AddWithValue("@id", id.ToString());
                var value = await readCmd.ExecuteScalarAsync() as string;
                localUpdatedAt = value is null ? null : DateTime.Parse(value).ToUniversalTime();
            }

            // No local row at all means there is nothing to delete, so the tombstone is not
            // stored. A strictly newer local row also wins over the delete.
            if (localUpdatedAt is null || localUpdatedAt > remoteUpdatedAtUtc)
            {
                return false;
            }

            using var writeCmd = connection.CreateCommand();
            writeCmd.Transaction = transaction;
            // The provider update has no deleted_at filter, so an already-tombstoned provider gets
            // the remote timestamp again. Its models are soft-deleted along with it.
            writeCmd.CommandText = """
                UPDATE ai_models SET deleted_at = @now, updated_at = @now
                WHERE provider_id = @id AND deleted_at IS NULL;

                UPDATE ai_providers SET deleted_at = @now, updated_at = @now, extras = '{}'
                WHERE id = @id;
                """;
            writeCmd.Parameters.AddWithValue("@id", id.ToString());
            // The remote timestamp is written instead of the current time, so the local updated_at
            // then equals the sender's and a repeated delivery compares equal and applies again
            // without change.
            writeCmd.Parameters.AddWithValue("@now", remoteUpdatedAtUtc.ToString("O"));
            await writeCmd.ExecuteNonQueryAsync();

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }

        RemoteChangeApplied?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Rebuilds the outbox payload for a live provider from its stored row. It returns null for
    /// text that is not a Guid, an unknown id or a tombstoned provider.
    /// </summary>
    internal async Task<string?> TryBuildProviderSweepPayloadAsync(string entityId)
    {
        if (!Guid.TryParse(entityId, out var id))
        {
            return null;
        }

        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT name, api_base_url, timeout_seconds, temperature, updated_at FROM ai_providers WHERE id = @id AND deleted_at IS NULL;
            """;
        cmd.Parameters.AddWithValue("@id", id.ToString());

        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // Only the fields BuildProviderPayload reads are filled; the rest keep their defaults.
        var provider = new AiProvider
        {
            Id = id,
            Name = reader.GetString(0),
            ApiBaseUrl = reader.GetString(1),
            TimeoutSeconds = reader.GetInt32(2),
            Temperature = reader.IsDBNull(3) ? null : reader.GetDouble(3),
            UpdatedAtUtc = DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
        };

        return BuildProviderPayload(provider);
    }

    /// <summary>
    /// Returns the stored updated_at for any row with this id, live or deleted, and null for text
    /// that is not a Guid or an unknown id.
    /// </summary>
    internal async Task<DateTime?> TryResolveProviderTombstoneUpdatedAtAsync(string entityId)
    {
        if (!Guid.TryParse(entityId, out var id))
        {
            return null;
        }

        using var connection = await OpenConnectionAsync();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT updated_at FROM ai_providers WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        var result = await cmd.ExecuteScalarAsync() as string;
        return result is null ? null : DateTime.Parse(result).ToUniversalTime();
    }

    /// <summary>
    /// Applies an incoming model upsert, matched by provider id and model id rather than row id. A
    /// tombstone counts as a match and is revived.
    /// </summary>
    internal async Task<bool> TryApplyRemoteModelAsync(
        Guid providerId,
        string modelId,
        string displayName,
        ModelCapability capabilities,
        double? temperature,
        int? maxAudioSeconds,
        int? maxContextTokens,
        DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();

            string? id;
            DateTime? localUpdatedAt;
            using (var readCmd = connection.CreateCommand())
            {
                readCmd.Transaction = transaction;
                // No deleted_at filter, and the unique index allows at most one match, so this
                // finds the live row or the tombstone that holds the slot.
                readCmd.CommandText = "SELECT id, updated_at FROM ai_models WHERE provider_id = @provider_id AND model_id = @model_id;";
                readCmd.Parameters.AddWithValue("@provider_id", providerId.ToString());
                readCmd.Parameters.AddWithValue("@model_id", modelId);
                using var reader = await readCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    id = reader.GetString(0);
                    // updated_at is not NULL here because every write sets it and the schema setup
                    // backfills older rows.
                    localUpdatedAt = DateTime.Parse(reader.GetString(1)).ToUniversalTime();
                }
                else
                {
                    id = null;
                    localUpdatedAt = null;
                }
            }

            // Same rule as providers: strictly newer local data wins, and equal timestamps apply
            // the remote value.
            if (localUpdatedAt is { } local && local > remoteUpdatedAtUtc)
            {
                return false;
            }

            using var writeCmd = connection.CreateCommand();
            writeCmd.Transaction = transaction;

            if (id is not null)
            {
                // upstream_provider, tier and extras are not in the sync payload and keep their
                // local values.
                writeCmd.CommandText = """
                    UPDATE ai_models
                    SET display_name = @display_name, capabilities = @capabilities, temperature = @temperature,
                        max_audio_seconds = @max_audio_seconds, max_context_tokens = @max_context_tokens,
                        updated_at = @updated_at, deleted_at = NULL
                    WHERE id = @id;
                    """;
                writeCmd.Parameters.AddWithValue("@id", id);
            }
            else
            {
                writeCmd.CommandText = """
                    INSERT INTO ai_models (id, provider_id, model_id, display_name, capabilities, extras, created_at, temperature, max_audio_seconds, max_context_tokens, updated_at)
                    VALUES (@id, @provider_id, @model_id, @display_name, @capabilities, '{}', @created_at, @temperature, @max_audio_seconds, @max_context_tokens, @updated_at);
                    """;
                // A remote model gets a fresh local row id. Row ids are never shared between
                // devices, which is why the outbox keys models by natural key.
                writeCmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                writeCmd.Parameters.AddWithValue("@provider_id", providerId.ToString());
                writeCmd.Parameters.AddWithValue("@model_id", modelId);
                // With foreign_keys on, this insert throws if no provider row with that id exists,
                // deleted or not. The exception propagates and the semaphore is still released.
                writeCmd.Parameters.AddWithValue("@created_at", remoteUpdatedAtUtc.ToString("O"));
            }

            writeCmd.Parameters.AddWithValue("@display_name", displayName);
            writeCmd.Parameters.AddWithValue("@capabilities", (int)capabilities);
            writeCmd.Parameters.AddWithValue("@temperature", temperature.HasValue ? temperature.Value : DBNull.Value);
            writeCmd.Parameters.AddWithValue("@max_audio_seconds", (object?)maxAudioSeconds ?? DBNull.Value);
            writeCmd.Parameters.AddWithValue("@max_context_tokens", (object?)maxContextTokens ?? DBNull.Value);
            writeCmd.Parameters.AddWithValue("@updated_at", remoteUpdatedAtUtc.ToString("O"));
            await writeCmd.ExecuteNonQueryAsync();

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }

        RemoteChangeApplied?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Applies an incoming model tombstone. The entity id is the natural key, so the local row is
    /// found by scanning every model for a matching derived key.
    /// </summary>
    internal async Task<bool> TryApplyRemoteModelDeleteAsync(string entityId, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            using var connection = await OpenConnectionAsync();
            using var transaction = connection.BeginTransaction();

            var row = await FindModelByDerivedIdAsync(connection, transaction, entityId);
            // Returns false when no row, live or deleted, matches the key, or when the local row
            // is strictly newer than the delete.
            if (row is not { } localRow || localRow.UpdatedAt > remoteUpdatedAtUtc)
            {
                return false;
            }

            using var writeCmd = connection.CreateCommand();
            writeCmd.Transaction = transaction;
            writeCmd.CommandText = """
                UPDATE ai_models SET deleted_at = @now, updated_at = @now WHERE id = @id;
                """;
            writeCmd.Parameters.AddWithValue("@id", localRow.Id);
            // Stamps the remote timestamp so both devices hold the same updated_at for this
            // tombstone.
            writeCmd.Parameters.AddWithValue("@now", remoteUpdatedAtUtc.ToString("O"));
            await writeCmd.ExecuteNonQueryAsync();

            transaction.Commit();
        }
        finally
        {
            _writeSemaphore.Release();
        }

        RemoteChangeApplied?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>The local row id of the model a sync entity id names, deleted rows included.</summary>
    internal async Task<string?> FindModelRowIdAsync(string entityId)
    {
        // No transaction is passed, so the scan runs as its own implicit read.
        using var connection = await OpenConnectionAsync();
        return (await FindModelByDerivedIdAsync(connection, null, entityId))?.Id;
    }

    /// <summary>
    /// Rebuilds the outbox payload for a live model from its stored row. Unknown keys and
    /// tombstones give null.
    /// </summary>
    internal async Task<string?> TryBuildModelSweepPayloadAsync(string entityId)
    {
        using var connection = await OpenConnectionAsync();
        var row = await FindModelByDerivedIdAsync(connection, null, entityId);
        if (row is not { } r || r.IsDeleted)
        {
            return null;
        }

        // Only the fields BuildModelPayload reads are filled. The stored updated_at is passed
        // separately so the payload keeps the row's own timestamp.
        var model = new AiModel
        {
            Id = Guid.Parse(r.Id),
            ProviderId = Guid.Parse(r.ProviderId),
            ModelId = r.ModelId,
            DisplayName = r.DisplayName,
            Capabilities = r.Capabilities,
            Temperature = r.Temperature,
            MaxAudioSeconds = r.MaxAudioSeconds,
            MaxContextTokens = r.MaxContextTokens,
        };

        return BuildModelPayload(model, r.UpdatedAt);
    }

    /// <summary>
    /// Returns the stored updated_at for a matching row whether it is deleted or not, and null when
    /// no row matches.
    /// </summary>
    internal async Task<DateTime?> TryResolveModelTombstoneUpdatedAtAsync(string entityId)
    {
        using var connection = await OpenConnectionAsync();
        var row = await FindModelByDerivedIdAsync(connection, null, entityId);
        return row?.UpdatedAt;
    }

    /// <summary>
    /// Resolves a model from its sync entity ID (<c>providerId_modelId</c>) by comparing
    /// the derived key of each row. No inverse lookup table is kept: at hundreds of models
    /// a full scan costs less than the bookkeeping a cache would need, and it cannot drift.
    /// Tombstones are included, as the caller needs them to echo a delete.
    /// </summary>
    private static async Task<ModelRow?> FindModelByDerivedIdAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string entityId)
    {
        // Accepts a null transaction for the sweep readers, which do not open one. Inside a
        // transaction the command must be enlisted, or Microsoft.Data.Sqlite rejects it.
        using var cmd = connection.CreateCommand();
        if (transaction is not null)
        {
            cmd.Transaction = transaction;
        }
        // No WHERE clause: keys are derived in C# via SyncNaturalKey, so every row, tombstones
        // included, is read until one matches.
        cmd.CommandText = """
            SELECT id, provider_id, model_id, display_name, capabilities, temperature, max_audio_seconds, max_context_tokens, updated_at, deleted_at
            FROM ai_models;
            """;

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var providerId = reader.GetString(1);
            var modelId = reader.GetString(2);
            // Ordinal string comparison against the caller's entity id. The first matching row is
            // returned.
            if (SyncNaturalKey.ForAiModel(providerId, modelId) != entityId)
            {
                continue;
            }

            // The reader is disposed when the method returns, so the scan stops at the first
            // match.
            return new ModelRow(
                reader.GetString(0),
                providerId,
                modelId,
                reader.GetString(3),
                (ModelCapability)reader.GetInt32(4),
                reader.IsDBNull(5) ? null : reader.GetDouble(5),
                reader.IsDBNull(6) ? null : reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetInt32(7),
                DateTime.Parse(reader.GetString(8)).ToUniversalTime(),
                !reader.IsDBNull(9));
        }

        return null;
    }

    /// <summary>
    /// A snapshot of one ai_models row carrying just the columns the sync code compares or sends.
    /// Id and ProviderId stay as stored text.
    /// </summary>
    private readonly record struct ModelRow(
        string Id,
        string ProviderId,
        string ModelId,
        string DisplayName,
        ModelCapability Capabilities,
        double? Temperature,
        int? MaxAudioSeconds,
        int? MaxContextTokens,
        DateTime UpdatedAt,
        bool IsDeleted);

    #endregion
}
