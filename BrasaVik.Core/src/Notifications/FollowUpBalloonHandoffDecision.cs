using BrasaVik.Abstractions.Notifications;

namespace BrasaVik.Core.Notifications;

/// <summary>Pure result of the busy/follow-up/live tray handoff.</summary>
public enum FollowUpBalloonHandoffDecision
{
    /// <summary>
    /// The follow-up balloon is shown now.
    /// </summary>
    Show,
    DeferBehindCard,
    SkipRedundantFollowUp,
}
