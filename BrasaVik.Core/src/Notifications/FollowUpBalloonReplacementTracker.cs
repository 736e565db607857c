namespace BrasaVik.Core.Notifications;

/// <summary>
/// Remembers whether the last torn-down balloon that was showing a live follow-up countdown
/// was collapsed, so a same-bucket replacement (the next command cycle) can start collapsed
/// instead of re-expanding.
/// </summary>
/// <remarks>
/// Teardowns of balloons without a countdown leave the remembered state unchanged.
/// </remarks>
public sealed class FollowUpBalloonReplacementTracker
{
    private bool _replacedBalloonWasCollapsed;

    /// <summary>
    /// Records the balloon being torn down. Only a countdown balloon updates the remembered
    /// collapsed state.
    /// </summary>
    public void OnTeardown(bool hadFollowUpCountdown, bool isCollapsed)
    {
        // Teardowns without a countdown keep the last countdown's collapsed state.
        if (hadFollowUpCountdown)
        {
            _replacedBalloonWasCollapsed = isCollapsed;
        }
    }

    /// <summary>
    /// Whether the balloon being shown should start collapsed: it is a same-bucket
    /// continuation of the open session and the balloon it replaced had collapsed.
    /// </summary>
    public bool ShouldStartCollapsed(bool continuesOpenSession) => continuesOpenSession && _replacedBalloonWasCollapsed;
}
