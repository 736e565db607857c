/*
 * Holds an automatically resolved mapping with the matched app, its confidence and suggestions.
 */
namespace BrasaVik.Abstractions.WakeWord;

public record AutoResolveResult(
    ResolvedMapping Mapping, 
    string MatchedAppName, 
    string MatchedAppIdentifier, 
    double Confidence, 
    IReadOnlyList<string> Suggestions);
