namespace BrasaVik.Core.Notifications;

/// <summary>
/// Pure snapshot of one BalloonNotification countdown tick, so the per-second
/// countdown body is testable without a UI host.
/// </summary>
public readonly record struct FollowUpBalloonTick(
    bool Expired,
    bool IsCollapsed,
    double Fraction,
    int SecondsRemaining);
