/*
 * Refined text with elapsed time; the fallback flag and failed model name default to off.
 */
namespace BrasaVik.Abstractions.Llm;

public record RefinementResult(
    string     RefinedText,
    TimeSpan   ProcessingTime,
    bool       IsRawFallback           = false,
    string?    FailedModelDisplayName  = null);
