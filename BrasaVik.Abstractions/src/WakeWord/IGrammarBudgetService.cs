/*
 * Exposes a word budget as MaxWords, CurrentUsage and Status, with a CanAdd check and asynchronous
 * recalculation.
 */
namespace BrasaVik.Abstractions.WakeWord;

public interface IGrammarBudgetService
{
    int MaxWords { get; }
    int CurrentUsage { get; }
    GrammarBudgetStatus Status { get; }  // green/yellow/red

    bool CanAdd(int additionalWords);
    Task RecalculateAsync();
}
