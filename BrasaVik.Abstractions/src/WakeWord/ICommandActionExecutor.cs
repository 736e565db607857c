/*
 * Each executor reports its ActionType and runs a JSON parameter string, optionally with
 * ExecutionOverrides, asynchronously and cancellably.
 */
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.WakeWord;

public interface ICommandActionExecutor
{
    CommandActionType ActionType { get; }

    Task ExecuteAsync(
        string actionParamsJson,
        ExecutionOverrides? overrides = null,
        System.Threading.CancellationToken cancellationToken = default);
}
