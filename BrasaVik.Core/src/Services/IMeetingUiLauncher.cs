namespace BrasaVik.Core.Services;

/// <summary>
/// Non-UI launch surface for the long-form meeting UI. Keeps ViewModels free of Avalonia.
/// </summary>
public interface IMeetingUiLauncher
{
    /// <summary>Show (or focus) the meeting overlay window.</summary>
    void ShowMeetingOverlay();

    /// <summary>
    /// Show the file import UI; the callback receives the id of the completed import.
    /// </summary>
    void ShowFileImport(Action<Guid>? onCompleted = null);

    /// <summary>Open full meeting history browser.</summary>
    void ShowHistory();
}
