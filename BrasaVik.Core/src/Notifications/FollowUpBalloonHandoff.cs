namespace BrasaVik.Core.Notifications;

using BrasaVik.Abstractions.Notifications;

/// <summary>
/// The two-sided ownership rule between transient voice cards and follow-up
/// countdowns.
/// </summary>
public sealed class FollowUpBalloonHandoff
{
    /// <summary>
    /// This holds at most one debt; each Decide call overwrites or clears it.
    /// </summary>
    private FollowUpBalloonDebt? _owed;

    public static bool IsFollowUpBalloon(BalloonNotification notification) =>
        notification.RemainingProvider is not null;

    public FollowUpBalloonHandoffDecision Decide(BalloonNotification incoming, BalloonNotification? onScreen)
    {
        if (IsFollowUpBalloon(incoming))
        {
            // A countdown arriving while a non-echo card is shown waits behind the card. It is
            // owed with WasDisplaced false.
            if (onScreen is not null && !IsFollowUpBalloon(onScreen) && !onScreen.IsTransientCommandEcho)
            {
                _owed = new FollowUpBalloonDebt(incoming, false);
                return FollowUpBalloonHandoffDecision.DeferBehindCard;
            }
            // A countdown that can show now cancels any older debt.
            _owed = null;
            return onScreen is not null && IsFollowUpBalloon(onScreen)
                ? FollowUpBalloonHandoffDecision.SkipRedundantFollowUp
                : FollowUpBalloonHandoffDecision.Show;
        }
        if (onScreen is not null && IsFollowUpBalloon(onScreen))
        {
            // A card that displaces a visible countdown records it as owed with WasDisplaced true.
            // When nothing is displaced, the previous debt stays.
            _owed = new FollowUpBalloonDebt(onScreen, true);
        }
        return FollowUpBalloonHandoffDecision.Show;
    }

    /// <summary>
    /// Returns and clears the follow-up balloon owed to the screen, if any,
    /// so a still-live countdown can reassert after the card's teardown.
    /// </summary>
    public FollowUpBalloonDebt? TakeOwed()
    {
        // Read-and-clear makes each debt come back only once.
        var owed = _owed;
        _owed = null;
        return owed;
    }
}
