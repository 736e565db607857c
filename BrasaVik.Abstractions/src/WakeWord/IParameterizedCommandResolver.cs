/*
 * Resolves spoken text against parameterized mappings and lists their literal words. Both calls
 * take the mapping list from the caller on each call, and InvalidatePatternCache clears the cached
 * compiled patterns.
 */
using System.Collections.Generic;

namespace BrasaVik.Abstractions.WakeWord;

public interface IParameterizedCommandResolver
{
    ParameterizedResolveResult TryResolve(string spokenText, IReadOnlyList<CommandMapping> paramMappings);
    IReadOnlySet<string> GetLiteralWords(IReadOnlyList<CommandMapping> paramMappings);

    /// <summary>
    /// Clears all cached compiled patterns.
    /// </summary>
    void InvalidatePatternCache();
}
