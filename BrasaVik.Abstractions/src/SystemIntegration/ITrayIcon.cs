/*
 * Tray menu item data and the click event that names the chosen item by its Id; items default to
 * enabled, unchecked and not a separator.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public class TrayMenuItem
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public bool IsSeparator { get; init; }
    public bool IsEnabled { get; init; } = true;
    public bool IsChecked { get; init; }
}

public class TrayMenuItemClickedEventArgs : EventArgs
{
    public required string MenuItemId { get; init; }
}
