using Microsoft.Data.Sqlite;

namespace BrasaVik.Core.Sync;

/// <summary>
/// The <c>pending_changes</c> outbox shared by every synced store (the workspace repository keeps the
/// same table). Rows are written inside the caller's transaction with the workspace coalescing rules.
/// </summary>
public static class PendingChangeOutbox
{
    public const string ChangeTypeUpsert = "upsert";
    public const string ChangeTypeDelete = "delete";
    public const string CommandMappingContentType = "command_mapping";
    public const string CommandMappingGroupContentType = "command_mapping_group";

    public static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS pending_changes (
                id TEXT PRIMARY KEY,
                entity_type TEXT NOT NULL,
                entity_id TEXT NOT NULL,
                change_type TEXT NOT NULL,
                payload TEXT,
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_pending_changes_entity_type_entity_id
                ON pending_changes(entity_type, entity_id);
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Queues a change in the caller's transaction: a delete purges every queued row for the entity,
    /// an upsert replaces only a queued upsert. The signal is a trigger only; <see cref="LocalChangeSignal"/>
    /// fires after its debounce, once the caller has committed.
    /// </summary>
    public static async Task EnqueueAsync(
        SqliteConnection connection, SqliteTransaction transaction, string entityType, string entityId,
        string changeType, string? payload, ILocalChangeSignal signal)
    {
        await using (var coalesce = connection.CreateCommand())
        {
            coalesce.Transaction = transaction;
            coalesce.CommandText = changeType == ChangeTypeDelete
                ? "DELETE FROM pending_changes WHERE entity_type = @entity_type AND entity_id = @entity_id;"
                : "DELETE FROM pending_changes WHERE entity_type = @entity_type AND entity_id = @entity_id AND change_type = 'upsert';";
            coalesce.Parameters.AddWithValue("@entity_type", entityType);
            coalesce.Parameters.AddWithValue("@entity_id", entityId);
            await coalesce.ExecuteNonQueryAsync();
        }

        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO pending_changes (id, entity_type, entity_id, change_type, payload, created_at)
                VALUES (@id, @entity_type, @entity_id, @change_type, @payload, @created_at);
                """;
            insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("@entity_type", entityType);
            insert.Parameters.AddWithValue("@entity_id", entityId);
            insert.Parameters.AddWithValue("@change_type", changeType);
            insert.Parameters.AddWithValue("@payload", (object?)payload ?? DBNull.Value);
            insert.Parameters.AddWithValue("@created_at", DateTime.UtcNow.ToString("O"));
            await insert.ExecuteNonQueryAsync();
        }

        signal.Raise();
    }
}
