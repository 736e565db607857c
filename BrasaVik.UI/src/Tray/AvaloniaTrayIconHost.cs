using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.UI.Tray;

/// <summary>
/// The tray icon outside Windows: Avalonia's <see cref="TrayIcon"/> (a StatusNotifierItem on Linux). The
/// item reports only a click (no button or position), so a click opens the menu at the cursor.
/// </summary>
public sealed class AvaloniaTrayIconHost(Func<(int X, int Y)> cursor) : ITrayIconHost
{
    private TrayIcon? _icon;

    public event Action<int, int>? RightClicked;
    // The item reports neither double-clicks nor hovering.
    public event Action? DoubleClicked { add { } remove { } }
    public event Action? PointerMoved { add { } remove { } }

    public void Install()
    {
        if (_icon is not null) return;
        _icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BrasaVik/Resources/Icons/app-icon.png"))),
            ToolTipText = "BrasaVik",
        };
        _icon.Clicked += (_, _) =>
        {
            var (x, y) = cursor();
            RightClicked?.Invoke(x, y);
        };
        TrayIcon.SetIcons(Application.Current!, [_icon]);
    }

    // One icon for every state; the tooltip tells the states apart.
    public void SetIconState(TrayIconState state) { }

    public void SetTooltip(string tooltip)
    {
        if (_icon is not null) _icon.ToolTipText = tooltip;
    }

    public void Dispose()
    {
        if (_icon is null) return;
        TrayIcon.SetIcons(Application.Current!, []);
        _icon.Dispose();
        _icon = null;
    }
}
