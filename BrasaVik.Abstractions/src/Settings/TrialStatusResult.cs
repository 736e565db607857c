namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Trial usage state: whether the trial is active, audio seconds used against the limit,
/// and why the trial ended.
/// </summary>
public record TrialStatusResult(bool IsActive, decimal AudioSecondsUsed, decimal AudioSecondsLimit, string? TrialEndReason);
