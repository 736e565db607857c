using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Abstractions.Notifications;

/// <summary>
/// Severity levels for balloon notifications, ordered from informational up to error.
/// </summary>
public enum BalloonSeverity
{
    Info,
    Success,
    Warning,
    Error,
    /// <summary>A question for the user: choice buttons, or a text box when there are none.</summary>
    NeedsInput
}

/// <summary>
/// Balloon notifications; ShowAsync returns a bool result, unlike the fire-and-forget Show.
/// </summary>
public interface IBalloonNotificationService
{
    void Show(BalloonNotification notification);
    Task<bool> ShowAsync(BalloonNotification notification);
    void Dismiss();
    void DismissCountdown();
    void ShowPreview();
    bool IsFollowUpBalloonVisible();
}
