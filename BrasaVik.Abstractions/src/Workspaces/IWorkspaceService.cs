/*
 * Asynchronous create, read, update and delete for workspaces and their entries, plus copying and
 * moving entries between workspaces. It also matches a workspace to a window title with an
 * optional app name or bundle id, and builds text for injection. WorkspacesChanged, cache
 * invalidation and the external-change notifications let other writers keep it in step.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.Workspaces;

public interface IWorkspaceService
{
    event EventHandler WorkspacesChanged;

    void InvalidateCaches();
    void NotifyExternalChangesApplied(string source);
    /// <summary>
    /// Awaitable counterpart of the call above that also passes the list of ExternalSyncChange
    /// items that were applied.
    /// </summary>
    Task NotifyExternalChangesAppliedAsync(string source, IReadOnlyList<ExternalSyncChange> appliedChanges);
    Task<IReadOnlyList<Workspace>> GetAllWorkspacesAsync();
    Task<Workspace> GetWorkspaceAsync(Guid id);
    Task CreateWorkspaceAsync(Workspace workspace);
    Task UpdateWorkspaceAsync(Workspace workspace);
    Task DeleteWorkspaceAsync(Guid id);
    
    Task AddEntryAsync(Guid workspaceId, WorkspaceEntry entry);
    Task UpdateEntryAsync(WorkspaceEntry entry);
    Task DeleteEntryAsync(Guid entryId);
    Task<IReadOnlyList<WorkspaceEntry>> GetEntriesAsync(Guid workspaceId);
    
    Task CopyEntryToWorkspaceAsync(Guid entryId, Guid targetWorkspaceId);
    Task MoveEntryToWorkspaceAsync(Guid entryId, Guid targetWorkspaceId);

    Task<Workspace?> FindMatchingWorkspaceAsync(string windowTitle, string? appName = null, string? bundleId = null);
    /// <summary>
    /// maxCharacters defaults to 40000 when the caller leaves it out.
    /// </summary>
    Task<string> GetWorkspaceContentForInjectionAsync(Guid workspaceId, int maxCharacters = 40000);
    Task<IReadOnlyList<Workspace>> GetActiveWorkspacesAsync();
}
