/*
 * Synchronously matches spoken text against caller-supplied auto mappings, returning an
 * AutoResolveResult.
 */
namespace BrasaVik.Abstractions.WakeWord;

public interface IAutoAppResolver
{
    AutoResolveResult TryResolve(string spokenText, IReadOnlyList<CommandMapping> autoMappings);
}
