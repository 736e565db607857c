namespace BrasaVik.Core.Notifications;

/// <summary>
/// Countdown state of a follow-up balloon: it expires when the remaining-time provider runs out
/// and collapses to a pill after <paramref name="CollapseAfter"/> without the pointer over it.
/// </summary>
public sealed record FollowUpBalloonState(
    Func<TimeSpan?> RemainingProvider, TimeSpan Total, TimeSpan CollapseAfter, DateTime StartedUtc, bool IsCollapsed)
{
    private DateTime _lastActiveUtc = StartedUtc;

    public bool IsCollapsed { get; private set; } = IsCollapsed;

    public void Expand(DateTime nowUtc)
    {
        IsCollapsed = false;
        _lastActiveUtc = nowUtc;
    }

    public FollowUpBalloonTick Tick(DateTime nowUtc, bool pointerOver)
    {
        if (RemainingProvider() is not { } left || left <= TimeSpan.Zero)
            return new FollowUpBalloonTick(true, IsCollapsed, 0, 0);
        if (pointerOver) _lastActiveUtc = nowUtc;
        else if (!IsCollapsed && nowUtc - _lastActiveUtc >= CollapseAfter) IsCollapsed = true;
        var fraction = Total > TimeSpan.Zero ? Math.Clamp(left / Total, 0, 1) : 0;
        return new FollowUpBalloonTick(false, IsCollapsed, fraction, (int)Math.Ceiling(left.TotalSeconds));
    }
}
