namespace BrasaVik.Abstractions.Llm;

/// <summary>
/// Voice-driven rewrite of the selected text. On failure the selected text comes back unchanged
/// with IsRawFallback set.
/// </summary>
public interface ICommandModeService
{
    Task<RefinementResult> ExecuteAsync(string spokenInstruction, string selectedText, RefinementContext context, CancellationToken cancellationToken = default);
}
