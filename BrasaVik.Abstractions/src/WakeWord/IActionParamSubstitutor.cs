/*
 * Turns an action type and its JSON parameter string into a SubstitutedAction, asynchronously and
 * cancellably.
 */
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.WakeWord;

public interface IActionParamSubstitutor
{
    Task<SubstitutedAction> ResolveAsync(
        CommandActionType actionType,
        string actionParamsJson,
        System.Threading.CancellationToken cancellationToken = default);
}
