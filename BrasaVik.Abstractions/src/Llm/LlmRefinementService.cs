using BrasaVik.Abstractions.Transcription;

namespace BrasaVik.Abstractions.Llm;

/// <summary>
/// Turns a raw transcription into the final text; on any failure implementations return the raw
/// text with IsRawFallback set rather than throwing.
/// </summary>
public interface ILlmRefinementService
{
    Task<RefinementResult> RefineAsync(string rawTranscription, RefinementContext context, CancellationToken cancellationToken = default);
    Task<RefinementResult> RefineStreamingAsync(string rawTranscription, RefinementContext context, Action<string> onToken, CancellationToken cancellationToken = default);
    Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The default LLM system prompt, loaded at startup via
/// <see cref="PromptLoader"/> from the <c>refinement-system</c> prompt.
/// </summary>
public static class DefaultPrompts
{
    /// <summary>
    /// This is loaded once, on first use of DefaultPrompts, so a failure in PromptLoader.Load
    /// surfaces as a type initialization exception on that first access.
    /// </summary>
    public static readonly string SystemPrompt = PromptLoader.Load("refinement-system");
}

/// <summary>
/// Metadata about an available LLM model.
/// </summary>
public record LlmModelInfo(
    string Id,
    string DisplayName,
    string FileName,
    long SizeBytes,
    string Description,
    bool IsDownloaded,
    string LocalPath,
    int SpeedRating = 3,
    int AccuracyRating = 3
);
