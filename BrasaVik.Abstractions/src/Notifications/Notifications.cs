using System;
using System.Collections.Generic;

namespace BrasaVik.Abstractions.Notifications;

/// <summary>
/// Every member except Title is optional. Being a record, two notifications with equal values
/// compare equal, though delegate and list members compare by reference, not by content.
/// </summary>
public record BalloonNotification(
    string Title,
    string? Subtitle = null,
    byte[]? IconData = null,
    BalloonSeverity Severity = BalloonSeverity.Info,
    TimeSpan? AutoDismissAfter = null,
    IReadOnlyList<BalloonAction>? Actions = null,
    bool PlaySoundCue = true,
    /// <summary>
    /// Optional countdown duration for the balloon; see <see cref="OnDismissed"/>.
    /// </summary>
    TimeSpan? CountdownDuration = null,
    Action? OnDismissed = null,
    /// <summary>
    /// Optional provider of the remaining time.
    /// </summary>
    Func<TimeSpan?>? RemainingProvider = null,
    /// <summary>
    /// Optional delay after which the balloon collapses. Null disables
    /// auto-collapse.
    /// </summary>
    TimeSpan? CollapseAfter = null,
    /// <summary>
    /// When <c>true</c>, the balloon shows already-collapsed.
    /// </summary>
    bool StartCollapsed = false,
    /// <summary>
    /// Marks this balloon as a user-navigation / system-status "command echo"
    /// (e.g. <c>Locked speech to Português</c>, <c>Routed capture to Alt+9</c>,
    /// <c>Capture Language set to Português</c>).
    /// </summary>
    bool IsTransientCommandEcho = false
);

/// <summary>
/// OnClick is required and has no default, so every action carries its own handler.
/// </summary>
public record BalloonAction(string Label, Action OnClick);
