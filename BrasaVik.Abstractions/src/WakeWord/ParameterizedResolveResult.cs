/*
 * Pairs a resolved mapping with the parameter values extracted for it, keyed by name.
 */
namespace BrasaVik.Abstractions.WakeWord;

public record ParameterizedResolveResult(
    ResolvedMapping Mapping, 
    IReadOnlyDictionary<string, string> ExtractedParams);
