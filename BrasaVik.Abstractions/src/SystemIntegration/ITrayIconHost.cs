namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>The notification-area icon; the menu is the caller's (RightClicked gives the screen point to open it at).</summary>
public interface ITrayIconHost : IDisposable
{
    event Action<int, int>? RightClicked;
    event Action? DoubleClicked;
    event Action? PointerMoved;
    void Install();
    void SetIconState(TrayIconState state);
    void SetTooltip(string tooltip);
}
