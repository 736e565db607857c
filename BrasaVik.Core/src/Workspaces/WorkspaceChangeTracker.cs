using BrasaVik.Core.IntranetSync;
using BrasaVik.Core.Settings;
using BrasaVik.Core.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Centralized service for tracking workspace-related changes.
/// Encapsulates version tracking (for conflict resolution) and pending changes queue (for remote sync).
/// Called directly by repositories, and by IntranetRepositoryDecorator for mDNS peer sync.
/// </summary>
/// <remarks>
/// The mDNS intranet peer sync path (<see cref="IntranetRepositoryDecorator"/>) calls this directly per
/// operation, while the bulk PocketBase pull (<see cref="SyncEngine.UpsertWorkspaceRemoteAsync"/> /
/// <see cref="SyncEngine.UpsertEntryRemoteAsync"/>) does not — it suppresses queue entries per batch
/// because every record just written by the pull originated from the cloud.
/// </remarks>
internal sealed class WorkspaceChangeTracker
{
    private readonly SqliteWorkspaceRepository _repository;
    private readonly IntranetVersionTracker? _versionTracker;
    private readonly ILogger _logger;
    // Optional; when wired, PendingChange rows targeting command_mapping_group /
    // command_mapping entities get their payload filled from the live DB row
    // (current state for upserts, tombstone timestamp for deletes).
    private readonly CommandMappingService? _commandMappingService;
    // Same optional pattern as _commandMappingService, for app_favorite entities.
    private readonly AppFavoritesService? _appFavoritesService;
    // Same optional pattern as the siblings above, for recognition_word entities.
    private readonly CustomVocabularyService? _customVocabularyService;
    // Same optional pattern as the siblings above, for ai_provider / ai_model entities.
    private readonly SqliteAiProviderRepository? _aiProviderRepository;

    /// <summary>
    /// Only the repository and logger are required; each optional service adds payloads for its own
    /// entity types, and without it those types queue with a null payload.
    /// </summary>
    public WorkspaceChangeTracker(
        SqliteWorkspaceRepository repository,
        IntranetVersionTracker? versionTracker,
        ILogger logger,
        CommandMappingService? commandMappingService = null,
        AppFavoritesService? appFavoritesService = null,
        CustomVocabularyService? customVocabularyService = null,
        SqliteAiProviderRepository? aiProviderRepository = null)
    {
        _repository = repository;
        _versionTracker = versionTracker;
        _logger = logger;
        _commandMappingService = commandMappingService;
        _appFavoritesService = appFavoritesService;
        _customVocabularyService = customVocabularyService;
        _aiProviderRepository = aiProviderRepository;
    }

    /// <summary>
    /// Track a local change: bump version for conflict resolution and queue for remote sync.
    /// </summary>
    /// <param name="entityType">Type of entity ("workspace" or "workspace_entry").</param>
    /// <param name="entityId">ID of the changed entity.</param>
    /// <param name="operation">Operation type ("upsert" or "delete").</param>
    public async Task TrackAndQueueAsync(string entityType, string entityId, string operation)
    {
        await TrackAndQueueAsync(entityType, entityId, operation, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Expected-generation-guarded variant of <see cref="TrackAndQueueAsync(string, string, string)"/>.
    /// The intranet version is bumped first (failures are logged, not thrown); the queue write is then
    /// gated on <paramref name="expectedGeneration"/> and its result returned so the caller knows
    /// whether the change was enqueued. A <c>null</c> <paramref name="expectedGeneration"/> is the
    /// ungated behaviour.
    /// </summary>
    public async Task<bool> TrackAndQueueAsync(string entityType, string entityId, string operation,
        long? expectedGeneration)
    {
        // A failed version bump must not block the queue write below, so it is caught and logged
        // and the method carries on.
        try
        {
            // Only workspace and workspace_entry carry intranet versions; every other entity type
            // skips the bump and is only queued.
            if (_versionTracker != null)
            {
                if (entityType == "workspace")
                {
                    await _versionTracker.IncrementWorkspaceVersionAsync(entityId).ConfigureAwait(false);
                }
                else if (entityType == "workspace_entry")
                {
                    await _versionTracker.IncrementEntryVersionAsync(entityId).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to bump intranet version for {EntityType}/{EntityId}", entityType, entityId);
        }

        // This runs even when the version bump failed, so the remote sync still sees the change.
        return await QueuePendingChangeAsync(entityType, entityId, operation, expectedGeneration).ConfigureAwait(false);
    }

    /// <summary>
    /// Queue a pending change for remote sync WITHOUT bumping the intranet version.
    /// Use for local rebind/rename flows where no user-visible content changed.
    /// </summary>
    public async Task QueuePendingChangeAsync(string entityType, string entityId, string operation)
    {
        await QueuePendingChangeAsync(entityType, entityId, operation, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Expected-generation variant of <see cref="QueuePendingChangeAsync(string, string, string)"/>:
    /// when <paramref name="expectedGeneration"/> is non-null, the gated enqueue
    /// (<see cref="SqliteWorkspaceRepository.AddPendingChangeIfGenerationAsync"/>) compares it against the
    /// durable on-disk generation and returns <c>false</c> without inserting when it no longer matches.
    /// A <c>null</c> <paramref name="expectedGeneration"/> is the ungated behaviour (always enqueues,
    /// always returns true).
    /// </summary>
    public async Task<bool> QueuePendingChangeAsync(string entityType, string entityId, string operation,
        long? expectedGeneration)
        {
            // Stays null for entity types with no matching branch or an unwired service, and for
            // operations other than upsert or delete.
            string? payload = null;
            if (operation == "upsert")
            {
            
            // An id that is not a GUID never matches a row, so the payload stays null and the
            // upsert is dropped by the check further down.
            if (entityType == "workspace" && Guid.TryParse(entityId, out var wsId))
            {
                var live = await _repository.GetByIdAsync(wsId).ConfigureAwait(false);
                if (live is not null)
                {
                    // Timestamps use the round-trip "O" format, so the receiving side gets the
                    // exact UTC instant and the kind is kept.
                    payload = System.Text.Json.JsonSerializer.Serialize(new {
                        name = live.Name,
                        status = live.Status.ToString(),
                        tags = live.Tags,
                        vocabularies = live.Vocabularies,
                        metadata = live.Metadata,
                        createdAtUtc = live.CreatedAtUtc.ToString("O"),
                        updatedAtUtc = live.UpdatedAtUtc.ToString("O"),
                    });
                }
            }
            else if (entityType == "workspace_entry" && Guid.TryParse(entityId, out var entryId))
            {
                // Reads the live row, not a snapshot taken by the caller, so the payload reflects
                // the latest state at queue time.
                var live = await _repository.GetEntryByIdAsync(entryId).ConfigureAwait(false);
                if (live is not null)
                {
                    payload = System.Text.Json.JsonSerializer.Serialize(new {
                        workspaceId = live.WorkspaceId.ToString(),
                        entryType = live.EntryType.ToString(),
                        title = live.Title,
                        content = live.Content,
                        metadata = live.Metadata,
                        createdAtUtc = live.CreatedAtUtc.ToString("O"),
                        updatedAtUtc = live.UpdatedAtUtc.ToString("O"),
                    });
                }
            }
                // Serialise the live SQLite row for AI provider / model upserts so the
                // sync engine can push the provider config.
                else if (entityType == "ai_provider" && _aiProviderRepository is not null)
                {
                    payload = await _aiProviderRepository.TryBuildProviderSweepPayloadAsync(
                        entityId).ConfigureAwait(false);
                }
                else if (entityType == "ai_model" && _aiProviderRepository is not null)
                {
                    payload = await _aiProviderRepository.TryBuildModelSweepPayloadAsync(
                        entityId).ConfigureAwait(false);
                }
                // PendingChange rows targeting command_mapping_group / command_mapping entities
                // need their payload filled by serialising the live SQLite row so the sync engine
                // can push the user's change to the cloud.
                else if (entityType == "command_mapping_group" && _commandMappingService is not null)
                {
                    payload = await _commandMappingService.TryBuildGroupSweepPayloadAsync(entityId).ConfigureAwait(false);
                }
                else if (entityType == "command_mapping" && _commandMappingService is not null)
                {
                    payload = await _commandMappingService.TryBuildMappingSweepPayloadAsync(entityId).ConfigureAwait(false);
                }
            // PendingChange rows targeting app_favorite entities need their payload
            // filled by serialising the live SQLite row so the sync engine can
            // push the Favorites-page toggle to the cloud.
            else if (entityType == "app_favorite" && _appFavoritesService is not null)
            {
                payload = await _appFavoritesService.TryBuildFavoriteSweepPayloadAsync(entityId).ConfigureAwait(false);
            }
            // PendingChange rows targeting recognition_word entities need their
            // payload filled by serialising the live SQLite row so the sync
            // engine can push the vocabulary edit to the cloud.
            else if (entityType == "recognition_word" && _customVocabularyService is not null)
            {
                payload = await _customVocabularyService.TryBuildWordSweepPayloadAsync(entityId).ConfigureAwait(false);
            }
        }
            else if (operation == "delete")
            {
                // preserve the source row's updated_at as the tombstone timestamp.
                // For workspace/workspace_entry, the repository's soft-delete UPDATE has
                // already stamped updated_at before this hook fires, so reading
                // here captures the delete time. Without this, the pending-changes
                // push sends no timestamp.
                DateTime? deletedAt = null;
                if (entityType == "workspace" && Guid.TryParse(entityId, out var wsDeleteId))
                {
                    // Uses the including-deleted read, because the soft-deleted row is hidden from
                    // the normal lookup.
                    var deletedWs = await _repository.GetByIdIncludingDeletedAsync(wsDeleteId).ConfigureAwait(false);
                    deletedAt = deletedWs?.UpdatedAtUtc;
                }
                else if (entityType == "workspace_entry" && Guid.TryParse(entityId, out var entryDeleteId))
                {
                    var deletedEntry = await _repository.GetEntryByIdIncludingDeletedAsync(entryDeleteId).ConfigureAwait(false);
                    deletedAt = deletedEntry?.UpdatedAtUtc;
                }
                // Same tombstone-timestamp preserve for the mapping shapes,
                // surfaced through the mapping service.
                else if (entityType == "command_mapping_group" && _commandMappingService is not null)
                {
                    deletedAt = await _commandMappingService.TryResolveGroupTombstoneUpdatedAtAsync(entityId).ConfigureAwait(false);
                }
                else if (entityType == "command_mapping" && _commandMappingService is not null)
                {
                    deletedAt = await _commandMappingService.TryResolveMappingTombstoneUpdatedAtAsync(entityId).ConfigureAwait(false);
                }
                // Favorites twin of the mapping shapes just above, surfaced through
                // the favorites service.
                else if (entityType == "app_favorite" && _appFavoritesService is not null)
                {
                    deletedAt = await _appFavoritesService.TryResolveFavoriteTombstoneUpdatedAtAsync(entityId).ConfigureAwait(false);
                }
                // Custom-vocabulary twin of the favorites shape just above, surfaced
                // through the vocabulary service.
                else if (entityType == "recognition_word" && _customVocabularyService is not null)
                {
                    deletedAt = await _customVocabularyService.TryResolveWordTombstoneUpdatedAtAsync(entityId).ConfigureAwait(false);
                }
                // ai_provider / ai_model tombstone timestamps, surfaced through the
                // provider repository.
                else if (entityType == "ai_provider" && _aiProviderRepository is not null)
                {
                    deletedAt = await _aiProviderRepository.TryResolveProviderTombstoneUpdatedAtAsync(
                        entityId).ConfigureAwait(false);
                }
                else if (entityType == "ai_model" && _aiProviderRepository is not null)
                {
                    deletedAt = await _aiProviderRepository.TryResolveModelTombstoneUpdatedAtAsync(
                        entityId).ConfigureAwait(false);
                }

                // When no timestamp resolves, the delete is still queued, but with a null payload.
                if (deletedAt is not null)
                {
                    payload = System.Text.Json.JsonSerializer.Serialize(new { updated_at = deletedAt.Value.ToString("O") });
                }
            }

            // Upserts with no payload return true without queueing; this also covers entity types
            // whose service is not wired.
            if (operation == "upsert" && payload is null)
            {
                // The row is no longer readable (a same-entity delete ran first).
                // Do NOT enqueue a bare upsert — the delete's own enqueued change
                // remains the authoritative pending change.
                return true;
            }

            var pendingChange = new PendingChange
            {
                EntityType = entityType,
                EntityId = entityId,
                ChangeType = operation,
                Payload = payload,
            };
            // Gated path: the repository decides, and false means the generation moved and nothing
            // was inserted.
            if (expectedGeneration is { } expected)
            {
                // Re-check the generation inside the enqueue's own durable boundary,
                // so a write that straddled a generation bump is rejected without inserting.
                return await _repository.AddPendingChangeIfGenerationAsync(pendingChange, expected).ConfigureAwait(false);
            }

            // The ungated path always reports success after the insert; coalescing with earlier
            // rows for the same entity is left to the repository.
            await _repository.AddPendingChangeAsync(pendingChange).ConfigureAwait(false);
            return true;
        }
}
