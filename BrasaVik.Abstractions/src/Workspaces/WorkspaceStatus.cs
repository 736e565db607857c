namespace BrasaVik.Abstractions.Workspaces;

/// <summary>
/// Three workspace statuses; Active comes first, so an unset value means Active.
/// </summary>
public enum WorkspaceStatus
{
    Active,
    Inactive,
    Deleted
}
