using BrasaVik.Abstractions.Notifications;

namespace BrasaVik.Core.Notifications;

/// <summary>
/// A follow-up balloon owed back to the screen once the card covering it is gone.
/// WasDisplaced tells whether the balloon had already been on screen when the card arrived.
/// </summary>
public sealed record FollowUpBalloonDebt(
    BalloonNotification Notification,
    bool WasDisplaced);
