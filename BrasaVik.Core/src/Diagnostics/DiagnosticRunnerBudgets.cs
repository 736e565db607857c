namespace BrasaVik.Core.Diagnostics;

/// <summary>Time limits for each step of the dictation self-test.</summary>
public sealed record DiagnosticRunnerBudgets(TimeSpan Readiness, TimeSpan WakeEngine, TimeSpan LiveDictation, TimeSpan LiveWakeWord)
{
    public static DiagnosticRunnerBudgets Default { get; } = new(
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(30));
}
