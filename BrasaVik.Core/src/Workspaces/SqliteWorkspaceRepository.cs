/*
 * Stores workspaces, their entries and the sync bookkeeping in one SQLite file, opening a new
 * connection for each call. That bookkeeping covers watermarks, an outbox of pending changes,
 * apply-failure records and one account identity row. The first connection opened creates the
 * schema and runs the column and one-shot migrations behind a gate, and later opens skip that
 * step. Every public write method takes one shared semaphore, so writes through this instance run
 * one at a time, while reads go straight to a new connection. Account resets bump an in-memory
 * generation counter, and the IfGeneration writers compare against it under that same semaphore to
 * drop writes captured before a reset. The sweep methods list rows that have no queued change,
 * either changed since a watermark or all of them, across the workspace tables and several other
 * tables once those carry updated_at and deleted_at.
 */
using Microsoft.Data.Sqlite;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Sync;
using BrasaVik.Shared.Sync;
using System.Linq;
using System.Text.Json;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// SQLite-backed workspace repository for durable workspace storage.
/// </summary>
public sealed class SqliteWorkspaceRepository : IDisposable
{
    /// <summary>
    /// Set once in a constructor and reused by OpenConnectionAsync; each method opens and disposes
    /// its own connection from it, so no connection outlives a single call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Raised only after a pending change commits in AddPendingChangeCoreAsync; when no signal is
    /// passed, the null instance is used so Raise can be called without a null check.
    /// </summary>
    private readonly ILocalChangeSignal _localChangeSignal;
    /// <summary>
    /// Held by every public write method for all of its database work, so writes through this
    /// instance never overlap; reads skip it. It also makes the generation checks in the
    /// IfGeneration methods and the increment in ResetSyncStateForAccountAsync exclusive. It is not
    /// reentrant, so code holding it calls only the Core helpers, never another public writer.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    // Two concurrent first-time OpenConnectionAsync calls racing EnsureSchemaAsync's
    // destructive steps (notably the one-shot migrations) would re-enter the migration code.
    // Cold start only — once _initialized is true this is never taken.
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    // Repo-level advisory lock that callers take around a load-mutate-save sequence on a
    // single entity, not SQLite isolation.
    private const int EntityLockStripeCount = 64;
    /// <summary>
    /// One semaphore per stripe, all created up front; LockEntityAsync maps an id to one of these
    /// 64 entries, and the array never grows or shrinks after construction.
    /// </summary>
    private readonly SemaphoreSlim[] _entityLockStripes =
        Enumerable.Range(0, EntityLockStripeCount).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// volatile so the unlocked first check in OpenConnectionAsync reads the value set under
    /// _schemaGate; it stays false if EnsureSchemaAsync throws, so the next open retries the whole
    /// schema pass.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Counts account resets for this instance's lifetime; it starts at 0 on construction and is
    /// never persisted, so a generation captured by a caller only has meaning against the same
    /// instance. It is read and incremented with Interlocked.
    /// </summary>
    private long _syncStateGeneration;

    /// <summary>
    /// Used to serialize and deserialize the tags, vocabularies and metadata columns; compact
    /// output keeps each stored JSON value on one line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Hook invoked in RunSchemaMigrationOnceAsync after a migration's ledger row is claimed and
    /// before its SQL runs, with the migration name and the connection's data source; when null,
    /// nothing is called.
    /// </summary>
    internal static Action<string, string>? OnSchemaMigrationClaimedForTests;

    /// <summary>
    /// Reserved sync_metadata key for the sweep watermark. The sweep methods write that row with
    /// last_sync_version 0, which is why HasAnySyncWatermarkAsync, testing version &gt; 0, does not
    /// count it.
    /// </summary>
    private const string OutboxSweepEntityType = "outbox_sweep";

    internal string ConnectionString => _connectionString;

    /// <summary>
    /// Current reset generation. Callers read it before a multi-step sync pass and pass it back to
    /// the IfGeneration methods, which refuse to write once ResetSyncStateForAccountAsync has
    /// bumped it.
    /// </summary>
    public long SyncStateGeneration => Interlocked.Read(ref _syncStateGeneration);

    /// <summary>Creates a repository using the app-data workspace database.</summary>
    public SqliteWorkspaceRepository(ILocalChangeSignal? signal = null)
    {
        _localChangeSignal = signal ?? NullLocalChangeSignal.Instance;

        // The database goes in a subfolder of the user's application-data directory;
        // CreateDirectory does nothing when the folder already exists.
        var dbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik");
        Directory.CreateDirectory(dbFolder);
        var oldDbPath = Path.Combine(dbFolder, "spaces.db");
        var dbPath = Path.Combine(dbFolder, "brasavik.db");
        // spaces.db is moved to the target path only when no file is there yet, so an existing
        // target is never overwritten, and after one move the check is false.
        if (File.Exists(oldDbPath) && !File.Exists(dbPath)) File.Move(oldDbPath, dbPath);
        _connectionString = $"Data Source={dbPath}";
    }

    // Internal seam so tests can target an isolated throwaway database instead of the shared
    // app-data path. Caller owns connection-string lifetime.
    internal SqliteWorkspaceRepository(string connectionString, ILocalChangeSignal? signal = null)
    {
        // This path skips the folder creation and file move of the other constructor and uses the
        // string exactly as given.
        _connectionString = connectionString;
        _localChangeSignal = signal ?? NullLocalChangeSignal.Instance;
    }

    /// <summary>
    /// Acquires a repo-level advisory lock for a single entity (workspace or workspace-entry,
    /// keyed by GUID string) held across a caller's whole load-mutate-save sequence, so
    /// concurrent pushes of the same entity serialize. Release by disposing the returned
    /// handle.
    /// </summary>
    /// <remarks>
    /// Implementation is a fixed-size striped lock keyed by a hash of <paramref name="entityId"/>
    /// rather than a per-entity dictionary entry that would need to be evicted on release, so it
    /// cannot leak over a long-running process's lifetime. Two unrelated entities can only ever
    /// contend on the same stripe by accident, which still serializes them (safe, just a
    /// little coarser).
    /// </remarks>
    public async Task<IDisposable> LockEntityAsync(string entityId)
    {
        // Canonicalize before hashing so different spellings of the same GUID (e.g. upper- vs
        // lowercase hex) land on the same stripe.
        var hash = Guid.TryParse(entityId, out var guid)
            ? guid.GetHashCode()
            : entityId.ToLowerInvariant().GetHashCode();

        // Masking with int.MaxValue clears the sign bit so the modulo is never negative. Example:
        // hash -5 becomes 2147483643, and 2147483643 % 64 is 59, so stripe 59; hash 130 lands on
        // stripe 2.
        var stripe = _entityLockStripes[(hash & int.MaxValue) % EntityLockStripeCount];
        // Waits with no timeout or cancellation token. SemaphoreSlim is not reentrant, so a caller
        // holding one entity lock must not take another, because the two ids can share a stripe
        // and the second wait would never finish.
        await stripe.WaitAsync().ConfigureAwait(false);
        return new EntityLockReleaser(stripe);
    }

    /// <summary>
    /// Returned by LockEntityAsync. It releases its stripe on the first Dispose only, so extra
    /// Dispose calls cannot over-release a semaphore that another entity is waiting on.
    /// </summary>
    private sealed class EntityLockReleaser : IDisposable
    {
        private SemaphoreSlim? _stripe;

        public EntityLockReleaser(SemaphoreSlim stripe)
        {
            _stripe = stripe;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes only one thread observe the non-null value and
            // call Release(), even under a concurrent double Dispose.
            Interlocked.Exchange(ref _stripe, null)?.Release();
        }
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        // SQLite does NOT enforce foreign keys by default — this connection-level pragma is what
        // makes ON DELETE CASCADE on workspace_entries.workspace_id actually fire. Applied on
        // every connection open.
        using var pragmaCmd = conn.CreateCommand();
        pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
        await pragmaCmd.ExecuteNonQueryAsync();
        // Further connection settings from the shared helper, applied before the schema check so
        // the first-open migrations also run with them.
        await SqliteDatabasePragmas.ApplyAsync(conn);

        if (!_initialized)
        {
            // Only callers arriving during a cold start wait here; a second caller blocks until
            // the first finishes the schema pass, then finds the flag set and skips it.
            await _schemaGate.WaitAsync();
            try
            {
                if (!_initialized) // re-check: another caller may have won the race
                {
                    // Runs on the caller's own connection. If it throws, the flag stays false and
                    // the exception reaches the caller, so the schema pass is tried again on the
                    // next open.
                    await EnsureSchemaAsync(conn);
                    _initialized = true;
                }
            }
            finally
            {
                _schemaGate.Release();
            }
        }

        return conn;
    }

    /// <summary>
    /// Each step tolerates an existing database: CREATE IF NOT EXISTS, column adds that ignore
    /// duplicate-column errors, ledger-guarded one-shot deletes, and a backfill that only touches
    /// NULLs. That lets it run on every cold start against the same file.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // workspace_entries.workspace_id cascades only when a workspace row is actually removed.
        // The delete methods in this class only set deleted_at, so they soft-delete entries
        // explicitly instead.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS workspaces (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                status TEXT DEFAULT 'Active',
                tags TEXT,
                vocabularies TEXT,
                metadata TEXT,
                created_at TEXT,
                updated_at TEXT
            );

            CREATE TABLE IF NOT EXISTS workspace_entries (
                id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL REFERENCES workspaces(id) ON DELETE CASCADE,
                entry_type TEXT,
                title TEXT,
                content TEXT,
                metadata TEXT,
                created_at TEXT,
                updated_at TEXT
            );

            CREATE INDEX IF NOT EXISTS idx_workspace_entries_workspace_id ON workspace_entries(workspace_id);
            CREATE INDEX IF NOT EXISTS idx_workspaces_status ON workspaces(status);

            CREATE TABLE IF NOT EXISTS preferred_languages (
                code TEXT PRIMARY KEY,
                display_name TEXT NOT NULL,
                is_default INTEGER DEFAULT 0,
                sort_order INTEGER DEFAULT 0
            );
            """;
        // Base tables must exist before the calls below, because each later step alters workspaces
        // or workspace_entries or depends on tables created in this chain.
        await cmd.ExecuteNonQueryAsync();

        // Migration: add metadata column to workspace_entries if missing
        await MigrateAddColumnAsync(conn, "workspace_entries", "metadata", "TEXT");

        // Sync tables
        await MigrateSyncTablesAsync(conn);

        // Intranet sync tables (paired_devices, intranet_version columns)
        await MigrateIntranetSyncTablesAsync(conn);

        // Add updated_at column to workspace_entries if missing
        await MigrateEntryUpdatedAtAsync(conn);

        // Add deleted_at column to workspaces and workspace_entries if missing
        await MigrateSoftDeleteAsync(conn);
    }

    /// <summary>
    /// Creates the sync tables, then runs the ledger-guarded one-shot cleanups, then adds the
    /// sync_identity columns. schema_migrations is created in the same batch, so it exists before
    /// RunSchemaMigrationOnceAsync first claims a name. sync_apply_failures keeps one row per
    /// entity type and id pair.
    /// </summary>
    private static async Task MigrateSyncTablesAsync(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS sync_metadata (
                entity_type TEXT PRIMARY KEY,
                last_sync_version INTEGER DEFAULT 0,
                last_sync_at TEXT
            );

            CREATE TABLE IF NOT EXISTS pending_changes (
                id TEXT PRIMARY KEY,
                entity_type TEXT NOT NULL,
                entity_id TEXT NOT NULL,
                change_type TEXT NOT NULL,
                payload TEXT,
                created_at TEXT NOT NULL
            );

            -- perf audit A5: without this, the coalesce DELETE in AddPendingChangeCoreAsync
            -- below, every one of the ~19 enqueue call sites across all writers (see
            -- PendingChangeOutbox, which declares the identical index for the same reason),
            -- GetPendingEntityIdsAsync, and the pre-existing NOT EXISTS anti-joins all full-scan
            -- pending_changes on every single write. Column order matches how every query above
            -- filters: entity_type alone (one query) or entity_type + entity_id together (the
            -- rest). IF NOT EXISTS makes declaring it from either this class or
            -- PendingChangeOutbox's own schema init harmless.
            CREATE INDEX IF NOT EXISTS idx_pending_changes_entity_type_entity_id
                ON pending_changes(entity_type, entity_id);

            CREATE TABLE IF NOT EXISTS sync_identity (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                account_id TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS sync_apply_failures (
                entity_type TEXT NOT NULL,
                entity_id TEXT NOT NULL,
                version INTEGER NOT NULL DEFAULT 0,
                reason TEXT,
                attempt_count INTEGER NOT NULL DEFAULT 0,
                first_failed_at TEXT NOT NULL,
                last_attempt_at TEXT NOT NULL,
                quarantined_at TEXT,
                PRIMARY KEY (entity_type, entity_id)
            );

            -- Durable schema-migration ledger (plan 062 D9). Deliberately NOT sync state:
            -- ResetSyncStateForAccountAsync clears sync_metadata wholesale, so a one-shot
            -- marker kept there would be erased by an account switch and re-arm its
            -- migration on the next restart. This table is never touched by that reset.
            CREATE TABLE IF NOT EXISTS schema_migrations (
                name TEXT PRIMARY KEY,
                applied_at TEXT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync();

        // Each name is claimed once per database in schema_migrations. On later starts the claim
        // inserts nothing and the DELETE is skipped, even if matching sync_metadata rows have been
        // written again since.
        await RunSchemaMigrationOnceAsync(conn, "stub_watermark_cleanup_v1",
            "DELETE FROM sync_metadata WHERE entity_type IN ('dictionary_entry', 'settings');");
        await RunSchemaMigrationOnceAsync(conn, "clear_stale_sweep_baseline_v1",
            "DELETE FROM sync_metadata WHERE entity_type = 'outbox_sweep';");

        // These columns start NULL in existing rows; GetScopeVerificationPendingAsync reads NULL
        // as false and GetLastIdentityResetAsync reads a NULL count as 0.
        await MigrateAddColumnAsync(conn, "sync_identity", "last_reset_destroyed_count", "INTEGER");
        await MigrateAddColumnAsync(conn, "sync_identity", "last_reset_at", "TEXT");
        await MigrateAddColumnAsync(conn, "sync_identity", "scope_verification_pending", "INTEGER");
    }

    /// <summary>
    /// paired_devices is only created here; no method in this class reads or writes it. The
    /// intranet_version columns get default 0, so existing rows read 0.
    /// </summary>
    private static async Task MigrateIntranetSyncTablesAsync(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS paired_devices (
                device_id TEXT PRIMARY KEY,
                device_name TEXT NOT NULL,
                platform TEXT NOT NULL,
                auth_token_hash TEXT NOT NULL,
                shared_secret TEXT NOT NULL,
                ecdh_public_key TEXT,
                paired_at TEXT NOT NULL,
                last_sync_at TEXT,
                is_revoked INTEGER DEFAULT 0
            );
            """;
        await cmd.ExecuteNonQueryAsync();

        await MigrateAddColumnAsync(conn, "workspaces", "intranet_version", "INTEGER DEFAULT 0");
        await MigrateAddColumnAsync(conn, "workspace_entries", "intranet_version", "INTEGER DEFAULT 0");
    }

    /// <summary>
    /// Adds a column by attempting the ALTER and treating SQLite's generic error code 1 with a
    /// "duplicate column" message as already done. Any other failure, such as a missing table,
    /// propagates and aborts the schema pass. Table, column and type are interpolated into the SQL,
    /// and every caller here passes literals.
    /// </summary>
    private static async Task MigrateAddColumnAsync(SqliteConnection conn, string table, string column, string type)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 && ex.Message.Contains("duplicate column"))
        {
            // Column already exists — safe to ignore
        }
    }

    // Runs a one-shot migration at most once per database: the ledger row is claimed and the
    // migration SQL executed in the same transaction, so a lost claim rolls back untouched.
    private static async Task RunSchemaMigrationOnceAsync(SqliteConnection conn, string name, string sql)
    {
        // The ledger insert and the migration share this transaction. If the migration SQL throws,
        // disposing the uncommitted transaction rolls back the claim too, so the migration is
        // tried again on the next cold start.
        using var transaction = conn.BeginTransaction();
        using (var claim = conn.CreateCommand())
        {
            claim.Transaction = transaction;
            claim.CommandText = "INSERT OR IGNORE INTO schema_migrations (name, applied_at) VALUES (@name, @now);";
            claim.Parameters.AddWithValue("@name", name);
            claim.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            // INSERT OR IGNORE reports 0 rows when the name is already in the ledger; that is the
            // already-applied case, and nothing else runs.
            if (await claim.ExecuteNonQueryAsync() == 0)
            {
                transaction.Rollback();
                return;
            }
        }

        OnSchemaMigrationClaimedForTests?.Invoke(name, conn.DataSource);

        using (var migrate = conn.CreateCommand())
        {
            migrate.Transaction = transaction;
            migrate.CommandText = sql;
            await migrate.ExecuteNonQueryAsync();
        }

        // The ledger row and the migration's effect become visible together.
        transaction.Commit();
    }

    /// <summary>
    /// Adds updated_at if needed, then copies created_at into any row whose updated_at is NULL.
    /// This runs on every cold start, and once all rows are filled the WHERE matches nothing.
    /// CreateEntryAsync always writes updated_at, so it only touches rows written without one.
    /// </summary>
    private static async Task MigrateEntryUpdatedAtAsync(SqliteConnection conn)
    {
        await MigrateAddColumnAsync(conn, "workspace_entries", "updated_at", "TEXT");

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE workspace_entries SET updated_at = created_at WHERE updated_at IS NULL;
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// deleted_at starts NULL for every existing row, which all the live-row queries here treat as
    /// not deleted.
    /// </summary>
    private static async Task MigrateSoftDeleteAsync(SqliteConnection conn)
    {
        await MigrateAddColumnAsync(conn, "workspaces", "deleted_at", "TEXT");
        await MigrateAddColumnAsync(conn, "workspace_entries", "deleted_at", "TEXT");
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Workspace>> GetAllAsync()
    {
        // Soft-deleted workspaces are excluded, and rows are ordered by name with SQLite's default
        // text comparison. The column list must stay in the order ReadWorkspace reads by position.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, status, tags, vocabularies, metadata, created_at, updated_at FROM workspaces WHERE deleted_at IS NULL ORDER BY name;";
        var results = new List<Workspace>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(ReadWorkspace(reader));
        }
        return results;
    }

    /// <inheritdoc />
    public async Task<Workspace?> GetByIdAsync(Guid id)
    {
        // Returns null both for a missing id and for a soft-deleted one;
        // GetByIdIncludingDeletedAsync tells them apart. Ids are bound as Guid.ToString(), the
        // form every insert here writes, so matching is exact text equality.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, status, tags, vocabularies, metadata, created_at, updated_at FROM workspaces WHERE id = @id AND deleted_at IS NULL;";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadWorkspace(reader) : null;
    }

    /// <summary>
    /// Includes soft-deleted rows (non-null <c>deleted_at</c>) — reconciling, not browsing.
    /// </summary>
    public async Task<Workspace?> GetByIdIncludingDeletedAsync(Guid id)
    {
        // Same columns and reader as GetByIdAsync without the deleted_at filter; rows removed
        // through the delete methods come back with status Deleted.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, status, tags, vocabularies, metadata, created_at, updated_at FROM workspaces WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadWorkspace(reader) : null;
    }

    /// <inheritdoc />
    public async Task CreateAsync(Workspace workspace)
    {
        // Inserting an id that already exists fails on the primary key, even when that row is
        // soft-deleted; UpdateAsync is the path that revives such a row.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO workspaces (id, name, status, tags, vocabularies, metadata, created_at, updated_at)
                VALUES (@id, @name, @status, @tags, @vocabularies, @metadata, @created_at, @updated_at);
                """;
            cmd.Parameters.AddWithValue("@id", workspace.Id.ToString());
            cmd.Parameters.AddWithValue("@name", workspace.Name);
            cmd.Parameters.AddWithValue("@status", workspace.Status.ToString());
            // Tags and vocabularies are always serialized, even when empty, while a null Metadata
            // is stored as SQL NULL; ReadWorkspace maps each case back.
            cmd.Parameters.AddWithValue("@tags", JsonSerializer.Serialize(workspace.Tags, JsonOptions));
            cmd.Parameters.AddWithValue("@vocabularies", JsonSerializer.Serialize(workspace.Vocabularies, JsonOptions));
            cmd.Parameters.AddWithValue("@metadata", workspace.Metadata != null ? JsonSerializer.Serialize(workspace.Metadata, JsonOptions) : DBNull.Value);
            // Timestamps are stored as round-trip ("O") strings, and the sweep queries compare
            // these strings against a watermark in the same format.
            cmd.Parameters.AddWithValue("@created_at", workspace.CreatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("@updated_at", workspace.UpdatedAtUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task UpdateAsync(Workspace workspace)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            // created_at is never changed here. An id with no row updates nothing and raises no
            // error.
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            // WHERE id only (not AND deleted_at IS NULL): an update also revives a soft-deleted
            // row by clearing deleted_at.
            cmd.CommandText = """
                UPDATE workspaces SET name = @name, status = @status, tags = @tags, vocabularies = @vocabularies,
                    metadata = @metadata, updated_at = @updated_at, deleted_at = NULL
                WHERE id = @id;
                """;
            cmd.Parameters.AddWithValue("@id", workspace.Id.ToString());
            cmd.Parameters.AddWithValue("@name", workspace.Name);
            cmd.Parameters.AddWithValue("@status", workspace.Status.ToString());
            cmd.Parameters.AddWithValue("@tags", JsonSerializer.Serialize(workspace.Tags, JsonOptions));
            cmd.Parameters.AddWithValue("@vocabularies", JsonSerializer.Serialize(workspace.Vocabularies, JsonOptions));
            cmd.Parameters.AddWithValue("@metadata", workspace.Metadata != null ? JsonSerializer.Serialize(workspace.Metadata, JsonOptions) : DBNull.Value);
            cmd.Parameters.AddWithValue("@updated_at", workspace.UpdatedAtUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public Task DeleteAsync(Guid id) => DeleteAsync(id, DateTime.UtcNow);

    /// <summary>
    /// Soft-deletes only the workspace row, leaving its entries untouched.
    /// </summary>
    public async Task DeleteWorkspaceRowAsync(Guid id, DateTime deletedAtUtc)
    {
        // Formatted once, so deleted_at and updated_at get the identical string. The deleted_at IS
        // NULL guard keeps the first deletion time on repeat calls. Unlike DeleteAsync, the
        // entries are left live.
        var now = deletedAtUtc.ToString("O");
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE workspaces SET status = 'Deleted', deleted_at = @now, updated_at = @now
                WHERE id = @id AND deleted_at IS NULL;
                """;
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@now", now);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, DateTime deletedAtUtc)
    {
        // The workspace row and its live entries share one timestamp, so the sweep sees them all
        // with the same COALESCE(deleted_at, updated_at) value.
        var now = deletedAtUtc.ToString("O");
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE workspaces SET status = 'Deleted', deleted_at = @now, updated_at = @now
                WHERE id = @id AND deleted_at IS NULL;
                """;
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@now", now);
            await cmd.ExecuteNonQueryAsync();

            // Entries are soft-deleted explicitly because the cascade fires only when a workspace
            // row is removed, which no method here does. Entries that were already deleted keep
            // their earlier time.
            await using var entryCmd = conn.CreateCommand();
            entryCmd.CommandText = """
                UPDATE workspace_entries SET deleted_at = @now, updated_at = @now
                WHERE workspace_id = @id AND deleted_at IS NULL;
                """;
            entryCmd.Parameters.AddWithValue("@id", id.ToString());
            entryCmd.Parameters.AddWithValue("@now", now);
            await entryCmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WorkspaceEntry>> GetEntriesByWorkspaceIdAsync(Guid workspaceId)
    {
        // Lists only live entries of the workspace; it does not check whether the workspace itself
        // is soft-deleted.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        // Orders by the metadata JSON's category, with a missing category or NULL metadata sorting
        // as CustomInstruction, then by the created_at text. Example: an entry without a category
        // sorts among entries whose category is CustomInstruction.
        cmd.CommandText = """
            SELECT id, workspace_id, entry_type, title, content, metadata, created_at, updated_at
            FROM workspace_entries WHERE workspace_id = @workspace_id AND deleted_at IS NULL
            ORDER BY COALESCE(json_extract(metadata, '$.category'), 'CustomInstruction'), created_at;
            """;
        cmd.Parameters.AddWithValue("@workspace_id", workspaceId.ToString());
        var entries = new List<WorkspaceEntry>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            entries.Add(ReadEntry(reader));
        }
        return entries;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Guid>> GetLiveEntryIdsAsync()
    {
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        // Returns ids of every non-deleted entry in every workspace, including entries whose
        // workspace is soft-deleted only as a row.
        cmd.CommandText = "SELECT id FROM workspace_entries WHERE deleted_at IS NULL;";
        var ids = new List<Guid>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Rows whose id does not parse as a GUID are skipped instead of failing the whole
            // list.
            if (Guid.TryParse(reader.GetString(0), out var id)) ids.Add(id);
        }
        return ids;
    }

    /// <inheritdoc />
    public async Task CreateEntryAsync(WorkspaceEntry entry)
    {
        // Foreign keys are enforced on this connection, so workspace_id must match a workspaces
        // row; a soft-deleted workspace still has its row and passes the check.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO workspace_entries (id, workspace_id, entry_type, title, content, metadata, created_at, updated_at)
                VALUES (@id, @workspace_id, @entry_type, @title, @content, @metadata, @created_at, @updated_at);
                """;
            cmd.Parameters.AddWithValue("@id", entry.Id.ToString());
            cmd.Parameters.AddWithValue("@workspace_id", entry.WorkspaceId.ToString());
            cmd.Parameters.AddWithValue("@entry_type", entry.EntryType.ToString());
            cmd.Parameters.AddWithValue("@title", entry.Title);
            cmd.Parameters.AddWithValue("@content", entry.Content);
            cmd.Parameters.AddWithValue("@metadata", entry.Metadata != null ? JsonSerializer.Serialize(entry.Metadata, JsonOptions) : DBNull.Value);
            cmd.Parameters.AddWithValue("@created_at", entry.CreatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("@updated_at", entry.UpdatedAtUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task UpdateEntryAsync(WorkspaceEntry entry)
    {
        // workspace_id and created_at are left as they are; UpdateEntryWorkspaceAsync is the
        // method that moves an entry.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            // WHERE id only — same revive-on-update rationale as UpdateAsync above.
            cmd.CommandText = """
                UPDATE workspace_entries SET entry_type = @entry_type, title = @title, content = @content,
                    metadata = @metadata, updated_at = @updated_at, deleted_at = NULL
                WHERE id = @id;
                """;
            cmd.Parameters.AddWithValue("@id", entry.Id.ToString());
            cmd.Parameters.AddWithValue("@entry_type", entry.EntryType.ToString());
            cmd.Parameters.AddWithValue("@title", entry.Title);
            cmd.Parameters.AddWithValue("@content", entry.Content);
            cmd.Parameters.AddWithValue("@metadata", entry.Metadata != null ? JsonSerializer.Serialize(entry.Metadata, JsonOptions) : DBNull.Value);
            cmd.Parameters.AddWithValue("@updated_at", entry.UpdatedAtUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public Task DeleteEntryAsync(Guid entryId) => DeleteEntryAsync(entryId, DateTime.UtcNow);

    /// <inheritdoc />
    public async Task DeleteEntryAsync(Guid entryId, DateTime deletedAtUtc)
    {
        // Same single-timestamp, first-deletion-wins behavior as the workspace deletes, for one
        // entry.
        var now = deletedAtUtc.ToString("O");
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE workspace_entries SET deleted_at = @now, updated_at = @now
                WHERE id = @id AND deleted_at IS NULL;
                """;
            cmd.Parameters.AddWithValue("@id", entryId.ToString());
            cmd.Parameters.AddWithValue("@now", now);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Workspace>> GetActiveAsync()
    {
        // Status must equal "Active" exactly as Status.ToString() stored it, and deleted_at must
        // be NULL.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, status, tags, vocabularies, metadata, created_at, updated_at FROM workspaces WHERE status = 'Active' AND deleted_at IS NULL ORDER BY name;";
        var results = new List<Workspace>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(ReadWorkspace(reader));
        }
        return results;
    }

    /// <summary>
    /// Reads by column position, so each SELECT feeding it lists id, name, status, tags,
    /// vocabularies, metadata, created_at, updated_at in that order. Guid.Parse and Enum.Parse
    /// throw on values they do not recognize. NULL tags or vocabularies, or JSON null, become empty
    /// lists, while NULL metadata stays null.
    /// </summary>
    private static Workspace ReadWorkspace(SqliteDataReader reader)
    {
        var tagsJson = reader.IsDBNull(3) ? null : reader.GetString(3);
        var vocabulariesJson = reader.IsDBNull(4) ? null : reader.GetString(4);
        var metadataJson = reader.IsDBNull(5) ? null : reader.GetString(5);
        // DateTime.Parse turns an "O" string ending in Z into local time, and ToUniversalTime
        // converts it back, so the properties hold UTC values.
        var workspace = new Workspace
        {
            Id = Guid.Parse(reader.GetString(0)),
            Name = reader.GetString(1),
            Status = Enum.Parse<WorkspaceStatus>(reader.GetString(2)),
            Tags = tagsJson != null ? JsonSerializer.Deserialize<List<string>>(tagsJson, JsonOptions) ?? new() : new(),
            Vocabularies = vocabulariesJson != null ? JsonSerializer.Deserialize<List<string>>(vocabulariesJson, JsonOptions) ?? new() : new(),
            Metadata = metadataJson != null ? JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataJson, JsonOptions) : null,
            CreatedAtUtc = DateTime.Parse(reader.GetString(6)).ToUniversalTime(),
            UpdatedAtUtc = DateTime.Parse(reader.GetString(7)).ToUniversalTime()
        };
        // Normalize legacy stored values on every read.
        workspace.NormalizeLegacyTextModelSentinel();
        return workspace;
    }

    /// <summary>
    /// Same positional layout as ReadWorkspace, for entry SELECTs. NULL title or content becomes an
    /// empty string, and a NULL updated_at falls back to created_at, matching the backfill in
    /// MigrateEntryUpdatedAtAsync.
    /// </summary>
    private static WorkspaceEntry ReadEntry(SqliteDataReader reader)
    {
        var metadataJson = reader.IsDBNull(5) ? null : reader.GetString(5);
        return new WorkspaceEntry
        {
            Id = Guid.Parse(reader.GetString(0)),
            WorkspaceId = Guid.Parse(reader.GetString(1)),
            EntryType = Enum.Parse<WorkspaceEntryType>(reader.GetString(2)),
            Title = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            Content = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            Metadata = metadataJson != null ? JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataJson, JsonOptions) : null,
            CreatedAtUtc = DateTime.Parse(reader.GetString(6)).ToUniversalTime(),
            UpdatedAtUtc = reader.IsDBNull(7) ? DateTime.Parse(reader.GetString(6)).ToUniversalTime() : DateTime.Parse(reader.GetString(7)).ToUniversalTime()
        };
    }

    /// <inheritdoc />
    public async Task UpdateEntryWorkspaceAsync(Guid entryId, Guid newWorkspaceId)
    {
        // updated_at is set to the current time rather than a caller's value, and there is no
        // deleted_at filter, so a soft-deleted entry can be moved too. The new workspace id must
        // exist as a row because of the foreign key.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE workspace_entries SET workspace_id = @new_workspace_id, updated_at = @updated_at WHERE id = @id;";
            cmd.Parameters.AddWithValue("@updated_at", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("@id", entryId.ToString());
            cmd.Parameters.AddWithValue("@new_workspace_id", newWorkspaceId.ToString());
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<WorkspaceEntry?> GetEntryByIdAsync(Guid entryId)
    {
        // Returns null for a missing or soft-deleted entry.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, workspace_id, entry_type, title, content, metadata, created_at, updated_at
            FROM workspace_entries WHERE id = @id AND deleted_at IS NULL;
            """;
        cmd.Parameters.AddWithValue("@id", entryId.ToString());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadEntry(reader) : null;
    }

    /// <summary>
    /// Includes soft-deleted rows (non-null <c>deleted_at</c>) — reconciling, not browsing.
    /// </summary>
    public async Task<WorkspaceEntry?> GetEntryByIdIncludingDeletedAsync(Guid entryId)
    {
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, workspace_id, entry_type, title, content, metadata, created_at, updated_at
            FROM workspace_entries WHERE id = @id;
            """;
        cmd.Parameters.AddWithValue("@id", entryId.ToString());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadEntry(reader) : null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the semaphores need disposing, since no connection is kept between calls. A write
        // or lock call after Dispose fails with ObjectDisposedException from its semaphore.
        _writeSemaphore.Dispose();
        _schemaGate.Dispose();
        foreach (var stripe in _entityLockStripes) stripe.Dispose();
    }

    // --- Sync infrastructure methods ---

    /// <inheritdoc />
    public async Task<long> GetSyncVersionAsync(string entityType)
    {
        // A missing row, or a stored value that is not an integer, reads as version 0.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_sync_version FROM sync_metadata WHERE entity_type = @entity_type;";
        cmd.Parameters.AddWithValue("@entity_type", entityType);
        var result = await cmd.ExecuteScalarAsync();
        return result is long version ? version : 0L;
    }

    /// <inheritdoc />
    public async Task SetSyncVersionAsync(string entityType, long version)
    {
        await _writeSemaphore.WaitAsync();
        try { await SetSyncVersionCoreAsync(entityType, version); }
        finally { _writeSemaphore.Release(); }
    }

    /// <summary>
    /// Writes only if no account reset has happened since the caller read SyncStateGeneration, and
    /// returns false without writing otherwise. The check and the write run under _writeSemaphore,
    /// which ResetSyncStateForAccountAsync also holds while bumping the counter, so no reset can
    /// land between them.
    /// </summary>
    public async Task<bool> SetSyncVersionIfGenerationAsync(string entityType, long version, long expectedGeneration)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            if (Interlocked.Read(ref _syncStateGeneration) != expectedGeneration)
                return false;
            await SetSyncVersionCoreAsync(entityType, version);
            return true;
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <summary>
    /// Upserts one row per entity type; last_sync_at records the local time of this write.
    /// </summary>
    private async Task SetSyncVersionCoreAsync(string entityType, long version)
    {
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO sync_metadata (entity_type, last_sync_version, last_sync_at)
            VALUES (@entity_type, @version, @now)
            ON CONFLICT(entity_type) DO UPDATE SET last_sync_version = @version, last_sync_at = @now;
            """;
        cmd.Parameters.AddWithValue("@entity_type", entityType);
        cmd.Parameters.AddWithValue("@version", version);
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <inheritdoc />
    public async Task AddPendingChangeAsync(PendingChange change)
    {
        await _writeSemaphore.WaitAsync();
        try { await AddPendingChangeCoreAsync(change); }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task<bool> AddPendingChangeIfGenerationAsync(PendingChange change, long expectedGeneration)
    {
        // Same generation guard as SetSyncVersionIfGenerationAsync; false means the change was
        // dropped, not queued.
        await _writeSemaphore.WaitAsync();
        try
        {
            if (Interlocked.Read(ref _syncStateGeneration) != expectedGeneration)
                return false;
            await AddPendingChangeCoreAsync(change);
            return true;
        }
        finally { _writeSemaphore.Release(); }
    }

    // Coalesces the outbox: a delete replaces every queued change for the entity, an upsert
    // replaces only a queued upsert. The delete and the insert share one transaction.
    private async Task AddPendingChangeCoreAsync(PendingChange change)
    {
        // Example: a queued upsert followed by a delete leaves only the delete, while a queued
        // delete followed by an upsert keeps both, because the upsert path removes only earlier
        // upserts. Any change type other than "delete" takes the upsert path.
        await using var conn = await OpenConnectionAsync();
        // If either command throws, the transaction is disposed uncommitted and rolled back, so
        // the coalesce DELETE never takes effect without its INSERT.
        using (var transaction = conn.BeginTransaction())
        {
            var coalesceCmd = conn.CreateCommand();
            try
            {
                coalesceCmd.Transaction = transaction;
                coalesceCmd.CommandText = change.ChangeType == "delete"
                    ? "DELETE FROM pending_changes WHERE entity_type = @entity_type AND entity_id = @entity_id;"
                    : "DELETE FROM pending_changes WHERE entity_type = @entity_type AND entity_id = @entity_id AND change_type = 'upsert';";
                coalesceCmd.Parameters.AddWithValue("@entity_type", change.EntityType);
                coalesceCmd.Parameters.AddWithValue("@entity_id", change.EntityId);
                await coalesceCmd.ExecuteNonQueryAsync();
            }
            finally
            {
                coalesceCmd?.Dispose();
            }

            coalesceCmd = conn.CreateCommand();
            try
            {
                coalesceCmd.Transaction = transaction;
                coalesceCmd.CommandText = """
                    INSERT INTO pending_changes (id, entity_type, entity_id, change_type, payload, created_at)
                    VALUES (@id, @entity_type, @entity_id, @change_type, @payload, @created_at);
                    """;
                // change.Id is the primary key, so an id still present after the coalesce makes
                // the insert fail and rolls everything back.
                coalesceCmd.Parameters.AddWithValue("@id", change.Id);
                coalesceCmd.Parameters.AddWithValue("@entity_type", change.EntityType);
                coalesceCmd.Parameters.AddWithValue("@entity_id", change.EntityId);
                coalesceCmd.Parameters.AddWithValue("@change_type", change.ChangeType);
                coalesceCmd.Parameters.AddWithValue("@payload", (object?)change.Payload ?? DBNull.Value);
                coalesceCmd.Parameters.AddWithValue("@created_at", change.CreatedAt.ToString("O"));
                await coalesceCmd.ExecuteNonQueryAsync();
            }
            finally
            {
                coalesceCmd?.Dispose();
            }

            transaction.Commit();
            // Raised only after commit, so a listener never hears about a rolled-back change; it
            // fires while the caller still holds _writeSemaphore.
            _localChangeSignal.Raise();
        }
    }

    /// <inheritdoc />
    public async Task<DateTime?> GetOutboxSweepWatermarkAsync()
    {
        // Returns null when the sweep row does not exist, as after ResetSyncWatermarksAsync or
        // ClearOutboxSweepWatermarkAsync, or when its last_sync_at is NULL.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_sync_at FROM sync_metadata WHERE entity_type = @entity_type;";
        cmd.Parameters.AddWithValue("@entity_type", OutboxSweepEntityType);
        return await cmd.ExecuteScalarAsync() is string raw ? DateTime.Parse(raw).ToUniversalTime() : null;
    }

    /// <inheritdoc />
    public async Task SetOutboxSweepWatermarkAsync(DateTime watermarkUtc)
    {
        await _writeSemaphore.WaitAsync();
        try { await SetOutboxSweepWatermarkCoreAsync(watermarkUtc); }
        finally { _writeSemaphore.Release(); }
    }

    /// <summary>
    /// Same generation guard as the other IfGeneration writers, applied to the sweep watermark.
    /// </summary>
    public async Task<bool> SetOutboxSweepWatermarkIfGenerationAsync(DateTime watermarkUtc, long expectedGeneration)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            if (Interlocked.Read(ref _syncStateGeneration) != expectedGeneration)
                return false;
            await SetOutboxSweepWatermarkCoreAsync(watermarkUtc);
            return true;
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <summary>
    /// Removes only the sweep row, so GetOutboxSweepWatermarkAsync returns null afterwards while
    /// other sync_metadata rows stay.
    /// </summary>
    public async Task ClearOutboxSweepWatermarkAsync()
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM sync_metadata WHERE entity_type = @entity_type;";
            cmd.Parameters.AddWithValue("@entity_type", OutboxSweepEntityType);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <summary>
    /// On conflict only last_sync_at changes, so an existing row keeps its last_sync_version; a new
    /// row starts at 0.
    /// </summary>
    private async Task SetOutboxSweepWatermarkCoreAsync(DateTime watermarkUtc)
    {
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO sync_metadata (entity_type, last_sync_version, last_sync_at)
            VALUES (@entity_type, 0, @watermark)
            ON CONFLICT(entity_type) DO UPDATE SET last_sync_at = @watermark;
            """;
        cmd.Parameters.AddWithValue("@entity_type", OutboxSweepEntityType);
        cmd.Parameters.AddWithValue("@watermark", watermarkUtc.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OutboxSweepCandidate>> GetOutboxSweepCandidatesAsync(DateTime sinceUtc)
    {
        // The watermark test compares TEXT values, so its order follows the round-trip strings
        // written here. The id column carries the stored id string, and a non-NULL deleted_at sets
        // the candidate's deleted flag.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        // Soft-deleted rows are selected too (COALESCE(deleted_at, updated_at)), so a delete is
        // enqueued before the watermark advances past it. Rows that already have a queued
        // change are skipped.
        cmd.CommandText = """
            SELECT 'workspace' AS entity_type, id, deleted_at FROM workspaces
            WHERE COALESCE(deleted_at, updated_at) > @since
              AND NOT EXISTS (SELECT 1 FROM pending_changes p
                              WHERE p.entity_type = 'workspace' AND p.entity_id = workspaces.id)
            UNION ALL
            SELECT 'workspace_entry' AS entity_type, id, deleted_at FROM workspace_entries
            WHERE COALESCE(deleted_at, updated_at) > @since
              AND NOT EXISTS (SELECT 1 FROM pending_changes p
                              WHERE p.entity_type = 'workspace_entry' AND p.entity_id = workspace_entries.id);
            """;
        cmd.Parameters.AddWithValue("@since", sinceUtc.ToString("O"));
        var candidates = new List<OutboxSweepCandidate>();
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                candidates.Add(new OutboxSweepCandidate(
                    reader.GetString(0),
                    reader.GetString(1),
                    !reader.IsDBNull(2)));
            }
        }
        // The other tables are appended on the same connection with the same watermark.
        await AppendNewSyncTypeCandidatesAsync(conn, sinceUtc, candidates);
        return candidates;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OutboxSweepCandidate>> GetAllReconciliationCandidatesAsync()
    {
        // Reconciliation lists every workspace and entry row, deleted or not, that has no queued
        // change; the other tables are then appended with no time filter.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT 'workspace' AS entity_type, id, deleted_at FROM workspaces
            WHERE NOT EXISTS (SELECT 1 FROM pending_changes p
                              WHERE p.entity_type = 'workspace' AND p.entity_id = workspaces.id)
            UNION ALL
            SELECT 'workspace_entry' AS entity_type, id, deleted_at FROM workspace_entries
            WHERE NOT EXISTS (SELECT 1 FROM pending_changes p
                              WHERE p.entity_type = 'workspace_entry' AND p.entity_id = workspace_entries.id);
            """;
        var candidates = new List<OutboxSweepCandidate>();
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                candidates.Add(new OutboxSweepCandidate(
                    reader.GetString(0),
                    reader.GetString(1),
                    !reader.IsDBNull(2)));
            }
        }
        await AppendNewSyncTypeCandidatesAsync(conn, null, candidates);
        return candidates;
    }

    /// <summary>
    /// Sweep source parity for the natural-key entity types (command groups,
    /// commands, app favorites, recognition words) and AI providers/models:
    /// reconcile mode enumerates every local row; delta mode filters on
    /// <c>COALESCE(deleted_at, updated_at) &gt; @since</c>. Entity ids are DERIVED via the
    /// shared <see cref="SyncNaturalKey"/> derivations, compared against an in-memory set of
    /// pending entity ids first (no SQL function registration needed on this connection).
    /// </summary>
    /// <remarks>
    /// Each table is probed first via <c>pragma_table_info</c> and skipped when it does not yet
    /// carry both the <c>updated_at</c> and <c>deleted_at</c> columns.
    /// </remarks>
    private static async Task AppendNewSyncTypeCandidatesAsync(
        SqliteConnection connection, DateTime? sinceUtc, List<OutboxSweepCandidate> results)
    {
        // Tables are appended in a fixed order (providers, models, command groups, commands,
        // favorites, recognition words). Each is checked on its own, so a table that is not ready
        // only drops its own candidates.
        if (await TableIsSyncReadyAsync(connection, "ai_providers").ConfigureAwait(false))
        {
            await AppendAiProviderCandidatesAsync(connection, sinceUtc, results).ConfigureAwait(false);
        }

        if (await TableIsSyncReadyAsync(connection, "ai_models").ConfigureAwait(false))
        {
            await AppendAiModelCandidatesAsync(connection, sinceUtc, results).ConfigureAwait(false);
        }

        if (await TableIsSyncReadyAsync(connection, "command_mapping_groups").ConfigureAwait(false))
        {
            await AppendNaturalKeyCandidatesAsync(
                connection, sinceUtc, results,
                entityType: "command_mapping_group",
                table: "command_mapping_groups",
                keyColumn: "name",
                extraWhere: null,
                deriveEntityId: SyncNaturalKey.ForCommandMappingGroup).ConfigureAwait(false);
        }

        if (await TableIsSyncReadyAsync(connection, "command_mappings").ConfigureAwait(false))
        {
            await AppendNaturalKeyCandidatesAsync(
                connection, sinceUtc, results,
                entityType: "command_mapping",
                table: "command_mappings",
                keyColumn: "spoken_phrase",
                extraWhere: null,
                deriveEntityId: SyncNaturalKey.ForCommandMapping).ConfigureAwait(false);
        }

        if (await TableIsSyncReadyAsync(connection, "app_favorites").ConfigureAwait(false))
        {
            await AppendNaturalKeyCandidatesAsync(
                connection, sinceUtc, results,
                entityType: "app_favorite",
                table: "app_favorites",
                keyColumn: "app_identifier",
                extraWhere: null,
                deriveEntityId: SyncNaturalKey.ForAppFavorite).ConfigureAwait(false);
        }

        // Only user-manual recognition words are syncable — seeded system rows stay out of
        // the sync scope.
        if (await TableIsSyncReadyAsync(connection, "custom_vocabulary").ConfigureAwait(false))
        {
            await AppendNaturalKeyCandidatesAsync(
                connection, sinceUtc, results,
                entityType: "recognition_word",
                table: "custom_vocabulary",
                keyColumn: "word",
                extraWhere: "source = 'manual'",
                deriveEntityId: SyncNaturalKey.ForRecognitionWord).ConfigureAwait(false);
        }
    }

    private static async Task<bool> TableIsSyncReadyAsync(
        SqliteConnection connection, string tableName)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + tableName + "') "
                        + "WHERE name IN ('updated_at', 'deleted_at');";
        var result = Convert.ToInt64(
            await cmd.ExecuteScalarAsync().ConfigureAwait(false) ?? 0L,
            System.Globalization.CultureInfo.InvariantCulture);
        return result == 2L;
    }

    private static async Task AppendNaturalKeyCandidatesAsync(
        SqliteConnection connection, DateTime? sinceUtc, List<OutboxSweepCandidate> results,
        string entityType, string table, string keyColumn, string? extraWhere,
        Func<string, string> deriveEntityId)
    {
        var pending = await GetPendingEntityIdsAsync(connection, entityType).ConfigureAwait(false);
        var filters = new List<string>();
        if (extraWhere != null) filters.Add(extraWhere);
        if (sinceUtc.HasValue) filters.Add("COALESCE(deleted_at, updated_at) > @since");
        var where = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : string.Empty;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT {keyColumn}, deleted_at FROM {table} {where};";
        if (sinceUtc.HasValue) cmd.Parameters.AddWithValue("@since", sinceUtc.Value.ToString("O"));
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var entityId = deriveEntityId(reader.GetString(0));
            // The set compares ordinally, so the derived id must match the stored entity_id
            // exactly, case included.
            if (!pending.Contains(entityId))
            {
                results.Add(new OutboxSweepCandidate(
                    entityType,
                    entityId,
                    !reader.IsDBNull(1)));
            }
        }
    }

    /// <summary>
    /// Provider ids are stored directly, so the pending check stays in SQL as NOT EXISTS. Rows with
    /// is_built_in other than 0 are never candidates.
    /// </summary>
    private static async Task AppendAiProviderCandidatesAsync(
        SqliteConnection connection, DateTime? sinceUtc, List<OutboxSweepCandidate> results)
    {
        var filters = new List<string> { "is_built_in = 0" };
        if (sinceUtc.HasValue) filters.Add("COALESCE(deleted_at, updated_at) > @since");
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT id, deleted_at FROM ai_providers "
                        + "WHERE " + string.Join(" AND ", filters) + " "
                        + "  AND NOT EXISTS (SELECT 1 FROM pending_changes p "
                        + "                  WHERE p.entity_type = 'ai_provider' AND p.entity_id = ai_providers.id);";
        if (sinceUtc.HasValue) cmd.Parameters.AddWithValue("@since", sinceUtc.Value.ToString("O"));
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            results.Add(new OutboxSweepCandidate("ai_provider", reader.GetString(0), !reader.IsDBNull(1)));
        }
    }

    /// <summary>
    /// Lists only models whose provider has is_built_in = 0, and the delta filter uses the model's
    /// own timestamps, not the provider's. The entity id is derived from provider_id and model_id,
    /// so pending ids are filtered in memory as for natural keys.
    /// </summary>
    private static async Task AppendAiModelCandidatesAsync(
        SqliteConnection connection, DateTime? sinceUtc, List<OutboxSweepCandidate> results)
    {
        var pending = await GetPendingEntityIdsAsync(connection, "ai_model").ConfigureAwait(false);
        var filters = new List<string> { "p.is_built_in = 0" };
        if (sinceUtc.HasValue) filters.Add("COALESCE(m.deleted_at, m.updated_at) > @since");
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT m.provider_id, m.model_id, m.deleted_at "
                        + "FROM ai_models m "
                        + "JOIN ai_providers p ON p.id = m.provider_id "
                        + "WHERE " + string.Join(" AND ", filters) + ";";
        if (sinceUtc.HasValue) cmd.Parameters.AddWithValue("@since", sinceUtc.Value.ToString("O"));
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var entityId = SyncNaturalKey.ForAiModel(reader.GetString(0), reader.GetString(1));
            if (!pending.Contains(entityId))
            {
                results.Add(new OutboxSweepCandidate("ai_model", entityId, !reader.IsDBNull(2)));
            }
        }
    }

    /// <summary>
    /// Ordinal set of every queued entity id for one type; a queued delete counts as well, so any
    /// entity with a pending change is skipped.
    /// </summary>
    private static async Task<HashSet<string>> GetPendingEntityIdsAsync(
        SqliteConnection connection, string entityType)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT entity_id FROM pending_changes WHERE entity_type = @entity_type;";
        cmd.Parameters.AddWithValue("@entity_type", entityType);
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PendingChange>> GetPendingChangesAsync()
    {
        // Sorted by created_at text, then by rowid, so changes stamped with the same time come
        // back in insertion order.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, entity_type, entity_id, change_type, payload, created_at FROM pending_changes ORDER BY created_at, rowid;";
        var changes = new List<PendingChange>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            changes.Add(new PendingChange
            {
                Id = reader.GetString(0),
                EntityType = reader.GetString(1),
                EntityId = reader.GetString(2),
                ChangeType = reader.GetString(3),
                Payload = reader.IsDBNull(4) ? null : reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5)).ToUniversalTime()
            });
        }
        return changes;
    }

    /// <inheritdoc />
    public async Task DeletePendingChangeAsync(string id)
    {
        // Deleting an id that is not queued affects nothing and raises no error.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM pending_changes WHERE id = @id;";
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task<int> RecordSyncApplyFailureAsync(string entityType, string entityId, long version, string? reason)
    {
        // The upsert and the read-back run as one command; ExecuteScalarAsync returns the first
        // column of the first result row, which comes from the SELECT, since the INSERT returns no
        // rows.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            // A repeat failure at the same version increments attempt_count and keeps
            // first_failed_at and any quarantine; a different version restarts the record.
            // Example: a row at version 7 with 2 attempts becomes 3 on another version-7 failure,
            // but a version-8 failure resets it to 1, clears quarantined_at and sets
            // first_failed_at to now.
            cmd.CommandText = """
                INSERT INTO sync_apply_failures
                    (entity_type, entity_id, version, reason, attempt_count, first_failed_at, last_attempt_at, quarantined_at)
                VALUES (@entity_type, @entity_id, @version, @reason, 1, @now, @now, NULL)
                ON CONFLICT(entity_type, entity_id) DO UPDATE SET
                    attempt_count = CASE WHEN sync_apply_failures.version = excluded.version
                                         THEN sync_apply_failures.attempt_count + 1 ELSE 1 END,
                    quarantined_at = CASE WHEN sync_apply_failures.version = excluded.version
                                          THEN sync_apply_failures.quarantined_at ELSE NULL END,
                    first_failed_at = CASE WHEN sync_apply_failures.version = excluded.version
                                           THEN sync_apply_failures.first_failed_at ELSE excluded.first_failed_at END,
                    version = excluded.version,
                    reason = excluded.reason,
                    last_attempt_at = excluded.last_attempt_at;
                SELECT attempt_count FROM sync_apply_failures
                WHERE entity_type = @entity_type AND entity_id = @entity_id;
                """;
            cmd.Parameters.AddWithValue("@entity_type", entityType);
            cmd.Parameters.AddWithValue("@entity_id", entityId);
            cmd.Parameters.AddWithValue("@version", version);
            cmd.Parameters.AddWithValue("@reason", (object?)reason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            var count = await cmd.ExecuteScalarAsync();
            // Falls back to 1, the count a fresh record gets, if no integer comes back.
            return count is long c ? (int)c : 1;
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task MarkSyncChangeQuarantinedAsync(string entityType, string entityId, long version, string? reason)
    {
        // Quarantines without counting an attempt: an existing row keeps attempt_count and
        // first_failed_at, and a new row starts with 1 attempt and all three timestamps equal to
        // now.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO sync_apply_failures
                    (entity_type, entity_id, version, reason, attempt_count, first_failed_at, last_attempt_at, quarantined_at)
                VALUES (@entity_type, @entity_id, @version, @reason, 1, @now, @now, @now)
                ON CONFLICT(entity_type, entity_id) DO UPDATE SET
                    version = excluded.version,
                    reason = excluded.reason,
                    last_attempt_at = excluded.last_attempt_at,
                    quarantined_at = excluded.quarantined_at;
                """;
            cmd.Parameters.AddWithValue("@entity_type", entityType);
            cmd.Parameters.AddWithValue("@entity_id", entityId);
            cmd.Parameters.AddWithValue("@version", version);
            cmd.Parameters.AddWithValue("@reason", (object?)reason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task ClearSyncApplyFailureAsync(string entityType, string entityId)
    {
        // Removes the whole record, quarantine included; a missing record is not an error.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM sync_apply_failures WHERE entity_type = @entity_type AND entity_id = @entity_id;";
            cmd.Parameters.AddWithValue("@entity_type", entityType);
            cmd.Parameters.AddWithValue("@entity_id", entityId);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SyncApplyFailure>> GetSyncApplyFailuresAsync(string entityType)
    {
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT entity_type, entity_id, version, reason, attempt_count, first_failed_at, last_attempt_at, quarantined_at
            FROM sync_apply_failures WHERE entity_type = @entity_type;
            """;
        cmd.Parameters.AddWithValue("@entity_type", entityType);
        return await ReadSyncApplyFailuresAsync(cmd);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SyncApplyFailure>> GetQuarantinedSyncChangesAsync()
    {
        // Spans all entity types but returns only rows that have a quarantine time.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT entity_type, entity_id, version, reason, attempt_count, first_failed_at, last_attempt_at, quarantined_at
            FROM sync_apply_failures WHERE quarantined_at IS NOT NULL;
            """;
        return await ReadSyncApplyFailuresAsync(cmd);
    }

    /// <summary>
    /// Uses the caller's command, which the caller disposes after this returns; the list is filled
    /// completely before then. Column order must match both SELECTs above.
    /// </summary>
    private static async Task<IReadOnlyList<SyncApplyFailure>> ReadSyncApplyFailuresAsync(SqliteCommand cmd)
    {
        var results = new List<SyncApplyFailure>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new SyncApplyFailure
            {
                EntityType = reader.GetString(0),
                EntityId = reader.GetString(1),
                Version = reader.GetInt64(2),
                Reason = reader.IsDBNull(3) ? null : reader.GetString(3),
                AttemptCount = reader.GetInt32(4),
                FirstFailedAtUtc = DateTime.Parse(reader.GetString(5)).ToUniversalTime(),
                LastAttemptAtUtc = DateTime.Parse(reader.GetString(6)).ToUniversalTime(),
                QuarantinedAtUtc = reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7)).ToUniversalTime()
            });
        }
        return results;
    }

    /// <inheritdoc />
    public async Task<string?> GetLastSyncAccountIdAsync()
    {
        // Null when no identity row has been written yet.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT account_id FROM sync_identity WHERE id = 1;";
        var result = await cmd.ExecuteScalarAsync();
        return result as string;
    }

    /// <inheritdoc />
    public async Task SetLastSyncAccountIdAsync(string accountId)
    {
        // sync_identity holds at most one row, id 1 by its CHECK. This upsert changes only
        // account_id and updated_at and leaves the reset data and the verification flag as they
        // are.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO sync_identity (id, account_id, updated_at)
                VALUES (1, @account_id, @now)
                ON CONFLICT(id) DO UPDATE SET account_id = @account_id, updated_at = @now;
                """;
            cmd.Parameters.AddWithValue("@account_id", accountId);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task<bool> HasAnySyncWatermarkAsync()
    {
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        // Only rows with a version above 0 count, so the sweep row, which the sweep methods write
        // with version 0, does not make this true.
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM sync_metadata WHERE last_sync_version > 0);";
        return await cmd.ExecuteScalarAsync() is long exists && exists > 0L;
    }

    /// <inheritdoc />
    public async Task ResetSyncWatermarksAsync()
    {
        // Leaves pending_changes, sync_identity and the generation counter alone, so queued
        // changes survive and IfGeneration callers still succeed. The sweep watermark goes too,
        // since it lives in sync_metadata.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            // sync_identity is deliberately untouched — account switch is handled by
            // ResetSyncStateForAccountAsync, this bare method only clears watermarks.
            cmd.CommandText = """
                DELETE FROM sync_metadata;
                DELETE FROM sync_apply_failures;
                """;
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task ResetSyncStateForAccountAsync(string accountId)
    {
        // Runs under _writeSemaphore and one transaction. It counts the queued changes, clears the
        // outbox, watermarks and failure records, seeds the sweep watermark at now, then records
        // the account with the removed count and sets the scope-verification flag.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var transaction = conn.BeginTransaction();
            long destroyed;
            await using (var countCmd = conn.CreateCommand())
            {
                countCmd.Transaction = transaction;
                countCmd.CommandText = "SELECT COUNT(*) FROM pending_changes;";
                // Counted in the same transaction and under the same semaphore as the DELETE, so
                // the recorded number matches the rows removed. COUNT(*) always yields a row, so
                // the cast never sees null.
                destroyed = (long)(await countCmd.ExecuteScalarAsync())!;
            }
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Seeding the sweep row at the reset time means a later delta sweep only lists
                // rows changed after the reset, while the reconcile pass still lists everything.
                cmd.CommandText = """
                    DELETE FROM pending_changes;
                    DELETE FROM sync_metadata;
                    DELETE FROM sync_apply_failures;
                    INSERT INTO sync_metadata (entity_type, last_sync_version, last_sync_at)
                    VALUES (@sweep_entity_type, 0, @now);
                    INSERT INTO sync_identity (id, account_id, updated_at, last_reset_destroyed_count, last_reset_at, scope_verification_pending)
                    VALUES (1, @account_id, @now, @destroyed, @now, 1)
                    ON CONFLICT(id) DO UPDATE SET account_id = @account_id, updated_at = @now,
                        last_reset_destroyed_count = @destroyed, last_reset_at = @now,
                        scope_verification_pending = 1;
                    """;
                cmd.Parameters.AddWithValue("@account_id", accountId);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                cmd.Parameters.AddWithValue("@destroyed", destroyed);
                cmd.Parameters.AddWithValue("@sweep_entity_type", OutboxSweepEntityType);
                await cmd.ExecuteNonQueryAsync();
                transaction.Commit();
                // Bumped after commit and before the semaphore is released, so any IfGeneration
                // writer waiting on the semaphore sees the new value and declines. If anything
                // before the commit throws, the counter stays unchanged.
                Interlocked.Increment(ref _syncStateGeneration);
            }
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task<bool> GetScopeVerificationPendingAsync()
    {
        // False when there is no identity row or the column is NULL, as for a row written only by
        // SetLastSyncAccountIdAsync.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT scope_verification_pending FROM sync_identity WHERE id = 1;";
        return await cmd.ExecuteScalarAsync() is long pending && pending > 0L;
    }

    /// <inheritdoc />
    public async Task ClearScopeVerificationPendingAsync()
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var conn = await OpenConnectionAsync();
            await using var cmd = conn.CreateCommand();
            // Affects nothing when no identity row exists.
            cmd.CommandText = "UPDATE sync_identity SET scope_verification_pending = 0 WHERE id = 1;";
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _writeSemaphore.Release(); }
    }

    /// <inheritdoc />
    public async Task<SyncIdentityResetInfo?> GetLastIdentityResetAsync()
    {
        // Null when no identity row exists or no reset time is recorded. A NULL count reads as 0,
        // and the stored 64-bit count is cast to int.
        await using var conn = await OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_reset_destroyed_count, last_reset_at FROM sync_identity WHERE id = 1;";
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync() || reader.IsDBNull(1))
        {
            return null;
        }
        return new SyncIdentityResetInfo(reader.IsDBNull(0) ? 0 : (int)reader.GetInt64(0), DateTime.Parse(reader.GetString(1)).ToUniversalTime());
    }
}
