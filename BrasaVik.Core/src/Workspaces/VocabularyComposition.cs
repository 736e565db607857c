namespace BrasaVik.Core.Workspaces;

/// <summary>How Global and Workspace vocabulary should be combined for export/fetch.</summary>
public enum VocabularyComposition
{
    /// <summary>
    /// No vocabulary is included at all.
    /// </summary>
    None,
    GlobalOnly,
    WorkspaceOnly,
    WorkspacePlusGlobal,
    /// <summary>The workspace override forces the global layer on, over the master switch.</summary>
    ForcedGlobalPlusWorkspace,
}
