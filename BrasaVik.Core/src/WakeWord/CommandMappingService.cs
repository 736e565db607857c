/*
 * Stores voice command mappings and their optional groups in a local SQLite database, keeps an
 * in-memory copy for resolving spoken text, records every local edit in a sync outbox, and applies
 * edits that arrive from other devices. Each write takes the single-slot semaphore, opens a fresh
 * connection (the first open creates the schema), changes rows and enqueues the outbox entry in
 * one transaction, commits, reloads the cache and then raises MappingsChanged. Deletes are soft: a
 * deleted_at stamp is set, and re-adding the same name or phrase revives that row. Cross-device
 * identity is derived from the group name or spoken phrase, never stored, so a rename tombstones
 * the old derived id and upserts the new one. Remote applies use last-writer-wins on updated_at,
 * and groups must be applied before the mappings that point at them.
 */
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using BrasaVik.Core.Sync;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Reads and writes <see cref="CommandMapping"/> and <see cref="CommandMappingGroup"/>
/// rows to the shared SQLite database. Groups and mappings are cached in memory for the
/// hot path, and a local <see cref="SemaphoreSlim"/> ensures concurrent writes are serialized.
///
/// An in-memory lookup dictionary maps normalized spoken phrases to their mappings for
/// O(1) resolution without a database round-trip on every utterance.
/// </summary>
public sealed partial class CommandMappingService : ICommandMappingService, IDisposable
{
    /// <summary>
    /// Built once in the constructor; every operation opens its own connection from this string and
    /// disposes it when done, so no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Optional per-word predicate used by ValidateVocabulary; it receives each lowercased word of
    /// a phrase and returns false for a word the recognizer does not know. When null, phrases are
    /// not checked against any vocabulary.
    /// </summary>
    private readonly Func<string, bool>? _vocabCheck;
    private readonly ILogger<CommandMappingService> _logger;
    /// <summary>
    /// Optional resolvers consulted by ResolveCommand after the exact lookup fails; when either is
    /// null its step is skipped and its mappings are never matched.
    /// </summary>
    private readonly IAutoAppResolver? _autoResolver;
    private readonly IParameterizedCommandResolver? _paramResolver;
    /// <summary>
    /// Passed to every outbox enqueue; a NullLocalChangeSignal instance stands in when the
    /// constructor receives null.
    /// </summary>
    private readonly ILocalChangeSignal _signal;
    /// <summary>
    /// Capacity one, so at most one local write or remote apply runs at a time. Reads such as
    /// GetGroupsAsync and the sweep helpers do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);

    /// <summary>
    /// Set after the first successful EnsureSchemaAsync so later connections skip the DDL. It is
    /// not guarded by a lock, so two concurrent first opens can both run the schema step; every
    /// statement there is CREATE IF NOT EXISTS or a column add whose duplicate error is caught.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// False until LoadCacheAsync completes once; the getters and resolution paths use it to load
    /// lazily on first use. A failed load leaves it false, so the next call tries again.
    /// </summary>
    private volatile bool _cacheLoaded;
    /// <summary>
    /// Both lists are replaced as whole new objects by LoadCacheAsync rather than mutated, so a
    /// read-only wrapper handed out earlier keeps showing the older snapshot.
    /// </summary>
    private List<CommandMapping> _mappings = [];
    private List<CommandMappingGroup> _groups = [];
    /// <summary>
    /// Normalized phrase to mapping, holding only enabled plain mappings whose group is enabled or
    /// absent. RebuildLookup swaps in a new dictionary instead of editing this one, so a reader
    /// sees either the old or the new contents.
    /// </summary>
    private volatile Dictionary<string, CommandMapping> _lookup = new(StringComparer.OrdinalIgnoreCase);
    private volatile HashSet<string> _grammarWords = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enabled mappings whose action parameters contain the "auto" token, handed to the auto
    /// resolver.
    /// </summary>
    private volatile List<CommandMapping> _autoMappings = [];
    /// <summary>
    /// Enabled mappings whose phrase contains braces, handed to the parameterized resolver; a
    /// phrase with braces lands here even if its parameters also contain "auto".
    /// </summary>
    private volatile List<CommandMapping> _paramMappings = [];

    /// <summary>
    /// Last <see cref="AutoResolveResult"/> from <see cref="ResolveCommand"/>, for diagnostic use.
    /// Null if <see cref="ResolveCommand"/> was not called or no auto mappings exist.
    /// </summary>
    public AutoResolveResult? LastAutoResolveResult { get; private set; }

    /// <inheritdoc />
    public event EventHandler? MappingsChanged;

    /// <summary>
    /// Does no database work: the schema is created lazily by the first OpenConnectionAsync, so a
    /// bad or locked database file surfaces on the first call that reads or writes, not here.
    /// </summary>
    public CommandMappingService(
        string dataDirectory,
        Func<string, bool>? vocabCheck,
        ILogger<CommandMappingService> logger,
        IAutoAppResolver? autoResolver = null,
        IParameterizedCommandResolver? paramResolver = null,
        ILocalChangeSignal? signal = null)
    {
        // Rejects null, empty and whitespace-only paths before any file system call.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        // Creates the folder and any missing parents; an existing folder is left as is.
        Directory.CreateDirectory(dataDirectory);

        // Every instance that gets the same data directory works on the same brasavik.db file.
        var dbPath = Path.Combine(dataDirectory, "brasavik.db");
        _connectionString = $"Data Source={dbPath}";
        _vocabCheck = vocabCheck;
        _logger = logger;
        _autoResolver = autoResolver;
        _paramResolver = paramResolver;
        _signal = signal ?? NullLocalChangeSignal.Instance;
    }

    // -------------------------------------------------------------------------
    // Connection and schema bootstrap
    // -------------------------------------------------------------------------

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await using var pragmaCmd = connection.CreateCommand();
        // SQLite applies foreign_keys per connection, so it is switched on for every new
        // connection; without it the ON DELETE SET NULL clause on group_id would not act.
        pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
        await pragmaCmd.ExecuteNonQueryAsync();

        await SqliteDatabasePragmas.ApplyAsync(connection);

        // Schema creation runs on the connection being returned, so the first caller pays for the
        // DDL and finds the tables already in place.
        if (!_initialized)
        {
            _logger.LogDebug("Initializing CommandMappingService schema.");
            await EnsureSchemaAsync(connection);
            _initialized = true;
            _logger.LogInformation("CommandMappingService schema ready.");
        }

        return connection;
    }

    /// <summary>
    /// Creates both tables, the group index, the added columns and the outbox tables. Each step is
    /// idempotent, so running it against an existing database changes nothing.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        // Names and phrases are UNIQUE under NOCASE, so "Work" and "work" cannot both exist,
        // including soft-deleted rows. This is why the write paths revive or purge tombstones
        // instead of inserting beside them.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS command_mapping_groups (
                id          TEXT PRIMARY KEY,
                name        TEXT NOT NULL COLLATE NOCASE,
                is_enabled  INTEGER NOT NULL DEFAULT 1,
                sort_order  INTEGER NOT NULL DEFAULT 0,
                metadata    JSONB,
                created_at  TEXT NOT NULL,
                updated_at  TEXT NOT NULL,
                UNIQUE(name COLLATE NOCASE)
            );

            CREATE TABLE IF NOT EXISTS command_mappings (
                id               TEXT PRIMARY KEY,
                group_id         TEXT REFERENCES command_mapping_groups(id) ON DELETE SET NULL,
                spoken_phrase    TEXT NOT NULL COLLATE NOCASE,
                action_type      TEXT NOT NULL DEFAULT 'SendKeys',
                action_params    TEXT NOT NULL DEFAULT '{}',
                is_enabled       INTEGER NOT NULL DEFAULT 1,
                metadata         JSONB,
                created_at       TEXT NOT NULL,
                updated_at       TEXT NOT NULL,
                UNIQUE(spoken_phrase COLLATE NOCASE)
            );

            CREATE INDEX IF NOT EXISTS idx_command_mappings_group_id ON command_mappings(group_id);
            """;
        // All CREATE statements run as one batch on this single command.
        await cmd.ExecuteNonQueryAsync();

        // Migration: add is_parameterized column for databases created before it existed.
        // SqliteException means the column already exists — safe to ignore.
        try
        {
            await using var alterCmd = connection.CreateCommand();
            // Existing rows receive 0. The cache does not read this column; it recomputes the flag
            // from the phrase text when loading.
            alterCmd.CommandText = "ALTER TABLE command_mappings ADD COLUMN is_parameterized INTEGER NOT NULL DEFAULT 0;";
            await alterCmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException)
        {
            // Column already exists — expected on all runs after the first.
        }

        // Sync v1: soft-delete columns. Pre-sync rows read back NULL = not deleted.
        // SqliteException = column already exists, which is the expected steady state.
        await MigrateAddColumnAsync(connection, "command_mapping_groups", "deleted_at", "TEXT");
        await MigrateAddColumnAsync(connection, "command_mappings", "deleted_at", "TEXT");
        // The outbox tables are created in the same database so that enqueues can share a
        // transaction with the mapping writes.
        await PendingChangeOutbox.EnsureSchemaAsync(connection);
    }

    // -------------------------------------------------------------------------
    // Sync helpers — derived entity ids, payload builders, re-enqueue sweeps
    // -------------------------------------------------------------------------
    // None of the mapping tables carry a `sync_id` column: stable cross-device entity ids
    // are *derived* from stable natural content, never stored and never machine identifying.

    /// <summary>Upsert payload for a command mapping group (intent: latest write wins).</summary>
    private static string BuildGroupPayload(CommandMappingGroup group, DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new
        {
            name = group.Name,
            isEnabled = group.IsEnabled,
            sortOrder = group.SortOrder,
            updatedAt = updatedAtUtc.ToString("O"),
        });

    /// <summary>
    /// Upsert payload for a mapping. <c>groupEntityId</c> is the group's derived sync entity id,
    /// or null when the mapping is ungrouped.
    /// </summary>
    private static string BuildMappingPayload(
        CommandMapping mapping, string spokenPhrase, string? groupEntityId, DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new
        {
            groupEntityId,
            spokenPhrase,
            actionType = mapping.ActionType.ToString(),
            actionParams = mapping.ActionParamsJson,
            isEnabled = mapping.IsEnabled,
            updatedAt = updatedAtUtc.ToString("O"),
        });

    /// <summary>
    /// A tombstone carries only its timestamp; the receiving side knows what to delete from the
    /// entity id the payload is enqueued under.
    /// </summary>
    private static string BuildTombstonePayload(DateTime updatedAtUtc) =>
        JsonSerializer.Serialize(new { updatedAt = updatedAtUtc.ToString("O") });

    /// <summary>
    /// Resolves the derived sync entity id for the group a mapping points at, or null when
    /// the mapping is ungrouped. Returns null too if the group id is dead (deleted group,
    /// or a stale id) — consumers treat a dead reference as ungrouped rather than guessing.
    /// Must be called on the write path while the connection/transaction is open.
    /// </summary>
    private static async Task<string?> ResolveGroupEntityIdAsync(
        SqliteConnection connection, SqliteTransaction? transaction, Guid? groupId)
    {
        // A null group id means ungrouped and returns null without touching the database.
        if (groupId is not { } id) return null;

        await using var cmd = connection.CreateCommand();
        // The transaction is attached only when one is given, so the sweep path can call this on a
        // bare connection while write paths see their own uncommitted rows.
        if (transaction is not null) cmd.Transaction = transaction;
        cmd.CommandText = """
            SELECT name FROM command_mapping_groups WHERE id = @id AND deleted_at IS NULL;
            """;
        cmd.Parameters.AddWithValue("@id", id.ToString());
        // ExecuteScalar yields null when no live row matches, which becomes an ungrouped reference
        // in the payload.
        var name = (string?)await cmd.ExecuteScalarAsync();
        return name is null ? null : SyncNaturalKey.ForCommandMappingGroup(name);
    }

    /// <summary>Adds <paramref name="column"/> when absent. SqliteException means it already exists.</summary>
    private static async Task MigrateAddColumnAsync(
        SqliteConnection connection, string table, string column, string type)
    {
        try
        {
            await using var cmd = connection.CreateCommand();
            // Table, column and type are spliced into the SQL text rather than bound as
            // parameters; the callers shown pass fixed literals.
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException)
        {
            // Already present.
        }
    }

    /// <summary>
    /// Loads all active (non-deleted) groups and mappings from the database into the in-memory cache.
    /// </summary>
    private async Task LoadCacheAsync(SqliteConnection connection)
    {
        // Groups are read before mappings because RebuildLookup needs the enabled group set to
        // decide which mappings to include.
        _groups = await ReadGroupsFromDbAsync(connection);
        _mappings = await ReadMappingsFromDbAsync(connection);
        RebuildLookup();
        // Marked loaded only after the lookup is rebuilt, so a caller that sees true also sees the
        // finished lookup.
        _cacheLoaded = true;
    }

    private static async Task<List<CommandMappingGroup>> ReadGroupsFromDbAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        // Sort order first, then name as tie-breaker, e.g. groups with sort orders 0, 0, 1 named
        // "b", "a", "c" come back a, b, c.
        cmd.CommandText = """
            SELECT id, name, is_enabled, sort_order FROM command_mapping_groups
            WHERE deleted_at IS NULL ORDER BY sort_order, name;
            """;

        var result = new List<CommandMappingGroup>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new CommandMappingGroup
            {
                Id = Guid.Parse(reader.GetString(0)),
                Name = reader.GetString(1),
                IsEnabled = reader.GetInt32(2) != 0,
                SortOrder = reader.GetInt32(3)
            });
        return result;
    }

    private static async Task<List<CommandMapping>> ReadMappingsFromDbAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, group_id, spoken_phrase, action_type, action_params, is_enabled, is_parameterized
            FROM command_mappings WHERE deleted_at IS NULL ORDER BY spoken_phrase;
            """;

        var result = new List<CommandMapping>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Read once so the same text feeds both SpokenPhrase and the placeholder test.
            var phrase = reader.GetString(2);
            result.Add(new CommandMapping
            {
                Id = Guid.Parse(reader.GetString(0)),
                GroupId = reader.IsDBNull(1) ? null : Guid.Parse(reader.GetString(1)),
                SpokenPhrase = phrase,
                ActionType = Enum.TryParse<CommandActionType>(reader.GetString(3), out var at) ? at : CommandActionType.SendKeys,
                ActionParamsJson = reader.GetString(4),
                IsEnabled = reader.GetInt32(5) != 0,
                IsParameterized = HasPlaceholders(phrase)
            });
        }
        return result;
    }

    /// <summary>
    /// Rebuilds the in-memory lookup dictionary from the current mapping list.
    /// Only enabled mappings whose group is also enabled (or ungrouped) are included.
    /// </summary>
    private void RebuildLookup()
    {
        // Held as Guid? so it can be queried directly with a mapping's nullable GroupId; disabled
        // groups are left out, which drops their members from every resolution path.
        var activeGroupIds = _groups
            .Where(g => g.IsEnabled)
            .Select(g => (Guid?)g.Id)
            .ToHashSet();

        var lookup = new Dictionary<string, CommandMapping>(StringComparer.OrdinalIgnoreCase);
        var auto = new List<CommandMapping>();
        var param = new List<CommandMapping>();

        // Each enabled mapping ends up in exactly one of three places: the parameterized list, the
        // auto list, or the exact lookup, checked in that order.
        foreach (var m in _mappings)
        {
            if (!m.IsEnabled) continue;
            // A group id not in the enabled set, whether disabled or no longer present, excludes
            // the mapping; ungrouped mappings always pass.
            if (m.GroupId is not null && !activeGroupIds.Contains(m.GroupId)) continue;

            if (m.IsParameterized)
            {
                param.Add(m);
                continue;
            }

            // A plain substring test on the raw JSON for the quoted word, ignoring case:
            // parameters {"app":"auto"} or {"target":"AUTO"} match, while {"app":"automatic"} does
            // not, because the closing quote must follow directly.
            if (m.ActionParamsJson.Contains("\"auto\"", StringComparison.OrdinalIgnoreCase))
            {
                auto.Add(m);
                continue;
            }

            // Keys are normalized, so a later mapping whose phrase differs from an earlier one
            // only in spacing overwrites it; with phrases ordered by spoken_phrase, the one
            // sorting last wins.
            var normalized = NormalizePhrase(m.SpokenPhrase);
            if (!string.IsNullOrEmpty(normalized))
                lookup[normalized] = m;
        }

        // The three collections are published one after another, not together, so a concurrent
        // reader can briefly see a new lookup with the older auto or parameterized list.
        _lookup = lookup;
        _autoMappings = auto;
        _paramMappings = param;
    }

    /// <summary>
    /// Trims, collapses each run of whitespace to one space and lowercases with the invariant
    /// culture, e.g. "  Open   MAIL\t" becomes "open mail". Used for both stored phrases and spoken
    /// text, so both sides of the lookup match.
    /// </summary>
    private static string NormalizePhrase(string phrase)
    {
        var trimmed = phrase.Trim();
        var collapsed = WhitespaceRegex().Replace(trimmed, " ");
        return collapsed.ToLowerInvariant();
    }

    /// <summary>
    /// Only checks that both brace characters appear somewhere, not that they pair up: "open {app}"
    /// is true, and so is "a } b {".
    /// </summary>
    private static bool HasPlaceholders(string phrase) =>
        phrase.Contains('{') && phrase.Contains('}');

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Natural-key lookup on the case-insensitive UNIQUE name/phrase column — including
    /// soft-deleted rows, because re-saving a deleted group/mapping must revive the existing
    /// row rather than insert a new one that would immediately collide with it.
    /// </summary>
    private static async Task<(string? Id, bool IsDeleted)> FindByNaturalKeyAsync(
        SqliteConnection connection, SqliteTransaction transaction, string table, string column, string value)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"SELECT id, deleted_at FROM {table} WHERE {column} = @value COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("@value", value);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return (null, false);
        // IsDeleted is true when deleted_at holds any value.
        return (reader.GetString(0), !reader.IsDBNull(1));
    }

    /// <summary>
    /// Hard-deletes a soft-deleted blocker holding the same case-insensitive natural key, so
    /// the UNIQUE constraint no longer blocks the caller.
    /// </summary>
    private static async Task PurgeBlockingTombstoneAsync(
        SqliteConnection connection, SqliteTransaction transaction, string table, string column, string value, Guid selfId)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"""
            DELETE FROM {table} WHERE {column} = @value COLLATE NOCASE AND id != @id AND deleted_at IS NOT NULL;
            """;
        cmd.Parameters.AddWithValue("@value", value);
        cmd.Parameters.AddWithValue("@id", selfId.ToString());
        await cmd.ExecuteNonQueryAsync();
    }

    // -------------------------------------------------------------------------
    // ICommandMappingService — load/save API
    // -------------------------------------------------------------------------

    public async Task<IReadOnlyList<CommandMappingGroup>> GetGroupsAsync()
    {
        // Lazy first load; after that the list is refreshed only by write paths and remote
        // applies, not by changes another process makes to the database.
        if (!_cacheLoaded)
        {
            await using var connection = await OpenConnectionAsync();
            await LoadCacheAsync(connection);
        }

        // The wrapper reflects the list as of this call; a later reload assigns a new list and
        // leaves this wrapper on the old one.
        return _groups.AsReadOnly();
    }

    public async Task AddGroupAsync(CommandMappingGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);

        // Checked before the semaphore is taken, so invalid input never opens a connection.
        if (string.IsNullOrWhiteSpace(group.Name))
            throw new ArgumentException("Group name cannot be empty.", nameof(group));

        // Taken before opening the connection and released in finally, so a thrown duplicate error
        // or SQL failure cannot leave the slot held.
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var now = DateTime.UtcNow;

            // The lookup includes tombstones, so three outcomes follow: no row (insert), a live
            // row (reject), or a deleted row (revive under its old id).
            var (existingId, isDeleted) = await FindByNaturalKeyAsync(
                connection, transaction, "command_mapping_groups", "name", group.Name);

            // Throwing here leaves the transaction uncommitted; its disposal rolls it back, and no
            // outbox entry or event is produced.
            if (existingId is not null && !isDeleted)
            {
                throw new ArgumentException(
                    $"A group named '{group.Name}' already exists (case-insensitive).", nameof(group));
            }

            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            if (existingId is not null)
            {
                // Reviving clears deleted_at and overwrites the other fields but leaves created_at
                // as it was.
                cmd.CommandText = """
                    UPDATE command_mapping_groups
                    SET name = @name, is_enabled = @is_enabled, sort_order = @sort_order,
                        updated_at = @updated_at, deleted_at = NULL
                    WHERE id = @id;
                    """;
                // The caller's object takes the revived row's id, so the logged id and any later
                // update on this object address the existing row rather than a new one.
                group.Id = Guid.Parse(existingId);
            }
            else
            {
                cmd.CommandText = """
                    INSERT INTO command_mapping_groups (id, name, is_enabled, sort_order, created_at, updated_at)
                    VALUES (@id, @name, @is_enabled, @sort_order, @created_at, @updated_at);
                    """;
                // Only inserts set created_at; a revive keeps the original creation time.
                cmd.Parameters.AddWithValue("@created_at", now.ToString("O"));
            }

            cmd.Parameters.AddWithValue("@id", group.Id.ToString());
            cmd.Parameters.AddWithValue("@name", group.Name);
            cmd.Parameters.AddWithValue("@is_enabled", group.IsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@sort_order", group.SortOrder);
            cmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));

            await cmd.ExecuteNonQueryAsync();

            // Enqueued inside the same transaction as the row change, so the row and its outbox
            // entry commit together or not at all.
            await PendingChangeOutbox.EnqueueAsync(
                connection, transaction,
                PendingChangeOutbox.CommandMappingGroupContentType,
                SyncNaturalKey.ForCommandMappingGroup(group.Name),
                PendingChangeOutbox.ChangeTypeUpsert,
                BuildGroupPayload(group, now),
                _signal);

            await transaction.CommitAsync();

            _logger.LogInformation("Added command mapping group '{Name}' ({Id}).", group.Name, group.Id);
            // The cache is rebuilt only after commit, from the same connection, and still under
            // the semaphore so writes cannot reload out of order.
            await LoadCacheAsync(connection);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        // Raised after the semaphore is released and only when no exception occurred, so a handler
        // may start another write without blocking on this one.
        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task UpdateGroupAsync(CommandMappingGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Unlike AddGroupAsync, there is no check for another live group already using the new
        // name; only soft-deleted holders of that name are cleared next.
        ArgumentException.ThrowIfNullOrWhiteSpace(group.Name);

        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var now = DateTime.UtcNow;

            // Runs before the update so renaming to the name of a soft-deleted group does not hit
            // the UNIQUE constraint; the tombstoned row is removed for good.
            await PurgeBlockingTombstoneAsync(connection, transaction,
                "command_mapping_groups", "name", group.Name, group.Id);

            await using var readCmd = connection.CreateCommand();
            readCmd.Transaction = transaction;
            readCmd.CommandText = "SELECT name FROM command_mapping_groups WHERE id = @id;";
            readCmd.Parameters.AddWithValue("@id", group.Id.ToString());
            // Read before the update so a rename can be detected. Null means the id is unknown (it
            // may be soft-deleted), and then no outbox entries are written, although the cache
            // still reloads and the event still fires.
            var oldName = (string?)await readCmd.ExecuteScalarAsync();

            await using var updateCmd = connection.CreateCommand();
            updateCmd.Transaction = transaction;
            updateCmd.CommandText = """
                UPDATE command_mapping_groups
                SET name = @name, is_enabled = @is_enabled, sort_order = @sort_order, updated_at = @updated_at
                WHERE id = @id;
                """;
            updateCmd.Parameters.AddWithValue("@id", group.Id.ToString());
            updateCmd.Parameters.AddWithValue("@name", group.Name);
            updateCmd.Parameters.AddWithValue("@is_enabled", group.IsEnabled ? 1 : 0);
            updateCmd.Parameters.AddWithValue("@sort_order", group.SortOrder);
            updateCmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));

            await updateCmd.ExecuteNonQueryAsync();

            if (oldName is not null)
            {
                var newEntityId = SyncNaturalKey.ForCommandMappingGroup(group.Name);

                // Ordinal comparison, so a case-only rename such as "Work" to "work" also takes
                // the tombstone and re-point path.
                if (!string.Equals(oldName, group.Name, StringComparison.Ordinal))
                {
                    // Rename changes the derived sync id — tombstone the old one, then
                    // re-point every member mapping at the new id so remote devices never
                    // hold mappings dangling under a vanished group.
                    var oldEntityId = SyncNaturalKey.ForCommandMappingGroup(oldName);
                    await PendingChangeOutbox.EnqueueAsync(
                        connection, transaction,
                        PendingChangeOutbox.CommandMappingGroupContentType,
                        oldEntityId,
                        PendingChangeOutbox.ChangeTypeDelete,
                        BuildTombstonePayload(now),
                        _signal);

                    // Runs after the old id's tombstone is enqueued and before the group's own
                    // upsert, all within this transaction.
                    await ReenqueueGroupMappingsAsync(connection, transaction, group.Id, newEntityId);
                }

                // Enqueued on every update of an existing row, rename or not, with the timestamp
                // just written to updated_at.
                await PendingChangeOutbox.EnqueueAsync(
                    connection, transaction,
                    PendingChangeOutbox.CommandMappingGroupContentType,
                    newEntityId,
                    PendingChangeOutbox.ChangeTypeUpsert,
                    BuildGroupPayload(group, now),
                    _signal);
            }

            await transaction.CommitAsync();

            _logger.LogInformation("Updated command mapping group '{Name}' ({Id}).", group.Name, group.Id);
            await LoadCacheAsync(connection);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DeleteGroupAsync(Guid id)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var now = DateTime.UtcNow;

            await using var readCmd = connection.CreateCommand();
            readCmd.Transaction = transaction;
            // Reads only a live group; a missing or already deleted id yields null, and then
            // nothing is enqueued below.
            readCmd.CommandText = "SELECT name FROM command_mapping_groups WHERE id = @id AND deleted_at IS NULL;";
            readCmd.Parameters.AddWithValue("@id", id.ToString());
            var name = (string?)await readCmd.ExecuteScalarAsync();

            // Soft-delete mirrors the old ON DELETE SET NULL cascade — members become
            // ungrouped, not deleted. Ungrouped mappings are global (not per-app) and
            // work everywhere, preserving the documented intent.
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // Members are detached before the group is stamped deleted. Because the group row
            // stays in the table, the foreign key's ON DELETE SET NULL never fires, so ungrouping
            // has to be done here explicitly.
            cmd.CommandText = """
                UPDATE command_mappings SET group_id = NULL, updated_at = @now
                WHERE group_id = @id AND deleted_at IS NULL;

                UPDATE command_mapping_groups SET deleted_at = @now, updated_at = @now
                WHERE id = @id AND deleted_at IS NULL;
                """;
            // The same @now value stamps both the members' updated_at and the group's deleted_at
            // and updated_at.
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@now", now.ToString("O"));

            await cmd.ExecuteNonQueryAsync();

            // When the id was unknown or already deleted both updates matched no rows, so skipping
            // the tombstone keeps the outbox free of deletes for entities that were never live
            // here.
            if (name is not null)
            {
                await PendingChangeOutbox.EnqueueAsync(
                    connection, transaction,
                    PendingChangeOutbox.CommandMappingGroupContentType,
                    SyncNaturalKey.ForCommandMappingGroup(name),
                    PendingChangeOutbox.ChangeTypeDelete,
                    BuildTombstonePayload(now),
                    _signal);
            }

            await transaction.CommitAsync();

            _logger.LogInformation("Deleted command mapping group {Id}.", id);
            await LoadCacheAsync(connection);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns every live mapping in phrase order, including disabled, parameterized and auto ones,
    /// unlike the lookup used for resolution.
    /// </summary>
    public async Task<IReadOnlyList<CommandMapping>> GetMappingsAsync()
    {
        if (!_cacheLoaded)
        {
            await using var connection = await OpenConnectionAsync();
            await LoadCacheAsync(connection);
        }

        return _mappings.AsReadOnly();
    }

    /// <summary>
    /// Reads straight from the database on each call, bypassing the cache, and does not take the
    /// semaphore. A null group id selects ungrouped mappings rather than all mappings.
    /// </summary>
    public async Task<IReadOnlyList<CommandMapping>> GetMappingsByGroupAsync(Guid? groupId)
    {
        await using var connection = await OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();

        if (groupId is not null)
        {
            cmd.CommandText = """
                SELECT id, group_id, spoken_phrase, action_type, action_params, is_enabled
                FROM command_mappings WHERE group_id = @group_id AND deleted_at IS NULL
                ORDER BY spoken_phrase;
                """;
            // The id is stored as text, so it is matched in the same string form the writers use.
            cmd.Parameters.AddWithValue("@group_id", groupId.Value.ToString());
        }
        else
        {
            cmd.CommandText = """
                SELECT id, group_id, spoken_phrase, action_type, action_params, is_enabled
                FROM command_mappings WHERE group_id IS NULL AND deleted_at IS NULL
                ORDER BY spoken_phrase;
                """;
        }

        var result = new List<CommandMapping>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new CommandMapping
            {
                Id = Guid.Parse(reader.GetString(0)),
                GroupId = reader.IsDBNull(1) ? null : Guid.Parse(reader.GetString(1)),
                SpokenPhrase = reader.GetString(2),
                ActionType = Enum.TryParse<CommandActionType>(reader.GetString(3), out var at) ? at : CommandActionType.SendKeys,
                ActionParamsJson = reader.GetString(4),
                IsEnabled = reader.GetInt32(5) != 0
            });
        return result;
    }

    public async Task AddMappingAsync(CommandMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        // The trimmed phrase is what gets validated, stored and keyed; a null SpokenPhrase becomes
        // empty and fails the next check.
        var phrase = mapping.SpokenPhrase?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(phrase))
            throw new ArgumentException("SpokenPhrase cannot be empty.", nameof(mapping));

        // Only emptiness is checked; the text is not parsed as JSON here.
        if (string.IsNullOrWhiteSpace(mapping.ActionParamsJson))
            throw new ArgumentException("ActionParamsJson cannot be empty.", nameof(mapping));

        // Both validators throw ArgumentException before the semaphore is taken, so rejected
        // phrases never reach the database.
        ValidateVocabulary(phrase);
        ValidateReservedWords(phrase);
        // Overrides whatever the caller set; the flag always follows the presence of braces in the
        // phrase.
        mapping.IsParameterized = HasPlaceholders(phrase);

        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var now = DateTime.UtcNow;

            // Matches the trimmed phrase ignoring case; inner spacing must match exactly.
            var (existingId, isDeleted) = await FindByNaturalKeyAsync(
                connection, transaction, "command_mappings", "spoken_phrase", phrase);

            if (existingId is not null && !isDeleted)
            {
                throw new ArgumentException(
                    $"A mapping for phrase '{phrase}' already exists (case-insensitive).", nameof(mapping));
            }

            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            if (existingId is not null)
            {
                // The revive path rewrites every field and clears deleted_at, and the mapping then
                // takes the tombstoned row's id.
                cmd.CommandText = """
                    UPDATE command_mappings
                    SET group_id = @group_id, spoken_phrase = @spoken_phrase, action_type = @action_type,
                        action_params = @action_params, is_enabled = @is_enabled,
                        is_parameterized = @is_parameterized, updated_at = @updated_at, deleted_at = NULL
                    WHERE id = @id;
                    """;
                mapping.Id = Guid.Parse(existingId);
            }
            else
            {
                cmd.CommandText = """
                    INSERT INTO command_mappings (id, group_id, spoken_phrase, action_type, action_params, is_enabled, is_parameterized, created_at, updated_at)
                    VALUES (@id, @group_id, @spoken_phrase, @action_type, @action_params, @is_enabled, @is_parameterized, @created_at, @updated_at);
                    """;
                cmd.Parameters.AddWithValue("@created_at", now.ToString("O"));
            }

            cmd.Parameters.AddWithValue("@id", mapping.Id.ToString());
            // A null group id is stored as SQL NULL, meaning ungrouped.
            cmd.Parameters.AddWithValue("@group_id", mapping.GroupId is null ? DBNull.Value : mapping.GroupId.Value.ToString());
            cmd.Parameters.AddWithValue("@spoken_phrase", phrase);
            cmd.Parameters.AddWithValue("@action_type", mapping.ActionType.ToString());
            cmd.Parameters.AddWithValue("@action_params", mapping.ActionParamsJson);
            cmd.Parameters.AddWithValue("@is_enabled", mapping.IsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@is_parameterized", mapping.IsParameterized ? 1 : 0);
            cmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));

            await cmd.ExecuteNonQueryAsync();

            // Resolved after the write but inside the transaction; a group id pointing at a
            // missing or deleted group gives a null groupEntityId, so the payload shows the
            // mapping as ungrouped.
            var groupEntityId = await ResolveGroupEntityIdAsync(connection, transaction, mapping.GroupId);

            // The outbox key comes from the trimmed phrase, the same text that was stored.
            await PendingChangeOutbox.EnqueueAsync(
                connection, transaction,
                PendingChangeOutbox.CommandMappingContentType,
                SyncNaturalKey.ForCommandMapping(phrase),
                PendingChangeOutbox.ChangeTypeUpsert,
                BuildMappingPayload(mapping, phrase, groupEntityId, now),
                _signal);

            await transaction.CommitAsync();

            _logger.LogInformation("Added command mapping '{Phrase}' ({ActionType}) ({Id}).", phrase, mapping.ActionType, mapping.Id);
            await LoadCacheAsync(connection);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task UpdateMappingAsync(CommandMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        var phrase = mapping.SpokenPhrase?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(phrase))
            throw new ArgumentException("SpokenPhrase cannot be empty.", nameof(mapping));

        if (string.IsNullOrWhiteSpace(mapping.ActionParamsJson))
            throw new ArgumentException("ActionParamsJson cannot be empty.", nameof(mapping));

        ValidateVocabulary(phrase);
        ValidateReservedWords(phrase);
        mapping.IsParameterized = HasPlaceholders(phrase);

        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var now = DateTime.UtcNow;

            // Counts live rows other than this mapping with the same phrase ignoring case;
            // soft-deleted holders are not counted because the purge below removes them.
            await using var checkCmd = connection.CreateCommand();
            checkCmd.Transaction = transaction;
            checkCmd.CommandText = """
                SELECT COUNT(1) FROM command_mappings WHERE spoken_phrase = @phrase COLLATE NOCASE AND id != @id AND deleted_at IS NULL;
                """;
            checkCmd.Parameters.AddWithValue("@phrase", phrase);
            checkCmd.Parameters.AddWithValue("@id", mapping.Id.ToString());

            // SQLite returns COUNT as a 64-bit integer, hence the cast to long; the null fallback
            // gives 0.
            var count = (long)(await checkCmd.ExecuteScalarAsync() ?? 0L);
            if (count > 0)
            {
                throw new ArgumentException(
                    $"A mapping for phrase '{phrase}' already exists (case-insensitive).", nameof(mapping));
            }

            // Must run before the update, otherwise a tombstone holding the same phrase would trip
            // the UNIQUE constraint.
            await PurgeBlockingTombstoneAsync(connection, transaction,
                "command_mappings", "spoken_phrase", phrase, mapping.Id);

            await using var readCmd = connection.CreateCommand();
            readCmd.Transaction = transaction;
            readCmd.CommandText = "SELECT spoken_phrase FROM command_mappings WHERE id = @id;";
            readCmd.Parameters.AddWithValue("@id", mapping.Id.ToString());
            // Read without a deleted_at filter, so a soft-deleted id still returns its phrase and
            // gets outbox entries even though the row stays deleted.
            var oldPhrase = (string?)await readCmd.ExecuteScalarAsync();

            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
                UPDATE command_mappings
                SET group_id = @group_id, spoken_phrase = @spoken_phrase, action_type = @action_type,
                    action_params = @action_params, is_enabled = @is_enabled, is_parameterized = @is_parameterized, updated_at = @updated_at
                WHERE id = @id;
                """;
            cmd.Parameters.AddWithValue("@id", mapping.Id.ToString());
            cmd.Parameters.AddWithValue("@group_id", mapping.GroupId is null ? DBNull.Value : mapping.GroupId.Value.ToString());
            cmd.Parameters.AddWithValue("@spoken_phrase", phrase);
            cmd.Parameters.AddWithValue("@action_type", mapping.ActionType.ToString());
            cmd.Parameters.AddWithValue("@action_params", mapping.ActionParamsJson);
            cmd.Parameters.AddWithValue("@is_enabled", mapping.IsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@is_parameterized", mapping.IsParameterized ? 1 : 0);
            cmd.Parameters.AddWithValue("@updated_at", now.ToString("O"));

            await cmd.ExecuteNonQueryAsync();

            if (oldPhrase is not null)
            {
                var groupEntityId = await ResolveGroupEntityIdAsync(connection, transaction, mapping.GroupId);
                var newEntityId = SyncNaturalKey.ForCommandMapping(phrase);

                // Ordinal comparison, so a case-only change such as "Open Mail" to "open mail"
                // also enqueues a tombstone for the old derived id.
                if (!string.Equals(oldPhrase, phrase, StringComparison.Ordinal))
                {
                    // Rename changes the derived id — tombstone the old one.
                    var oldEntityId = SyncNaturalKey.ForCommandMapping(oldPhrase);
                    await PendingChangeOutbox.EnqueueAsync(
                        connection, transaction,
                        PendingChangeOutbox.CommandMappingContentType,
                        oldEntityId,
                        PendingChangeOutbox.ChangeTypeDelete,
                        BuildTombstonePayload(now),
                        _signal);
                }

                // The upsert always follows any tombstone for the old id, in this transaction, so
                // the outbox records the delete before the new entity.
                await PendingChangeOutbox.EnqueueAsync(
                    connection, transaction,
                    PendingChangeOutbox.CommandMappingContentType,
                    newEntityId,
                    PendingChangeOutbox.ChangeTypeUpsert,
                    BuildMappingPayload(mapping, phrase, groupEntityId, now),
                    _signal);
            }

            await transaction.CommitAsync();

            _logger.LogInformation("Updated command mapping '{Phrase}' ({Id}).", phrase, mapping.Id);
            await LoadCacheAsync(connection);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DeleteMappingAsync(Guid id)
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var now = DateTime.UtcNow;

            await using var readCmd = connection.CreateCommand();
            readCmd.Transaction = transaction;
            // Only a live mapping yields a phrase; otherwise the update below matches nothing and
            // no tombstone is queued.
            readCmd.CommandText = "SELECT spoken_phrase FROM command_mappings WHERE id = @id AND deleted_at IS NULL;";
            readCmd.Parameters.AddWithValue("@id", id.ToString());
            var phrase = (string?)await readCmd.ExecuteScalarAsync();

            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // Soft delete: the row keeps its phrase, so re-adding the same phrase later revives it
            // through FindByNaturalKeyAsync.
            cmd.CommandText = """
                UPDATE command_mappings SET deleted_at = @now, updated_at = @now
                WHERE id = @id AND deleted_at IS NULL;
                """;
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@now", now.ToString("O"));

            await cmd.ExecuteNonQueryAsync();

            if (phrase is not null)
            {
                await PendingChangeOutbox.EnqueueAsync(
                    connection, transaction,
                    PendingChangeOutbox.CommandMappingContentType,
                    SyncNaturalKey.ForCommandMapping(phrase),
                    PendingChangeOutbox.ChangeTypeDelete,
                    BuildTombstonePayload(now),
                    _signal);
            }

            await transaction.CommitAsync();

            _logger.LogInformation("Deleted command mapping {Id}.", id);
            await LoadCacheAsync(connection);
        }
        finally
        {
            _writeSemaphore.Release();
        }

        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    // -------------------------------------------------------------------------
    // ICommandMappingService — resolution
    // -------------------------------------------------------------------------

    public CommandMapping? ResolveMapping(string spokenText)
    {
        // Null, empty or whitespace input returns null before any cache work.
        if (string.IsNullOrWhiteSpace(spokenText)) return null;

        if (!_cacheLoaded)
        {
            try
            {
                // Blocks the calling thread on the async open and load, since this method is
                // synchronous.
                using var connection = OpenConnectionAsync().GetAwaiter().GetResult();
                LoadCacheAsync(connection).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // The failure is only logged; the lookup remains empty, so this call returns null
                // and the next call retries the load.
                _logger.LogWarning(ex, "Failed to load command mappings for resolution");
            }
        }

        // Normalized the same way as stored phrases, e.g. spoken " Open  MAIL " becomes "open
        // mail" and matches a mapping saved as "open mail".
        var normalized = NormalizePhrase(spokenText);
        // Only plain mappings are found here; parameterized and auto mappings are not in this
        // dictionary.
        _lookup.TryGetValue(normalized, out var result);
        return result;
    }

    /// <inheritdoc />
    public ResolvedMapping? ResolveCommand(string spokenText)
    {
        // Exits before clearing LastAutoResolveResult, so a blank utterance leaves the previous
        // diagnostic result in place.
        if (string.IsNullOrWhiteSpace(spokenText)) return null;

        // Clear stale auto-resolve result from a previous utterance.
        LastAutoResolveResult = null;

        // 1. Exact lookup
        var exact = ResolveMapping(spokenText);
        if (exact is not null)
            return new ResolvedMapping(exact.ActionType, exact.ActionParamsJson);

        // 2. Auto resolver (token substitution). The structural gate that makes auto
        //    mappings opt-in and drift-proof: only a mapping whose ActionParams carry the "auto"
        //    token is ever eligible, so rewriting any other action is impossible by construction.
        if (_autoResolver is not null && _autoMappings.Count > 0)
        {
            // The result is stored even when it holds no mapping, so diagnostics can inspect why
            // auto resolution failed.
            var autoResult = _autoResolver.TryResolve(spokenText, _autoMappings);
            LastAutoResolveResult = autoResult;
            if (autoResult?.Mapping is not null)
                return autoResult.Mapping;
        }

        // 3. Parameterized resolver (commands with {placeholder} phrases)
        if (_paramResolver is not null && _paramMappings.Count > 0)
        {
            // Reached only when the exact and auto steps found nothing; a non-null result returns
            // its mapping without further checks.
            var paramResult = _paramResolver.TryResolve(spokenText, _paramMappings);
            if (paramResult is not null) return paramResult.Mapping;
        }

        return null;
    }

    /// <inheritdoc />
    public bool HasParameterizedPrefix(string spokenText)
    {
        // Does not load the cache, so before any load both lists are empty and this returns false.
        if (string.IsNullOrWhiteSpace(spokenText) || (_paramMappings.Count == 0 && _autoMappings.Count == 0))
        {
            _logger.LogDebug("HasParameterizedPrefix: early exit (empty={Empty}, paramCount={Count}, autoCount={AutoCount})",
                string.IsNullOrWhiteSpace(spokenText), _paramMappings.Count, _autoMappings.Count);
            return false;
        }

        // Only trims and lowercases; unlike NormalizePhrase it does not collapse inner whitespace,
        // so "open  mail" with two spaces does not match the prefix "open".
        var spokenNorm = spokenText.Trim().ToLowerInvariant();

        foreach (var mapping in _paramMappings)
        {
            // Splitting on single spaces with empty entries removed ignores runs of spaces in the
            // stored phrase.
            var phraseWords = mapping.SpokenPhrase.Trim().ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Extract leading literal words (before the first {placeholder}).
            var literalWords = new List<string>();
            foreach (var word in phraseWords)
            {
                // A word counts as a placeholder only if it both starts with { and ends with },
                // e.g. in "open {app} now" the literal words are just "open".
                if (word.StartsWith('{') && word.EndsWith('}'))
                    break;
                literalWords.Add(word);
            }

            // A phrase that starts with a placeholder has no literal prefix and can never signal a
            // partial match.
            if (literalWords.Count == 0) continue; // {placeholder}-only (e.g., "{app}")
            var prefix = string.Join(' ', literalWords);

            // Matches the whole prefix or the prefix followed by a space: with prefix "open",
            // "open" and "open mail" match but "opener" does not.
            if (spokenNorm.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || spokenNorm.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        foreach (var mapping in _autoMappings)
        {
            // Auto phrases contain an app name we never control, so there is no literal prefix to
            // extract — the whole phrase (lowercased, space-joined) is the prefix. Same partial
            // preview discipline as parameterized phrases, including yielding to completed commands.
            var prefix = mapping.SpokenPhrase.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(prefix)) continue;

            if (spokenNorm.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || spokenNorm.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the set of individual words from all enabled command mapping phrases.
    /// Used to merge command-mapping grammar into the wake-word grammar so the recognizer
    /// can distinguish command words rather than falling back to the wake word.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetGrammarWordsAsync()
    {
        // Also reloads whenever the exact lookup is empty, so with no plain mappings every call
        // goes back to the database.
        if (!_cacheLoaded || _lookup.Count == 0)
        {
            try
            {
                await using var conn = await OpenConnectionAsync();
                await LoadCacheAsync(conn);
            }
            catch (Exception ex)
            {
                // On failure the words are built from whatever the cache holds, possibly an empty
                // set, rather than throwing.
                _logger.LogWarning(ex, "Failed to load command mappings for grammar");
            }
        }

        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are already normalized, so the words are lowercase and split on single spaces.
        foreach (var phrase in _lookup.Keys)
        {
            foreach (var word in phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                words.Add(word);
        }

        // Auto phrases contribute their literal trigger words too (e.g. "minimize" for
        // the builtin window.minimize_auto), so the recognizer prefers them over the
        // wake word. The app name is an open vocabulary — /app grammar boosting (5.2.2)
        // is what actually makes arbitrary app names recognizable in context.
        foreach (var mapping in _autoMappings)
        {
            // Auto phrases are not normalized in the cache, so each word is lowercased here; the
            // set's case-insensitive comparer also merges duplicates.
            foreach (var word in mapping.SpokenPhrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                words.Add(word.ToLowerInvariant());
        }

        // Contextual params extractors contribute fixed action-word vocabulary the
        // same way (e.g. "key" for contextual.key_combo) so the grammar includes
        // words that may not appear in any user phrase.
        if (_paramResolver is not null && _paramMappings.Count > 0)
        {
            // The resolver chooses which words to contribute from the parameterized mappings; they
            // are added as given.
            foreach (var word in _paramResolver.GetLiteralWords(_paramMappings))
                words.Add(word);
        }

        // A new set is built on each call, so callers may keep it without seeing later changes.
        return words;
    }

    // -------------------------------------------------------------------------
    // Validation
    // -------------------------------------------------------------------------

    private static void ValidateReservedWords(string phrase)
    {
        // Rejects the word "press" alone or as the first word: "press" and "press ctrl c" throw,
        // while "pressure" and "please press" are allowed.
        var trimmed = phrase.Trim().ToLowerInvariant();
        if (trimmed == "press" || trimmed.StartsWith("press ", StringComparison.Ordinal))
            throw new ArgumentException(
                "\"press\" is a reserved word for keyboard shortcuts (e.g., \"press ctrl c\"). Please use a different spoken phrase.");
    }

    // -------------------------------------------------------------------------
    // Vocabulary validation
    // -------------------------------------------------------------------------

    private void ValidateVocabulary(string phrase)
    {
        // Without a predicate every phrase passes.
        if (_vocabCheck is null) return;

        // Splits on spaces only, and each word including any placeholder token such as "{app}" is
        // lowercased and checked.
        var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var oovWords = words.Where(w => !_vocabCheck(w.ToLowerInvariant())).ToList();

        if (oovWords.Count > 0)
        {
            // Names the parameter "mapping", matching the public methods that call this, and lists
            // every unknown word at once.
            throw new ArgumentException(
                $"The following word(s) are not in vocabulary: {string.Join(", ", oovWords)}. " +
                "Each word must be in the recognized vocabulary.",
                "mapping");
        }
    }

    // -------------------------------------------------------------------------
    // Disposal
    // -------------------------------------------------------------------------

    public void Dispose()
    {
        // Only the semaphore is released; connections are per call and already disposed.
        _writeSemaphore.Dispose();
    }

    // -------------------------------------------------------------------------
    // Remote sync apply — LWW applied to local state
    // -------------------------------------------------------------------------
    // Groups are expected to be applied before the mappings that reference them.

    internal async Task<bool> TryApplyRemoteGroupAsync(
        string name, bool isEnabled, int sortOrder, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        bool applied;
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            // Finds soft-deleted rows too, so a remote upsert for a name deleted here revives that
            // row.
            var (existingId, _) = await FindByNaturalKeyAsync(
                connection, transaction, "command_mapping_groups", "name", name);

            DateTime? localUpdatedAt = null;
            if (existingId is not null)
            {
                await using var readCmd = connection.CreateCommand();
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT updated_at FROM command_mapping_groups WHERE id = @id;";
                readCmd.Parameters.AddWithValue("@id", existingId);
                var rawTimestamp = (string?)await readCmd.ExecuteScalarAsync();
                // Parse reads the stored "O" text and ToUniversalTime brings the value back to UTC
                // so it compares correctly with remoteUpdatedAtUtc.
                localUpdatedAt = DateTime.Parse(rawTimestamp!).ToUniversalTime();
            }

            // With no local row localUpdatedAt is null, and the lifted comparison is then false,
            // so the remote group is inserted.
            if (localUpdatedAt > remoteUpdatedAtUtc)
            {
                // Rejected: the transaction is disposed without commit, the cache is not reloaded
                // and no event is raised.
                applied = false;
            }
            else
            {
                await using var writeCmd = connection.CreateCommand();
                writeCmd.Transaction = transaction;
                if (existingId is not null)
                {
                    writeCmd.CommandText = """
                        UPDATE command_mapping_groups
                        SET name = @name, is_enabled = @is_enabled, sort_order = @sort_order,
                            updated_at = @updated_at, deleted_at = NULL
                        WHERE id = @id;
                        """;
                    writeCmd.Parameters.AddWithValue("@id", existingId);
                }
                else
                {
                    writeCmd.CommandText = """
                        INSERT INTO command_mapping_groups (id, name, is_enabled, sort_order, created_at, updated_at)
                        VALUES (@id, @name, @is_enabled, @sort_order, @created_at, @updated_at);
                        """;
                    // Local ids are generated per device; only the name ties this row to the
                    // remote group.
                    writeCmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                    // Both created_at and updated_at take the remote timestamp, so a later
                    // comparison against the same remote change counts as a tie and reapplies
                    // rather than rejecting it.
                    writeCmd.Parameters.AddWithValue("@created_at", remoteUpdatedAtUtc.ToString("O"));
                }

                writeCmd.Parameters.AddWithValue("@name", name);
                writeCmd.Parameters.AddWithValue("@is_enabled", isEnabled ? 1 : 0);
                writeCmd.Parameters.AddWithValue("@sort_order", sortOrder);
                writeCmd.Parameters.AddWithValue("@updated_at", remoteUpdatedAtUtc.ToString("O"));

                await writeCmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                // Reloaded under the semaphore after commit, so the cache matches the committed
                // state before the event fires.
                await LoadCacheAsync(connection);
                applied = true;
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }

        if (applied) MappingsChanged?.Invoke(this, EventArgs.Empty);
        return applied;
    }

    /// <summary>
    /// The entity id is derived, so the group is located by hashing each row's name rather than by
    /// a stored column.
    /// </summary>
    internal async Task<bool> TryApplyRemoteGroupDeleteAsync(string entityId, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        bool applied;
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var group = await FindGroupByDerivedIdAsync(connection, transaction, entityId);
            // Not applied when no row matches or the local row is strictly newer. An already
            // deleted row with an equal or older stamp is deleted again, rewriting its timestamps
            // to the remote time.
            if (group is null || group.Value.UpdatedAt > remoteUpdatedAtUtc)
            {
                applied = false;
            }
            else
            {
                // Members become ungrouped rather than keeping a group_id that points at a
                // deleted group. Ungrouped mappings are global (not per-app).
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                // Members are ungrouped first, as in DeleteGroupAsync; the second update has no
                // deleted_at filter, so it also restamps a row that is already deleted.
                cmd.CommandText = """
                    UPDATE command_mappings SET group_id = NULL, updated_at = @now
                    WHERE group_id = @id AND deleted_at IS NULL;

                    UPDATE command_mapping_groups SET deleted_at = @now, updated_at = @now
                    WHERE id = @id;
                    """;
                cmd.Parameters.AddWithValue("@id", group.Value.Id);
                // Both the members' updated_at and the group's timestamps take the remote time,
                // not the local clock.
                cmd.Parameters.AddWithValue("@now", remoteUpdatedAtUtc.ToString("O"));
                await cmd.ExecuteNonQueryAsync();

                await transaction.CommitAsync();
                await LoadCacheAsync(connection);
                applied = true;
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }

        if (applied) MappingsChanged?.Invoke(this, EventArgs.Empty);
        return applied;
    }

    /// <summary>
    /// Builds an upsert payload to re-enqueue an existing group by its derived sync id,
    /// or null when the group is unknown or deleted.
    /// </summary>
    internal async Task<string?> TryBuildGroupSweepPayloadAsync(string entityId)
    {
        // Read-only and not under the semaphore; it opens its own connection without a
        // transaction.
        await using var connection = await OpenConnectionAsync();

        var group = await FindGroupByDerivedIdAsync(connection, null, entityId);
        // Soft-deleted groups give null as well as unknown ones; the payload reuses the stored
        // updated_at so re-sending does not make the group look newer.
        return group is null or { IsDeleted: true }
            ? null
            : BuildGroupPayload(
                new CommandMappingGroup
                {
                    Name = group.Value.Name,
                    IsEnabled = group.Value.IsEnabled,
                    SortOrder = group.Value.SortOrder,
                },
                group.Value.UpdatedAt);
    }

    /// <summary>
    /// Returns the stored updated_at whether the row is deleted or live; only an unknown entity id
    /// gives null.
    /// </summary>
    internal async Task<DateTime?> TryResolveGroupTombstoneUpdatedAtAsync(string entityId)
    {
        await using var connection = await OpenConnectionAsync();
        var group = await FindGroupByDerivedIdAsync(connection, null, entityId);
        return group is null ? null : group.Value.UpdatedAt;
    }

    /// <summary>
    /// Re-enqueues every live mapping in the group under the group's new derived entity id.
    /// </summary>
    private async Task ReenqueueGroupMappingsAsync(
        SqliteConnection connection, SqliteTransaction transaction, Guid groupId, string groupEntityId)
    {
        // All rows are read and the reader closed before any outbox write runs on the same
        // connection and transaction.
        var rows = new List<(string Phrase, string ActionType, string ActionParams, bool IsEnabled, DateTime UpdatedAt)>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = """
                SELECT spoken_phrase, action_type, action_params, is_enabled, updated_at
                FROM command_mappings WHERE group_id = @group_id AND deleted_at IS NULL;
                """;
            // Only live members are read, so soft-deleted mappings are not re-sent under the new
            // group id.
            cmd.Parameters.AddWithValue("@group_id", groupId.ToString());

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3) != 0,
                    DateTime.Parse(reader.GetString(4)).ToUniversalTime()));
            }
        }

        // Same timestamp the mapping already carries — the bump is the group's id changing,
        // not the mapping's own content, so reusing updated_at keeps LWW exactly as it was.
        foreach (var (phrase, actionType, actionParams, isEnabled, updatedAt) in rows)
        {
            // Only the fields the payload uses are filled; Id and GroupId stay unset because the
            // group reference travels as groupEntityId.
            var mapping = new CommandMapping
            {
                SpokenPhrase = phrase,
                ActionType = Enum.TryParse<CommandActionType>(actionType, out var at) ? at : CommandActionType.SendKeys,
                ActionParamsJson = actionParams,
                IsEnabled = isEnabled,
            };

            await PendingChangeOutbox.EnqueueAsync(
                connection, transaction,
                PendingChangeOutbox.CommandMappingContentType,
                SyncNaturalKey.ForCommandMapping(phrase),
                PendingChangeOutbox.ChangeTypeUpsert,
                BuildMappingPayload(mapping, phrase, groupEntityId, updatedAt),
                _signal);
        }
    }

    /// <summary>
    /// Snapshot of one group row as seen by the derived-id lookups; IsDeleted mirrors a non-null
    /// deleted_at.
    /// </summary>
    private readonly record struct GroupRow(
        string Id, string Name, bool IsEnabled, int SortOrder, DateTime UpdatedAt, bool IsDeleted);

    /// <summary>
    /// Reads every group row, deleted ones included, and derives each name's key until one equals
    /// entityId, so the cost grows with the table size. The first match is returned.
    /// </summary>
    private static async Task<GroupRow?> FindGroupByDerivedIdAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string entityId)
    {
        await using var cmd = connection.CreateCommand();
        if (transaction is not null) cmd.Transaction = transaction;
        cmd.CommandText = """
            SELECT id, name, is_enabled, sort_order, updated_at, deleted_at FROM command_mapping_groups;
            """;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var name = reader.GetString(1);
            // Rows whose derived key differs are skipped; the name is kept for the returned row.
            if (SyncNaturalKey.ForCommandMappingGroup(name) != entityId) continue;

            return new GroupRow(
                reader.GetString(0),
                name,
                reader.GetInt32(2) != 0,
                reader.GetInt32(3),
                DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
                !reader.IsDBNull(5));
        }
        return null;
    }

    /// <summary>
    /// Same last-writer-wins rule as groups: applied unless the local row is strictly newer, with
    /// ties and missing rows going to the remote side, and nothing is enqueued.
    /// </summary>
    internal async Task<bool> TryApplyRemoteMappingAsync(
        string spokenPhrase, string? groupEntityId,
        string actionTypeRaw, string actionParamsJson, bool isEnabled, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        bool applied;
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            // Tombstones are found too, so a remote upsert revives a phrase deleted here instead
            // of colliding with it on insert.
            var (existingId, _) = await FindByNaturalKeyAsync(
                connection, transaction, "command_mappings", "spoken_phrase", spokenPhrase);

            DateTime? localUpdatedAt = null;
            if (existingId is not null)
            {
                await using var readCmd = connection.CreateCommand();
                readCmd.Transaction = transaction;
                readCmd.CommandText = "SELECT updated_at FROM command_mappings WHERE id = @id;";
                readCmd.Parameters.AddWithValue("@id", existingId);
                var rawTimestamp = (string?)await readCmd.ExecuteScalarAsync();
                // Brought back to UTC after parsing so it compares against remoteUpdatedAtUtc.
                localUpdatedAt = DateTime.Parse(rawTimestamp!).ToUniversalTime();
            }

            if (localUpdatedAt > remoteUpdatedAtUtc)
            {
                applied = false;
            }
            else
            {
                // A reference to a deleted group is stored as ungrouped; a group that has not
                // synced to this device yet makes the apply fail.
                var groupId = await ResolveLocalGroupIdAsync(connection, transaction, groupEntityId);
                // An unknown action type string falls back to SendKeys, as in the local readers.
                var actionType = Enum.TryParse<CommandActionType>(actionTypeRaw, out var at) ? at : CommandActionType.SendKeys;
                // Derived from the phrase, as in the local write paths, rather than taken from the
                // remote payload.
                var isParameterized = HasPlaceholders(spokenPhrase);

                await using var writeCmd = connection.CreateCommand();
                writeCmd.Transaction = transaction;
                if (existingId is not null)
                {
                    // Update the existing row in place so its local id is kept.
                    writeCmd.CommandText = """
                        UPDATE command_mappings
                        SET group_id = @group_id, spoken_phrase = @spoken_phrase, action_type = @action_type,
                            action_params = @action_params, is_enabled = @is_enabled,
                            is_parameterized = @is_parameterized, updated_at = @updated_at, deleted_at = NULL
                        WHERE id = @id;
                        """;
                    writeCmd.Parameters.AddWithValue("@id", existingId);
                }
                else
                {
                    writeCmd.CommandText = """
                        INSERT INTO command_mappings (id, group_id, spoken_phrase, action_type, action_params, is_enabled, is_parameterized, created_at, updated_at)
                        VALUES (@id, @group_id, @spoken_phrase, @action_type, @action_params, @is_enabled, @is_parameterized, @created_at, @updated_at);
                        """;
                    writeCmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                    // A new local id is generated; created_at and updated_at both take the remote
                    // timestamp.
                    writeCmd.Parameters.AddWithValue("@created_at", remoteUpdatedAtUtc.ToString("O"));
                }

                writeCmd.Parameters.AddWithValue("@group_id", groupId is null ? DBNull.Value : groupId.Value.ToString());
                writeCmd.Parameters.AddWithValue("@spoken_phrase", spokenPhrase);
                writeCmd.Parameters.AddWithValue("@action_type", actionType.ToString());
                writeCmd.Parameters.AddWithValue("@action_params", actionParamsJson);
                writeCmd.Parameters.AddWithValue("@is_enabled", isEnabled ? 1 : 0);
                writeCmd.Parameters.AddWithValue("@is_parameterized", isParameterized ? 1 : 0);
                writeCmd.Parameters.AddWithValue("@updated_at", remoteUpdatedAtUtc.ToString("O"));

                await writeCmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                await LoadCacheAsync(connection);
                applied = true;
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }

        if (applied) MappingsChanged?.Invoke(this, EventArgs.Empty);
        return applied;
    }

    /// <summary>
    /// Located by derived id, then stamped deleted if the local row is not strictly newer; nothing
    /// is enqueued.
    /// </summary>
    internal async Task<bool> TryApplyRemoteMappingDeleteAsync(string entityId, DateTime remoteUpdatedAtUtc)
    {
        await _writeSemaphore.WaitAsync();
        bool applied;
        try
        {
            await using var connection = await OpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();

            var mapping = await FindMappingByDerivedIdAsync(connection, transaction, entityId);
            // No match or a strictly newer local row leaves everything untouched and reports
            // false.
            if (mapping is null || mapping.Value.UpdatedAt > remoteUpdatedAtUtc)
            {
                applied = false;
            }
            else
            {
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                // Not limited to live rows, so a mapping that is already deleted gets its
                // deleted_at and updated_at rewritten to the remote time.
                cmd.CommandText = """
                    UPDATE command_mappings SET deleted_at = @now, updated_at = @now
                    WHERE id = @id;
                    """;
                cmd.Parameters.AddWithValue("@id", mapping.Value.Id);
                cmd.Parameters.AddWithValue("@now", remoteUpdatedAtUtc.ToString("O"));
                await cmd.ExecuteNonQueryAsync();

                await transaction.CommitAsync();
                await LoadCacheAsync(connection);
                applied = true;
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }

        if (applied) MappingsChanged?.Invoke(this, EventArgs.Empty);
        return applied;
    }

    /// <summary>
    /// Builds an upsert payload to re-enqueue an existing mapping by its derived sync id,
    /// or null when the mapping is unknown or deleted.
    /// </summary>
    internal async Task<string?> TryBuildMappingSweepPayloadAsync(string entityId)
    {
        // Read-only, without the semaphore or a transaction, mirroring the group sweep.
        await using var connection = await OpenConnectionAsync();

        var mapping = await FindMappingByDerivedIdAsync(connection, null, entityId);
        // Deleted or unknown mappings give null; the payload keeps the stored updated_at so a
        // re-send does not win last-writer-wins on its own.
        return mapping is null or { IsDeleted: true }
            ? null
            : BuildMappingPayload(
                new CommandMapping
                {
                    SpokenPhrase = mapping.Value.SpokenPhrase,
                    ActionType = Enum.TryParse<CommandActionType>(mapping.Value.ActionType, out var at) ? at : CommandActionType.SendKeys,
                    ActionParamsJson = mapping.Value.ActionParamsJson,
                    IsEnabled = mapping.Value.IsEnabled,
                },
                mapping.Value.SpokenPhrase,
                await ResolveGroupEntityIdAsync(connection, null, mapping.Value.GroupId),
                mapping.Value.UpdatedAt);
    }

    /// <summary>
    /// Returns the stored updated_at for any matching row, live or deleted.
    /// </summary>
    internal async Task<DateTime?> TryResolveMappingTombstoneUpdatedAtAsync(string entityId)
    {
        await using var connection = await OpenConnectionAsync();
        var mapping = await FindMappingByDerivedIdAsync(connection, null, entityId);
        return mapping is null ? null : mapping.Value.UpdatedAt;
    }

    /// <summary>
    /// Snapshot of one mapping row for the derived-id lookups; ActionType stays a raw string so
    /// callers decide how to parse it.
    /// </summary>
    private readonly record struct MappingRow(
        string Id, Guid? GroupId, string SpokenPhrase, string ActionType, string ActionParamsJson,
        bool IsEnabled, DateTime UpdatedAt, bool IsDeleted);

    /// <summary>
    /// Scans every mapping row, deleted ones included, derives each phrase's key and returns the
    /// first that equals entityId.
    /// </summary>
    private static async Task<MappingRow?> FindMappingByDerivedIdAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string entityId)
    {
        await using var cmd = connection.CreateCommand();
        if (transaction is not null) cmd.Transaction = transaction;
        cmd.CommandText = """
            SELECT id, group_id, spoken_phrase, action_type, action_params, is_enabled, updated_at, deleted_at
            FROM command_mappings;
            """;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var spokenPhrase = reader.GetString(2);
            if (SyncNaturalKey.ForCommandMapping(spokenPhrase) != entityId) continue;

            return new MappingRow(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : Guid.Parse(reader.GetString(1)),
                spokenPhrase,
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt32(5) != 0,
                DateTime.Parse(reader.GetString(6)).ToUniversalTime(),
                !reader.IsDBNull(7));
        }
        return null;
    }

    /// <summary>
    /// Resolves a derived group entity id to the group's current local id. Returns null when no
    /// entity id is given or the group is deleted, and throws when the group has not synced to
    /// this device yet.
    /// </summary>
    private static async Task<Guid?> ResolveLocalGroupIdAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string? groupEntityId)
    {
        // No group reference means ungrouped, with no query run.
        if (groupEntityId is null) return null;

        await using var cmd = connection.CreateCommand();
        if (transaction is not null) cmd.Transaction = transaction;
        cmd.CommandText = """
            SELECT id, name, deleted_at FROM command_mapping_groups;
            """;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Every group row is checked, deleted ones included, so a deleted group is recognized
            // rather than reported as missing.
            if (SyncNaturalKey.ForCommandMappingGroup(reader.GetString(1)) != groupEntityId) continue;

            // A live group gives its local id; a deleted one gives null, storing the mapping as
            // ungrouped.
            return reader.IsDBNull(2) ? Guid.Parse(reader.GetString(0)) : null;
        }

        // Reached only when no row's derived key matches, i.e. the group has not been applied here
        // yet; groups have to be applied before their mappings to avoid this.
        throw new InvalidOperationException(
            "command_mapping references group '" + groupEntityId +
            "' which has not synced to this device yet");
    }
}
