/*
 * Kind of a workspace entry; the default value is Text, which is 0.
 */
namespace BrasaVik.Abstractions.Workspaces;

public enum WorkspaceEntryType
{
    Text,
    File
}
