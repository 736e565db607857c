/*
 * Values of IGrammarBudgetService.Status, numbered 0 to 2 in declaration order; the default is
 * Green.
 */
namespace BrasaVik.Abstractions.WakeWord;

public enum GrammarBudgetStatus
{
    Green,
    Yellow,
    Red
}
