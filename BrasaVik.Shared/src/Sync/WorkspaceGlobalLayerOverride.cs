namespace BrasaVik.Shared.Sync;

/// <summary>
/// Per-workspace global-layer policy for personal context and vocabulary.
/// </summary>
public sealed record WorkspaceGlobalLayerOverride(string PersonalContext, string Vocabulary)
{
    public static readonly WorkspaceGlobalLayerOverride Inherit = new("inherit", "inherit");
}
