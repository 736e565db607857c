/*
 * Immutable subscription snapshot: status, optional period end and plan name, and a
 * cancel-at-period-end flag defaulting to false.
 */
namespace BrasaVik.Shared.Api;

public sealed record SubscriptionInfo(
    string Status,
    DateTime? CurrentPeriodEnd,
    string? PlanName,
    bool CancelAtPeriodEnd = false);
