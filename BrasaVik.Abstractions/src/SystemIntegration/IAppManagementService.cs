/*
 * Acts on apps named by an identifier string: open, close or force-close them, change their
 * stacking, hide them, and read which one has focus.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface IAppManagementService
{
    Task OpenAsync(string appIdentifier);
    Task CloseAsync(string appIdentifier);
    Task ForceCloseAsync(string appIdentifier);
    Task BringToFrontAsync(string appIdentifier);
    Task SendToBackAsync(string appIdentifier);
    Task HideAsync(string appIdentifier);
    string GetFocusedAppIdentifier();
}
