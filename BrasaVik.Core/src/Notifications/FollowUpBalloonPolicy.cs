namespace BrasaVik.Core.Notifications;

/// <summary>
/// Decides whether a transient command-echo card may appear over an
/// already-visible follow-up balloon. The follow-up countdown wins: echoing
/// the user's own command must not clobber un-attended status with a one-shot
/// confirmation card. Pure static helper so the rule is directly unit-testable
/// without a UI host.
/// </summary>
public static class FollowUpBalloonPolicy
{
    /// <summary>
    /// Whether a balloon for this notification should be shown over the balloon
    /// currently visible. A follow-up balloon stays while a transient command
    /// echo is on screen; every other notification displays as before.
    /// </summary>
    public static bool ShouldShow(bool isTransientCommandEcho, bool followUpBalloonVisible)
        => !(isTransientCommandEcho && followUpBalloonVisible);
}
