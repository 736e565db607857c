using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord.Executors;

/// <summary>
/// Runs a resolved mapping through the executor registered for its action type, after
/// filling history placeholders (unless the caller already did).
/// </summary>
public sealed class CommandActionDispatcher
{
    private readonly Dictionary<CommandActionType, ICommandActionExecutor> _executors;
    private readonly ILogger<CommandActionDispatcher> _logger;
    private readonly IActionParamSubstitutor? _substitutor;

    public CommandActionDispatcher(
        IEnumerable<ICommandActionExecutor> executors,
        ILogger<CommandActionDispatcher> logger,
        IActionParamSubstitutor? substitutor = null)
    {
        // A later registration for the same type wins, as with DI's single-service resolution.
        _executors = executors.GroupBy(e => e.ActionType).ToDictionary(g => g.Key, g => g.Last());
        _logger = logger;
        _substitutor = substitutor;
    }

    public async Task ExecuteAsync(
        CommandActionType actionType,
        string actionParamsJson,
        SubstitutedAction? substitution = null,
        CancellationToken cancellationToken = default,
        ExecutionOverrides? overrides = null)
    {
        if (!_executors.TryGetValue(actionType, out var executor))
            throw new NotSupportedException($"No executor for action type {actionType}");

        if (substitution is null && _substitutor is not null)
        {
            substitution = await _substitutor.ResolveAsync(actionType, actionParamsJson, cancellationToken);
            actionParamsJson = substitution.ActionParamsJson;
        }
        // A history token with no transcript to fill it would type the raw token; skip instead.
        if (substitution is { NoTranscript: true } || substitution?.SendSkipped == true)
        {
            _logger.LogInformation("{Action} skipped: no transcript for history token", actionType);
            return;
        }

        try
        {
            await executor.ExecuteAsync(actionParamsJson, overrides, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "{Action} failed", actionType);
            throw;
        }
    }
}
