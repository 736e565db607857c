/*
 * Immutable trial snapshot: active flag, start and expiry times, audio seconds used against a
 * limit, days remaining, and an optional end reason.
 */
namespace BrasaVik.Shared.Api;

public sealed record TrialStatusInfo(
    bool IsActive,
    DateTime StartedAt,
    DateTime ExpiresAt,
    decimal AudioSecondsUsed,
    decimal AudioSecondsLimit,
    int DaysRemaining,
    string? TrialEndReason);
