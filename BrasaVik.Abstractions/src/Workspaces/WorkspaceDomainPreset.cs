/*
 * Holds four required, init-only string keys: the preset's own key plus keys for its display name,
 * content and vocabularies.
 */
namespace BrasaVik.Abstractions.Workspaces;

public class WorkspaceDomainPreset
{
    public required string Key { get; init; }
    public required string DisplayNameKey { get; init; }
    public required string ContentKey { get; init; }
    public required string VocabulariesKey { get; init; }
}
