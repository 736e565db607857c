/*
 * Registers for deep links, handles a URI, and raises DeepLinkReceived.
 */
namespace BrasaVik.Abstractions.Settings;

public interface IDeepLinkHandler
{
    event Action<Uri>? DeepLinkReceived;
    void Register();
    void HandleUri(Uri uri);
}
