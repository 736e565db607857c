/*
 * Manages workspaces and their entries: each change is written to the SQLite repository, recorded
 * by a change tracker and then pushed to connected intranet clients, and active entries can be
 * rendered into a tagged, size-capped text block for injection. Reads of the full and active
 * workspace lists are served from two cached snapshots, which are cleared together under a lock
 * and tagged with a generation counter so that a slow repository load cannot cache data from
 * before a later change. Each mutation runs its repository write and tracking inside a per-entity
 * repository lock and notifies clients after releasing it. Intranet push events and external sync
 * calls clear the caches and raise WorkspacesChanged. Dispose removes the sync subscription taken
 * in the constructor.
 */
using System.Text;
using BrasaVik.Abstractions.IntranetSync;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.IntranetSync;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Application service for workspace operations.
/// Coordinates between persistence, matching, and UI layers.
/// Includes in-memory cache invalidated on mutations and external sync.
/// </summary>
public class WorkspaceService : IWorkspaceService, IDisposable
{
    private readonly SqliteWorkspaceRepository _repository;
    private readonly IWorkspaceContentExtractor _contentExtractor;
    private readonly ILogger<WorkspaceService> _logger;
    /// <summary>
    /// Built in the constructor from the same repository and version tracker; every create, update,
    /// delete, copy and move goes through it via TrackAndQueueAsync.
    /// </summary>
    private readonly WorkspaceChangeTracker _changeTracker;
    /// <summary>
    /// Optional; when null it is passed on as null to the change tracker.
    /// </summary>
    private readonly IntranetVersionTracker? _versionTracker;
    /// <summary>
    /// Optional; when null, client notification is skipped and no sync events are received.
    /// </summary>
    private readonly IIntranetSyncServer? _syncServer;
    /// <summary>
    /// Volatile so the lock-free fast paths see the latest reference; null means the list must be
    /// reloaded from the repository.
    /// </summary>
    private volatile IReadOnlyList<Workspace>? _cachedAllWorkspaces;
    private volatile IReadOnlyList<Workspace>? _cachedActiveWorkspaces;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Bumped on each invalidation. Loaders read it before their repository call and store the
    /// result only if it is unchanged afterwards.
    /// </summary>
    private int _cacheGeneration;

    /// <summary>
    /// Raised only after an intranet push or an external sync apply, not after this service's own
    /// mutations.
    /// </summary>
    public event EventHandler? WorkspacesChanged;

    public WorkspaceService(
        SqliteWorkspaceRepository repository,
        IWorkspaceContentExtractor contentExtractor,
        ILogger<WorkspaceService> logger,
        IntranetVersionTracker? versionTracker = null,
        IIntranetSyncServer? syncServer = null)
    {
        _repository = repository;
        _contentExtractor = contentExtractor;
        _logger = logger;
        _versionTracker = versionTracker;
        _syncServer = syncServer;
        _changeTracker = new WorkspaceChangeTracker(repository, versionTracker, logger);

        if (_syncServer != null)
        {
            // Paired with the unsubscribe in Dispose so a disposed service stops reacting to sync
            // activity.
            _syncServer.SyncActivityOccurred += OnSyncActivity;
        }
    }

    private void OnSyncActivity(object? sender, IntranetSyncEventArgs e)
    {
        // Only the "push" action clears caches; any other action is ignored.
        if (e.Action == "push")
        {
            InvalidateCaches();
            _logger.LogDebug("Workspace caches invalidated after intranet sync push from {Device}", e.DeviceId);
            WorkspacesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void InvalidateCaches()
    {
        lock (_cacheLock)
        {
            // Incremented inside the same lock the loaders use for their check, so a load that
            // started before this point can no longer store its result.
            _cacheGeneration++;
            _cachedAllWorkspaces = null;
            _cachedActiveWorkspaces = null;
        }
    }

    public void NotifyExternalChangesApplied(string source)
    {
        InvalidateCaches();
        _logger.LogDebug("Workspace caches invalidated after external sync applies ({Source})", source);
        WorkspacesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Caches are cleared and the event raised before any client is notified. The changes are
    /// pushed one at a time in list order, and a failed push is only logged. An empty list still
    /// clears the caches and raises the event.
    /// </summary>
    public async Task NotifyExternalChangesAppliedAsync(string source, IReadOnlyList<ExternalSyncChange> appliedChanges)
    {
        NotifyExternalChangesApplied(source);

        // Notify connected intranet clients of each applied change.
        foreach (var change in appliedChanges)
        {
            await NotifyIntranetClientsAsync(change.EntityType, change.EntityId, change.Operation);
        }
    }

    #region Workspace Operations

    public async Task<IReadOnlyList<Workspace>> GetAllWorkspacesAsync()
    {
        // Lock-free fast path that returns the current snapshot without touching the repository.
        if (_cachedAllWorkspaces is { } cached)
            return cached;

        _logger.LogDebug("Retrieving all workspaces");
        // Example: generation 3 is read here, a concurrent delete raises it to 4 during
        // GetAllAsync, and the loaded list is returned to this caller but not cached.
        var generation = Volatile.Read(ref _cacheGeneration);
        var result = await _repository.GetAllAsync();
        lock (_cacheLock)
        {
            if (generation == _cacheGeneration)
                _cachedAllWorkspaces = result;
        }
        return result;
    }

    public async Task<Workspace?> GetWorkspaceAsync(Guid id)
    {
        // With the full list cached, a miss returns null without querying the repository.
        if (_cachedAllWorkspaces is { } allCached)
            return allCached.FirstOrDefault(s => s.Id == id);
        // A miss in the active list falls through to the repository, since that list holds only
        // what GetActiveAsync returned.
        if (_cachedActiveWorkspaces is { } activeCached)
        {
            var match = activeCached.FirstOrDefault(s => s.Id == id);
            if (match is not null)
                return match;
        }

        _logger.LogDebug("Retrieving workspace {WorkspaceId}", id);
        return await _repository.GetByIdAsync(id);
    }

    public async Task CreateWorkspaceAsync(Workspace workspace)
    {
        _logger.LogInformation("Creating workspace: {WorkspaceName}", workspace.Name);

        // Write, cache invalidation and change tracking happen under the entity lock so they stay
        // in order for this id; the client push waits until the lock is released.
        using (await _repository.LockEntityAsync(workspace.Id.ToString()))
        {
            await _repository.CreateAsync(workspace);
            InvalidateCaches();
            await TrackAndQueueAsync("workspace", workspace.Id.ToString(), "upsert");
        }

        await NotifyIntranetClientsAsync("workspace", workspace.Id.ToString(), "upsert");
    }

    public async Task UpdateWorkspaceAsync(Workspace workspace)
    {
        // Sets the timestamp on the caller's object before taking the lock, so the stored row
        // carries it.
        workspace.UpdatedAtUtc = DateTime.UtcNow;
        _logger.LogInformation("Updating workspace: {WorkspaceId} ({WorkspaceName})", workspace.Id, workspace.Name);

        using (await _repository.LockEntityAsync(workspace.Id.ToString()))
        {
            await _repository.UpdateAsync(workspace);
            InvalidateCaches();
            await TrackAndQueueAsync("workspace", workspace.Id.ToString(), "upsert");
        }

        await NotifyIntranetClientsAsync("workspace", workspace.Id.ToString(), "upsert");
    }

    public async Task DeleteWorkspaceAsync(Guid id)
    {
        _logger.LogInformation("Soft-deleting workspace: {WorkspaceId}", id);

        // One timestamp is used for the workspace row and every cascaded entry delete, so each
        // entry's fresh timestamp can be compared with it.
        var stamp = DateTime.UtcNow;

        using (await _repository.LockEntityAsync(id.ToString()))
        {
            await _repository.DeleteWorkspaceRowAsync(id, stamp);
            InvalidateCaches();
            await TrackAndQueueAsync("workspace", id.ToString(), "delete");
        }

        await NotifyIntranetClientsAsync("workspace", id.ToString(), "delete");

        // Entries are loaded after the workspace row is deleted. Each one is locked and re-read;
        // an entry that is gone or was updated after the stamp is skipped, along with its client
        // notification, so a concurrent edit survives the cascade.
        var entries = await _repository.GetEntriesByWorkspaceIdAsync(id);
        foreach (var entry in entries)
        {
            using (await _repository.LockEntityAsync(entry.Id.ToString()))
            {
                var fresh = await _repository.GetEntryByIdAsync(entry.Id);
                if (fresh is null || fresh.UpdatedAtUtc > stamp)
                    continue;

                await _repository.DeleteEntryAsync(entry.Id, stamp);
                await TrackAndQueueAsync("workspace_entry", entry.Id.ToString(), "delete");
            }

            await NotifyIntranetClientsAsync("workspace_entry", entry.Id.ToString(), "delete");
        }
    }

    #endregion

    #region Entry Operations

    public async Task AddEntryAsync(Guid workspaceId, WorkspaceEntry entry)
    {
        // Overwrites any workspace id already set on the entry with the argument.
        entry.WorkspaceId = workspaceId;
        _logger.LogInformation("Adding entry to workspace {WorkspaceId}: {EntryTitle}", workspaceId, entry.Title);

        // Entry operations lock on the entry id and leave the workspace list caches untouched.
        using (await _repository.LockEntityAsync(entry.Id.ToString()))
        {
            await _repository.CreateEntryAsync(entry);
            await TrackAndQueueAsync("workspace_entry", entry.Id.ToString(), "upsert");
        }

        await NotifyIntranetClientsAsync("workspace_entry", entry.Id.ToString(), "upsert");
    }

    public async Task UpdateEntryAsync(WorkspaceEntry entry)
    {
        entry.UpdatedAtUtc = DateTime.UtcNow;
        _logger.LogInformation("Updating entry {EntryId}", entry.Id);

        using (await _repository.LockEntityAsync(entry.Id.ToString()))
        {
            await _repository.UpdateEntryAsync(entry);
            await TrackAndQueueAsync("workspace_entry", entry.Id.ToString(), "upsert");
        }

        await NotifyIntranetClientsAsync("workspace_entry", entry.Id.ToString(), "upsert");
    }

    public async Task DeleteEntryAsync(Guid entryId)
    {
        _logger.LogInformation("Deleting entry {EntryId}", entryId);

        using (await _repository.LockEntityAsync(entryId.ToString()))
        {
            // Called without a timestamp, unlike the cascade in DeleteWorkspaceAsync.
            await _repository.DeleteEntryAsync(entryId);
            await TrackAndQueueAsync("workspace_entry", entryId.ToString(), "delete");
        }

        await NotifyIntranetClientsAsync("workspace_entry", entryId.ToString(), "delete");
    }

    private Task TrackAndQueueAsync(string entityType, string entityId, string operation)
    {
        return _changeTracker.TrackAndQueueAsync(entityType, entityId, operation);
    }

    private async Task NotifyIntranetClientsAsync(string entityType, string entityId, string operation)
    {
        // Without a sync server, notification does nothing.
        if (_syncServer is null)
        {
            return;
        }

        try
        {
            await _syncServer.PushChangeToClientsAsync(entityType, entityId, operation);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so a failed push never fails a write that is
            // already stored and tracked.
            _logger.LogWarning(ex, "Failed to notify intranet clients for {EntityType}/{EntityId}", entityType, entityId);
        }
    }

    public async Task<IReadOnlyList<WorkspaceEntry>> GetEntriesAsync(Guid workspaceId)
    {
        _logger.LogDebug("Retrieving entries for workspace {WorkspaceId}", workspaceId);
        // Not cached; every call queries the repository.
        return await _repository.GetEntriesByWorkspaceIdAsync(workspaceId);
    }

    /// <summary>
    /// Copies a workspace entry to another workspace.
    /// The copy is independent - changes to either entry won't affect the other.
    /// </summary>
    public async Task CopyEntryToWorkspaceAsync(Guid entryId, Guid targetWorkspaceId)
    {
        _logger.LogInformation("Copying entry {EntryId} to workspace {TargetWorkspaceId}", entryId, targetWorkspaceId);

        var sourceEntry = await _repository.GetEntryByIdAsync(entryId);
        // A missing source entry ends the copy silently, with nothing tracked or pushed.
        if (sourceEntry is null)
        {
            return;
        }

        // Create a copy with a new ID
        var newEntry = new WorkspaceEntry
        {
            WorkspaceId = targetWorkspaceId,
            EntryType = sourceEntry.EntryType,
            Category = sourceEntry.Category,
            Title = sourceEntry.Title,
            Content = sourceEntry.Content,
            OriginalFileName = sourceEntry.OriginalFileName,
            FileSizeBytes = sourceEntry.FileSizeBytes
        };

        // Only the properties listed above are copied; every other property keeps WorkspaceEntry's
        // defaults. The lock is taken on the new entry's id, not the source's.
        using (await _repository.LockEntityAsync(newEntry.Id.ToString()))
        {
            await _repository.CreateEntryAsync(newEntry);
            await TrackAndQueueAsync("workspace_entry", newEntry.Id.ToString(), "upsert");
        }

        await NotifyIntranetClientsAsync("workspace_entry", newEntry.Id.ToString(), "upsert");
    }

    /// <summary>
    /// Moves a workspace entry to another workspace.
    /// </summary>
    public async Task MoveEntryToWorkspaceAsync(Guid entryId, Guid targetWorkspaceId)
    {
        _logger.LogInformation("Moving entry {EntryId} to workspace {TargetWorkspaceId}", entryId, targetWorkspaceId);

        using (await _repository.LockEntityAsync(entryId.ToString()))
        {
            // Only the entry is locked; the target workspace id is passed to the repository as
            // given.
            await _repository.UpdateEntryWorkspaceAsync(entryId, targetWorkspaceId);
            await TrackAndQueueAsync("workspace_entry", entryId.ToString(), "upsert");
        }

        await NotifyIntranetClientsAsync("workspace_entry", entryId.ToString(), "upsert");
    }

    #endregion

    #region Matching and Injection

    public async Task<Workspace?> FindMatchingWorkspaceAsync(string? windowTitle, string? appName = null, string? bundleId = null)
    {
        var generation = Volatile.Read(ref _cacheGeneration);
        // Uses the cached active list if present, otherwise loads it. The generation is read
        // before any await, with the same purpose as in GetActiveWorkspacesAsync.
        var workspaces = _cachedActiveWorkspaces ?? await _repository.GetActiveAsync();
        lock (_cacheLock)
        {
            // Stores the load only if no other caller filled the cache meanwhile and no
            // invalidation happened since the generation was read.
            if (_cachedActiveWorkspaces is null && generation == _cacheGeneration)
                _cachedActiveWorkspaces = workspaces;
        }

        // Selection among candidates is left entirely to WorkspaceMatchingEngine.
        var match = WorkspaceMatchingEngine.FindBestMatch(workspaces, windowTitle, appName, bundleId);

        if (match != null)
        {
            _logger.LogDebug("Matched workspace '{WorkspaceName}' for window='{WindowTitle}', app='{AppName}', bundleId='{BundleId}'",
                match.Name, windowTitle, appName, bundleId);
        }
        else
        {
            _logger.LogDebug("No matching workspace found for window='{WindowTitle}', app='{AppName}', bundleId='{BundleId}'",
                windowTitle, appName, bundleId);
        }

        return match;
    }

    /// <summary>
    /// Gets the workspace content formatted for injection into the RefinementContext.
    /// Active entries are grouped into category sections; the entry that reaches the
    /// budget is clipped and later entries are skipped.
    /// </summary>
    /// <param name="maxCharacters">Maximum total characters to include (default: 40000).</param>
    public async Task<string?> GetWorkspaceContentForInjectionAsync(Guid workspaceId, int maxCharacters = 40000)
    {
        _logger.LogDebug("Getting workspace content for injection: {WorkspaceId} (max {MaxChars} chars)", workspaceId, maxCharacters);

        // Entries are taken in repository order, and a header is written whenever the category
        // changes. Entries of one category that are not adjacent therefore produce repeated
        // sections.
        var entries = await _repository.GetEntriesByWorkspaceIdAsync(workspaceId);
        if (entries.Count == 0)
        {
            return null;
        }

        var content = new StringBuilder(Math.Min(maxCharacters + 256, maxCharacters * 2));
        var totalCharsUsed = 0;
        WorkspaceEntryCategory? currentCategory = null;
        // False right after a section header is written and true once that section holds at least
        // one entry; it decides between a close tag and a separator.
        var isFirstEntryInSection = false;

        // Walk the non-empty, active entries
        foreach (var entry in entries)
        {
            // Empty and inactive entries add nothing, not even a section header.
            if (string.IsNullOrEmpty(entry.Content) || !entry.IsActive)
                continue;

            // The working budget is maxCharacters plus 200 characters of slack for tags and
            // separators. The exact cap is applied after the loop.
            var remainingBudget = maxCharacters + 200 - content.Length;
            if (remainingBudget <= 0)
                break;

            // Section header when changing category
            if (entry.Category != currentCategory)
            {
                // Closes the previous section before the new header; on the first section nothing
                // is open, so nothing is closed.
                if (isFirstEntryInSection)
                {
                    content.AppendLine();
                    content.AppendLine(GetCategorySectionClose(currentCategory!.Value));
                    content.AppendLine();
                }
                currentCategory = entry.Category;
                isFirstEntryInSection = false;
                content.AppendLine(GetCategorySectionOpen(entry.Category));
            }
            else if (isFirstEntryInSection)
            {
                // A separator is written between consecutive entries of the same section.
                content.Append("\n---\n");
            }

            var entryContent = entry.Content!;
            // Counts the entry's full length even if it is clipped below, so the omitted count
            // reflects source text.
            totalCharsUsed += entryContent.Length;

            // Add as full content if it fits within remaining budget,
            // otherwise clip to exactly what fits.
            remainingBudget = maxCharacters + 200 - content.Length;
            // Example: with maxCharacters 100 and 250 characters already built, the budget is 50.
            // An 80-character entry is clipped to its first 50 characters and the next loop pass
            // stops.
            if (entryContent.Length <= remainingBudget)
            {
                content.Append(entryContent);
            }
            else if (remainingBudget > 0)
            {
                content.Append(entryContent, 0, remainingBudget);
            }

            isFirstEntryInSection = true;
        }

        // Closes the last open section; the close tag is written even if it pushes the text past
        // the budget.
        if (isFirstEntryInSection && currentCategory.HasValue)
        {
            content.AppendLine();
            content.AppendLine(GetCategorySectionClose(currentCategory.Value));
        }

        // Empty only when no entry had content and was active.
        if (content.Length == 0)
        {
            return null;
        }

        var result = content.ToString();
        // Results within the cap are returned unchanged, with no marker.
        if (result.Length <= maxCharacters)
        {
            return result;
        }

        // Cut to the cap, ending at the last sentence boundary if there is one.
        var truncated = result[..maxCharacters];
        var lastSentenceEnd = truncated.LastIndexOfAny(['.', '!', '?']);
        if (lastSentenceEnd > 0)
        {
            truncated = truncated[..(lastSentenceEnd + 1)];
        }

        // Compares summed raw entry lengths with the truncated text length, which includes tags
        // and separators.
        var omittedChars = totalCharsUsed - truncated.Length;
        _logger.LogDebug("Truncated workspace content from {Total} to {Truncated} chars", totalCharsUsed, truncated.Length);
        return $"{truncated}\n[... truncated, {omittedChars} chars omitted]";
    }

    /// <summary>
    /// Returns the section open tag for a category (e.g. "[DOMAIN CONTEXT]").
    /// </summary>
    private static string GetCategorySectionOpen(WorkspaceEntryCategory category)
    {
        // Unmatched category values share the custom instructions tag.
        return category switch
        {
            WorkspaceEntryCategory.ToneAdjustment => "[TONE ADJUSTMENT]",
            WorkspaceEntryCategory.OutputStyle => "[OUTPUT STYLE]",
            WorkspaceEntryCategory.DomainContext => "[DOMAIN CONTEXT]",
            WorkspaceEntryCategory.CustomInstruction => "[CUSTOM INSTRUCTIONS]",
            _ => "[CUSTOM INSTRUCTIONS]"
        };
    }

    /// <summary>
    /// Returns the section close tag for a category (e.g. "[/DOMAIN CONTEXT]").
    /// </summary>
    private static string GetCategorySectionClose(WorkspaceEntryCategory category)
    {
        // Mirrors GetCategorySectionOpen so every open tag has a matching close tag, including for
        // the fallback value.
        return category switch
        {
            WorkspaceEntryCategory.ToneAdjustment => "[/TONE ADJUSTMENT]",
            WorkspaceEntryCategory.OutputStyle => "[/OUTPUT STYLE]",
            WorkspaceEntryCategory.DomainContext => "[/DOMAIN CONTEXT]",
            WorkspaceEntryCategory.CustomInstruction => "[/CUSTOM INSTRUCTIONS]",
            _ => "[/CUSTOM INSTRUCTIONS]"
        };
    }

    public async Task<IReadOnlyList<Workspace>> GetActiveWorkspacesAsync()
    {
        if (_cachedActiveWorkspaces is { } cached)
            return cached;

        _logger.LogDebug("Retrieving active workspaces");
        // Same generation check as GetAllWorkspacesAsync: a load overtaken by an invalidation is
        // returned but not cached.
        var generation = Volatile.Read(ref _cacheGeneration);
        var result = await _repository.GetActiveAsync();
        lock (_cacheLock)
        {
            if (generation == _cacheGeneration)
                _cachedActiveWorkspaces = result;
        }
        return result;
    }

    #endregion

    public void Dispose()
    {
        // Only the event subscription is released; the caches and the change tracker are left as
        // they are.
        if (_syncServer != null)
        {
            _syncServer.SyncActivityOccurred -= OnSyncActivity;
        }
    }
}
