using System.Net.WebSockets;
using System.Text.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Workspaces;
using BrasaVik.Core.Sync;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.IntranetSync;

/// <summary>
/// Handles sync messages received from LAN clients over WebSocket.
/// </summary>
internal sealed class SyncMessageHandlers
{
    private readonly IntranetVersionTracker _versionTracker;
    private readonly SqliteWorkspaceRepository _workspaceRepository;
    private readonly IAiProviderService _aiProviderService;
    private readonly string _connectionString;
    private readonly ILogger _logger;
    private readonly WorkspaceChangeTracker _changeTracker;

    public SyncMessageHandlers(
        IntranetVersionTracker versionTracker,
        SqliteWorkspaceRepository workspaceRepository,
        IAiProviderService aiProviderService,
        string connectionString,
        ILogger logger)
    {
        _versionTracker = versionTracker;
        _workspaceRepository = workspaceRepository;
        _aiProviderService = aiProviderService;
        _connectionString = connectionString;
        _logger = logger;
        // Shared WorkspaceChangeTracker for intranet mobile-push apply paths so
        // applied pushes propagate to cloud clients.
        _changeTracker = new WorkspaceChangeTracker(workspaceRepository, versionTracker, logger);
    }

    /// <summary>
    /// Handles a pull_status request — returns current version per entity type.
    /// </summary>
    public async Task HandlePullStatusAsync(WebSocket ws, CancellationToken ct)
    {
        var wsMax = await _versionTracker.GetMaxVersionAsync("workspace").ConfigureAwait(false);
        var weMax = await _versionTracker.GetMaxVersionAsync("workspace_entry").ConfigureAwait(false);
        var apMax = await _versionTracker.GetMaxVersionAsync("ai_provider").ConfigureAwait(false);
        var amMax = await _versionTracker.GetMaxVersionAsync("ai_model").ConfigureAwait(false);

        // These entity type strings must match the cases HandlePullChangesAsync accepts. Any other
        // value there gets an error reply.
        await WebSocketSyncProtocol.SendAsync(ws, new
        {
            type = "status",
            versions = new[]
            {
                new { entityType = "workspace", version = wsMax },
                new { entityType = "workspace_entry", version = weMax },
                new { entityType = "ai_provider", version = apMax },
                new { entityType = "ai_model", version = amMax }
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles a pull_changes request — sends changes since the given version.
    /// </summary>
    public async Task HandlePullChangesAsync(
        WebSocket ws, string entityType, long sinceVersion,
        Dictionary<string, string>? localTimestamps,
        CancellationToken ct)
    {
        List<Dictionary<string, object?>> changes;

        switch (entityType)
        {
            case "workspace":
                changes = await _versionTracker.GetWorkspaceChangesSinceAsync(sinceVersion).ConfigureAwait(false);
                break;
            case "workspace_entry":
                changes = await _versionTracker.GetEntryChangesSinceAsync(sinceVersion).ConfigureAwait(false);
                break;
            case "ai_provider":
                changes = await _versionTracker.GetProviderChangesSinceAsync(sinceVersion).ConfigureAwait(false);
                // Keys are written in plaintext into the same dictionaries that go on the wire.
                // This only happens for ai_provider.
                await DecryptApiKeysForSync(changes).ConfigureAwait(false);
                break;
            case "ai_model":
                changes = await _versionTracker.GetModelChangesSinceAsync(sinceVersion).ConfigureAwait(false);
                break;
            default:
                // Unknown types get an error reply and no changes message, so the client's cursor
                // does not move.
                await WebSocketSyncProtocol.SendErrorAsync(ws, $"Unknown entity type: {entityType}", ct).ConfigureAwait(false);
                return;
        }

        // LWW filtering: if client sent its local record timestamps, skip changes
        // where the client's local copy is at least as new as what the server would send.
        var rawCount = changes.Count;
        // This max is taken before LWW filtering replaces the list, so the cursor can still move
        // past rows the client already holds. For example, with sinceVersion 10 and fetched
        // versions 11, 12 and 15 all filtered out, toVersion is 15. With nothing fetched, it stays
        // at 10.
        var rawMaxVersion = rawCount > 0
            ? changes.Max(c => c.TryGetValue("intranet_version", out var v) && v is long lv ? lv : 0L)
            : sinceVersion;
        // A null or empty map skips LWW filtering entirely and every fetched change is sent.
        if (localTimestamps != null && localTimestamps.Count > 0)
        {
            changes = FilterByLocalTimestamps(changes, localTimestamps);
            if (rawCount != changes.Count)
                _logger.LogInformation("[IntranetSync] LWW filter: {Removed} of {Total} {EntityType} changes skipped (client has newer data)",
                    rawCount - changes.Count, rawCount, entityType);
        }

        // Use MAX version of the changes being sent as the new cursor.
        var maxVersion = changes.Count > 0
            ? changes.Max(c => c.TryGetValue("intranet_version", out var v) && v is long lv ? lv : 0L)
            : sinceVersion;

        // If all changes were LWW-filtered, use the max version of the fetched changes so the
        // cursor still advances past entries the client already has.
        if (changes.Count == 0 && rawCount > 0)
        {
            maxVersion = rawMaxVersion;
        }

        _logger.LogInformation("[IntranetSync] Sending {Count} {EntityType} changes (v{Since}→v{Max})",
            changes.Count, entityType, sinceVersion, maxVersion);

        // Log details at Information level for visibility
        if (entityType == "workspace")
            foreach (var c in changes)
            {
                var name = c.TryGetValue("name", out var n) ? n : "(unknown)";
                var tags = c.TryGetValue("tags", out var t) ? t : null;
                var vocabs = c.TryGetValue("vocabularies", out var v) ? v : null;
                _logger.LogInformation("[IntranetSync]   Workspace: {Name}, tags={Tags}, vocabularies={Vocabs}",
                    name, tags?.ToString() ?? "(null)", vocabs?.ToString() ?? "(null)");
            }

        await WebSocketSyncProtocol.SendAsync(ws, new
        {
            type = "changes",
            entityType,
            fromVersion = sinceVersion,
            toVersion = maxVersion,
            items = changes
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Post-filters changes by comparing each item's updated_at against the client's local timestamp.
    /// Items where the client's copy is at least as new as the server's are dropped.
    /// </summary>
    private static List<Dictionary<string, object?>> FilterByLocalTimestamps(
        List<Dictionary<string, object?>> changes,
        Dictionary<string, string> localTimestamps)
    {
        return changes.Where(change =>
        {
            if (!change.TryGetValue("id", out var rawId) || rawId is not string id)
                return true;
            if (!localTimestamps.TryGetValue(id, out var localTsStr))
                return true; // client doesn't have this entity — send it

            if (!change.TryGetValue("updated_at", out var rawTs) || rawTs is not string serverTsStr)
                return true;

            // Any id, timestamp or parse that is missing or fails keeps the change, so uncertainty
            // errs toward sending. Both sides are normalised to UTC before comparing.
            if (!DateTime.TryParse(serverTsStr, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var serverTs) ||
                !DateTime.TryParse(localTsStr, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var localTs))
                return true;

            // Send only when the intranet server's record is strictly newer than the
            // client's local copy; otherwise the client keeps what it has.
            return serverTs > localTs;
        }).ToList();
    }

    /// <summary>
    /// Decrypts API keys for sync payload (mobile clients need the decrypted key to call providers).
    /// </summary>
    private async Task DecryptApiKeysForSync(List<Dictionary<string, object?>> providers)
    {
        foreach (var provider in providers)
        {
            // An id that is not a Guid gets no api_key, but its extras are still removed below.
            if (provider.TryGetValue("id", out var idObj) && idObj is string idStr && Guid.TryParse(idStr, out var id))
            {
                var decryptedKey = await _aiProviderService.GetApiKeyAsync(id).ConfigureAwait(false);
                provider["api_key"] = decryptedKey; // plaintext for sync
            }

            // Remove extras — local-only metadata that shouldn't cross the wire
            provider.Remove("extras");
        }
    }

    /// <summary>
    /// Handles a push request — applies changes from mobile client with LWW conflict resolution.
    /// </summary>
    /// <param name="notifyOtherClients">
    /// Called AFTER the original sender's push_result is sent, for each accepted change
    /// (including deletes), so it can propagate to every other connected intranet client.
    /// </param>
    public async Task HandlePushAsync(WebSocket ws, JsonElement changes, CancellationToken ct,
        Func<string, string, string, Task>? notifyOtherClients = null)
    {
        var accepted = new List<object>();
        var conflicts = new List<object>();
        var acceptedForNotify = new List<(string entityType, string entityId, string operation)>();

        _logger.LogInformation("[IntranetSync] Push received: {Count} changes", changes.GetArrayLength());

        // Process workspace changes before entries to avoid FK constraint failures
        var sorted = changes.EnumerateArray()
            .OrderBy(c => c.GetProperty("entityType").GetString() == "workspace" ? 0 : 1)
            .ToList();

        foreach (var changeEl in sorted)
        {
            var entityType = changeEl.GetProperty("entityType").GetString()!;
            // Lowercased so differently cased copies of one id map to the same row and the same
            // per-entity lock key.
            var entityId = changeEl.GetProperty("entityId").GetString()!.ToLowerInvariant();
            var operation = changeEl.GetProperty("operation").GetString()!;

            _logger.LogInformation("[IntranetSync] Processing push: {EntityType}/{EntityId} ({Operation})",
                entityType, entityId[..Math.Min(8, entityId.Length)], operation);

            try
            {
                if (operation == "delete")
                {
                    // Stamp the delete with the original user-intent time (UTC) from
                    // `payload.updated_at` when available, so the LWW compare uses the moment
                    // the user pressed delete, not the moment the mobile finally got online.
                    DateTime deleteTime;
                    if (changeEl.TryGetProperty("payload", out var deletePayload) &&
                        deletePayload.TryGetProperty("updated_at", out var tsEl))
                    {
                        // A timestamp without an offset parses with an unspecified Kind, and
                        // ToUniversalTime then treats it as local time.
                        deleteTime = DateTime.Parse(tsEl.GetString()!).ToUniversalTime();
                    }
                    else
                    {
                        deleteTime = DateTime.UtcNow;
                    }

                    // An unknown entity type returns false here and is reported as an LWW
                    // conflict.
                    var deleted = entityType switch
                    {
                        "workspace" => await ApplyWorkspaceDeleteAsync(entityId, deleteTime).ConfigureAwait(false),
                        "workspace_entry" => await ApplyEntryDeleteAsync(entityId, deleteTime).ConfigureAwait(false),
                        _ => false
                    };

                    if (deleted)
                    {
                        accepted.Add(new { entityType, entityId, operation });
                        acceptedForNotify.Add((entityType, entityId, operation));
                    }
                    else
                        conflicts.Add(new { entityType, entityId, reason = "Local version is newer than delete (LWW)" });
                    continue;
                }

                // For upserts — need payload to create/update
                if (operation == "upsert" && changeEl.TryGetProperty("payload", out var payload))
                {
                    // Per-entity lock — see SqliteWorkspaceRepository.LockEntityAsync.
                    bool applied;
                    using (await _workspaceRepository.LockEntityAsync(entityId).ConfigureAwait(false))
                    {
                        var upsertApplied = entityType switch
                        {
                            "workspace" => await ApplyWorkspaceUpsertAsync(entityId, payload).ConfigureAwait(false),
                            "workspace_entry" => await ApplyEntryUpsertAsync(entityId, payload).ConfigureAwait(false),
                            _ => false
                        };
                        applied = upsertApplied;

                        // After applying to the server's own tables, track and
                        // queue the change so it propagates beyond this server.
                        if (applied)
                        {
                            // Tracking runs inside the lock so no other write to this entity can
                            // land between the apply and the queued change.
                            await _changeTracker.TrackAndQueueAsync(entityType, entityId, "upsert").ConfigureAwait(false);
                        }
                    }
                    if (applied)
                    {
                        accepted.Add(new { entityType, entityId, operation });
                        acceptedForNotify.Add((entityType, entityId, operation));
                    }
                    else
                        conflicts.Add(new { entityType, entityId, reason = "Local version is newer (LWW)" });
                }
            }
            catch (Exception ex)
            {
                // One failing change is reported as a conflict carrying the exception message. The
                // rest of the batch still runs.
                _logger.LogWarning(ex, "Push failed for {EntityType}/{EntityId}", entityType, entityId);
                conflicts.Add(new { entityType, entityId, reason = ex.Message });
            }
        }

        _logger.LogInformation("[IntranetSync] Push result: {Accepted} accepted, {Conflicts} conflicts",
            accepted.Count, conflicts.Count);

        await WebSocketSyncProtocol.SendAsync(ws, new
        {
            type = "push_result",
            accepted,
            conflicts
        }, ct).ConfigureAwait(false);

        // Notify OTHER connected intranet clients about the accepted changes.
        if (notifyOtherClients != null)
        {
            foreach (var (entityType, entityId, operation) in acceptedForNotify)
                await notifyOtherClients(entityType, entityId, operation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies an incoming delete ONLY if the local record is not newer than the delete time (LWW),
    /// then cascades the delete to the workspace's entries.
    /// </summary>
    private async Task<bool> ApplyWorkspaceDeleteAsync(string entityId, DateTime deleteTime)
    {
        var guid = Guid.Parse(entityId);
        // Per-entity lock held across SELECT-timestamp + DELETE so a concurrent
        // delete-then-create can't interleave between them.
        using (await _workspaceRepository.LockEntityAsync(entityId).ConfigureAwait(false))
        {
            // LWW guard: if the local workspace is newer than the delete, leave it alone.
            var localUpdated = await GetLocalUpdatedAtAsync("workspaces", entityId).ConfigureAwait(false);
            // A missing row (null) does not block the delete, and a strictly newer local row does.
            // Equal times let the delete through.
            if (localUpdated.HasValue && localUpdated.Value > deleteTime)
                return false;

            await _workspaceRepository.DeleteWorkspaceRowAsync(guid, deleteTime).ConfigureAwait(false);
            await _changeTracker.TrackAndQueueAsync("workspace", entityId, "delete").ConfigureAwait(false);
        }

        // Cascade: when a workspace is deleted, its entries must be deleted too.
        var entries = await _workspaceRepository.GetEntriesByWorkspaceIdAsync(guid).ConfigureAwait(false);
        foreach (var entry in entries)
        {
            // Per-entry lock + LWW guard. A concurrent entry-update whose timestamp
            // is newer than the parent's delete should win.
            using (await _workspaceRepository.LockEntityAsync(entry.Id.ToString()).ConfigureAwait(false))
            {
                var localEntryUpdated = await GetLocalUpdatedAtAsync("workspace_entries", entry.Id.ToString()).ConfigureAwait(false);
                if (localEntryUpdated.HasValue && localEntryUpdated.Value > deleteTime)
                {
                    _logger.LogInformation(
                        "Workspace-delete cascade skipping entry {Id} — local edit is newer than the delete (LWW)",
                        entry.Id.ToString()[..8]);
                    continue;
                }
                await _workspaceRepository.DeleteEntryAsync(entry.Id, deletedAtUtc: deleteTime).ConfigureAwait(false);
                await _changeTracker.TrackAndQueueAsync("workspace_entry", entry.Id.ToString(), "delete").ConfigureAwait(false);
            }
        }

        // entries.Count includes entries the cascade skipped under LWW.
        _logger.LogInformation(
            "Applied workspace delete from mobile: {Id} (+{Entries} cascaded entries)",
            entityId[..Math.Min(8, entityId.Length)], entries.Count);
        // Returns true even when some cascaded entries were kept.
        return true;
    }

    /// <summary>
    /// Deletes a workspace entry from mobile push. Same LWW + sync-tracking discipline
    /// as ApplyWorkspaceDeleteAsync, without a cascade.
    /// </summary>
    private async Task<bool> ApplyEntryDeleteAsync(string entityId, DateTime deleteTime)
    {
        var guid = Guid.Parse(entityId);
        // Per-entity lock + LWW guard — same rationale as ApplyWorkspaceDeleteAsync above.
        using (await _workspaceRepository.LockEntityAsync(entityId).ConfigureAwait(false))
        {
            var localUpdated = await GetLocalUpdatedAtAsync("workspace_entries", entityId).ConfigureAwait(false);
            if (localUpdated.HasValue && localUpdated.Value > deleteTime)
                return false;

            await _workspaceRepository.DeleteEntryAsync(guid, deletedAtUtc: deleteTime).ConfigureAwait(false);
            await _changeTracker.TrackAndQueueAsync("workspace_entry", entityId, "delete").ConfigureAwait(false);
        }
        _logger.LogInformation("Applied entry delete from mobile: {Id}", entityId[..Math.Min(8, entityId.Length)]);
        return true;
    }

    /// <summary>
    /// Drops a stale <see cref="BuiltInRefinement.ModelId"/> sentinel from a workspace
    /// <c>metadata</c> JSON blob before the push upsert is applied, so the stale value
    /// never reaches the desktop database.
    /// </summary>
    private static string? NormalizeLegacyWorkspaceTextModelSentinel(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson)) return metadataJson;
        // Cheap substring check first. The full parse below still confirms that the sentinel is
        // the preferred text model and not some other occurrence of the string.
        if (!metadataJson.Contains(BuiltInRefinement.ModelId.ToString(), StringComparison.OrdinalIgnoreCase))
            return metadataJson; // fast-path: no sentinel → nothing to strip

        try
        {
            var metadata = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataJson);
            if (metadata is null) return metadataJson;

            var trial = new BrasaVik.Abstractions.Workspaces.Workspace { Metadata = metadata };
            // The id appears elsewhere in the blob, so it is returned untouched.
            if (trial.PreferredTextModelId != BuiltInRefinement.ModelId) return metadataJson;

            trial.NormalizeLegacyTextModelSentinel();
            // Re-serialising can change formatting and key spacing compared with the incoming
            // text.
            return System.Text.Json.JsonSerializer.Serialize(trial.Metadata);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is stored as received and is not rejected.
            return metadataJson;
        }
    }

    /// <summary>
    /// Applies a workspace upsert with LWW conflict resolution.
    /// </summary>
    private async Task<bool> ApplyWorkspaceUpsertAsync(string entityId, JsonElement payload)
    {
        var hasTimestamp = payload.TryGetProperty("updated_at", out var upsertRemoteTs);
        // Without updated_at the push is stamped with the server's current time, which wins over
        // any older local row.
        var updatedAt = hasTimestamp
            ? DateTime.Parse(upsertRemoteTs.GetString()!).ToUniversalTime()
            : DateTime.UtcNow;
        var name = payload.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
        var status = payload.TryGetProperty("status", out var s) ? (s.GetString() ?? "Active") : "Active";
        // has_tags = 1 ONLY when the payload's tags field is present and, if it is an array,
        // non-empty. Treating empty arrays as "field absent" preserves server tags whenever
        // a client doesn't have them yet.
        var hasTags = payload.TryGetProperty("tags", out var tagsEl) && (tagsEl.ValueKind != JsonValueKind.Array || tagsEl.GetArrayLength() > 0);
        // The null-coalescing defaults mean both columns always receive a JSON array string, never
        // NULL.
        var tags = GetJsonFieldAsString(payload, "tags") ?? "[]";
        var vocabularies = GetJsonFieldAsString(payload, "vocabularies") ?? "[]";
        // Strip any stale sentinel from incoming metadata before persisting.
        var metadata = NormalizeLegacyWorkspaceTextModelSentinel(GetJsonFieldAsString(payload, "metadata"));
        // Falls back to the resolved updated_at, so a brand-new row without created_at gets equal
        // timestamps.
        var createdAt = payload.TryGetProperty("created_at", out var c) ? c.GetString() : updatedAt.ToString("O");

        var updatedAtStr = updatedAt.ToString("O");

        // LWW: only upsert if incoming record is newer than what server has
        var localTs = await GetLocalUpdatedAtAsync("workspaces", entityId).ConfigureAwait(false);
        _logger.LogInformation("[IntranetSync] LWW check for workspace {Id}: incoming={Incoming} (fromPayload={HasTs}), local={Local}",
            entityId[..Math.Min(8, entityId.Length)], updatedAtStr, hasTimestamp, localTs?.ToString("O") ?? "(new)");

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        await SqliteDatabasePragmas.ApplyAsync(connection).ConfigureAwait(false);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
INSERT INTO workspaces (id, name, status, tags, vocabularies, metadata, created_at, updated_at)
VALUES (@id, @name, @status, @tags, @vocabularies, @metadata, @created_at, @updated_at)
ON CONFLICT(id) DO UPDATE SET
    name = @name, status = @status,
    tags = CASE WHEN @has_tags = 1 THEN @tags ELSE workspaces.tags END,
    vocabularies = @vocabularies,
    metadata = @metadata, updated_at = @updated_at, deleted_at = NULL
WHERE workspaces.updated_at < @updated_at;";

        cmd.Parameters.AddWithValue("@id", entityId);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@has_tags", hasTags ? 1 : 0);
        cmd.Parameters.AddWithValue("@tags", tags ?? "[]");
        cmd.Parameters.AddWithValue("@vocabularies", vocabularies ?? "[]");
        cmd.Parameters.AddWithValue("@metadata", (object?)metadata ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@created_at", createdAt!);
        cmd.Parameters.AddWithValue("@updated_at", updatedAtStr);

        var rows = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        if (rows == 0)
        {
            _logger.LogWarning("[IntranetSync] LWW REJECTED workspace {Id} ({Name}): mobile updated_at={Incoming} <= desktop updated_at={Local}",
                entityId[..Math.Min(8, entityId.Length)], name, updatedAtStr, localTs?.ToString("O") ?? "?");
            return false;
        }

        _logger.LogInformation("Applied workspace upsert from mobile: {Id} ({Name})",
            entityId[..Math.Min(8, entityId.Length)], name);
        return true;
    }

    /// <summary>
    /// Applies an entry upsert with LWW conflict resolution.
    /// </summary>
    private async Task<bool> ApplyEntryUpsertAsync(string entityId, JsonElement payload)
    {
        var updatedAt = payload.TryGetProperty("updated_at", out var e)
            ? DateTime.Parse(e.GetString()!).ToUniversalTime()
            : DateTime.UtcNow;
        // Lowercased to match how workspace ids are stored from pushes.
        var workspaceId = payload.TryGetProperty("workspace_id", out var ws) ? ws.GetString()?.ToLowerInvariant() : null;
        var entryType = payload.TryGetProperty("entry_type", out var et) ? (et.GetString() ?? "Text") : "Text";
        var title = payload.TryGetProperty("title", out var title_el) ? (title_el.GetString() ?? "") : "";
        var content = payload.TryGetProperty("content", out var content_el) ? (content_el.GetString() ?? "") : "";
        var metadata = GetJsonFieldAsString(payload, "metadata");
        var createdAt = payload.TryGetProperty("created_at", out var c) ? c.GetString() : updatedAt.ToString("O");

        var updatedAtStr = updatedAt.ToString("O");

        // An entry needs its parent workspace id. It counts as a conflict, not an exception.
        if (workspaceId == null)
        {
            _logger.LogWarning("Push entry upsert missing workspace_id for {Id}", entityId[..8]);
            return false;
        }

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        await SqliteDatabasePragmas.ApplyAsync(connection).ConfigureAwait(false);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
INSERT INTO workspace_entries (id, workspace_id, entry_type, title, content, metadata, created_at, updated_at)
VALUES (@id, @workspace_id, @entry_type, @title, @content, @metadata, @created_at, @updated_at)
ON CONFLICT(id) DO UPDATE SET
    workspace_id = @workspace_id, entry_type = @entry_type, title = @title,
    content = @content, metadata = @metadata, updated_at = @updated_at, deleted_at = NULL
WHERE workspace_entries.updated_at < @updated_at;";

        cmd.Parameters.AddWithValue("@id", entityId);
        cmd.Parameters.AddWithValue("@workspace_id", workspaceId);
        cmd.Parameters.AddWithValue("@entry_type", entryType);
        cmd.Parameters.AddWithValue("@title", title);
        cmd.Parameters.AddWithValue("@content", content);
        cmd.Parameters.AddWithValue("@metadata", (object?)metadata ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@created_at", createdAt!);
        cmd.Parameters.AddWithValue("@updated_at", updatedAtStr);

        var rows = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        if (rows == 0)
        {
            _logger.LogDebug("LWW conflict: entry {Id} — local is newer", entityId[..8]);
            return false;
        }

        _logger.LogInformation("Applied entry upsert from mobile: {Id} ({Title})", entityId[..8], title);
        return true;
    }

    private static string? GetJsonFieldAsString(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var el)) return null;
        // Strings come back unquoted and arrays or objects as raw JSON. For example, "abc" gives
        // abc, and ["a"] gives ["a"] with its quotes. JSON null counts as absent.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => el.GetRawText()
        };
    }

    private async Task<DateTime?> GetLocalUpdatedAtAsync(string table, string entityId)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        await SqliteDatabasePragmas.ApplyAsync(connection).ConfigureAwait(false);

        using var cmd = connection.CreateCommand();
        // The table name is interpolated. Every caller in this class passes one of the literals
        // "workspaces" or "workspace_entries". The id stays a parameter.
        cmd.CommandText = $"SELECT updated_at FROM {table} WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", entityId);

        // The query does not filter on deleted_at, so a soft-deleted row still yields its
        // timestamp. A missing row or a non-text value gives null.
        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false) as string;
        return result != null ? DateTime.Parse(result).ToUniversalTime() : null;
    }

    /// <summary>
    /// Handles a pull_file request — returns the full content of a single entry.
    /// </summary>
    public async Task HandlePullFileAsync(WebSocket ws, string entryId, CancellationToken ct)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteDatabasePragmas.ApplyAsync(connection).ConfigureAwait(false);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT content FROM workspace_entries WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", entryId);

        var content = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;

        // A row whose content is NULL gets the same "Entry not found" reply as a missing row.
        if (content == null)
        {
            await WebSocketSyncProtocol.SendErrorAsync(ws, "Entry not found", ct).ConfigureAwait(false);
            return;
        }

        await WebSocketSyncProtocol.SendAsync(ws, new
        {
            type = "file_content",
            entryId,
            content
        }, ct).ConfigureAwait(false);
    }
}
