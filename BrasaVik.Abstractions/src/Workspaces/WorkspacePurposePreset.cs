namespace BrasaVik.Abstractions.Workspaces;

/// <summary>
/// Resource-backed preset describing a workspace purpose, with optional
/// tone and style content and an option to disable AI refinement.
/// </summary>
public class WorkspacePurposePreset
{
    public required string Key { get; init; }
    public required string DisplayNameKey { get; init; }
    /// <summary>
    /// Null when the preset carries no tone or style content.
    /// </summary>
    public string? ToneContentKey { get; init; }
    public string? StyleContentKey { get; init; }
    public bool DisableAiRefinement { get; init; }
}
