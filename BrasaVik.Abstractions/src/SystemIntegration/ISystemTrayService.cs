/*
 * Declares a disposable tray contract: the tooltip, icon state and context menu are set through
 * awaitable calls, and menu-item and icon clicks reach callers as events.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.SystemIntegration;

public interface ISystemTrayService : IDisposable
{
    Task InitializeAsync();
    Task SetTooltipAsync(string tooltip);
    Task SetIconStateAsync(TrayIconState state);
    Task UpdateContextMenuAsync(IEnumerable<TrayMenuItem> items);
    
    event EventHandler<TrayMenuItemClickedEventArgs>? MenuItemClicked;
    event EventHandler? IconClicked;
}
