namespace BrasaVik.Core.Pipeline;

/// <summary>Which refinement level produced the final output text.</summary>
public enum RefinementOutcome
{
    /// <summary>
    /// No refinement; the raw transcript was used.
    /// </summary>
    Raw,
    WorkspaceModel,
    GlobalDefaultModel,
}
