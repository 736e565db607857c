/*
 * Writes a per-user URL-scheme registration under the current user's classes key and forwards
 * matching URIs to subscribers. Registration is best-effort, so any failure is only logged. URIs
 * with another scheme are dropped, and a throwing subscriber is logged instead of reaching the
 * caller.
 */
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IDeepLinkHandler"/>. <see cref="Register"/> points the
/// per-user <c>brasavik://</c> protocol at this executable (<c>--url "%1"</c>); the URI then arrives
/// on the command line and is passed to <see cref="HandleUri"/>.
/// </summary>
public sealed class WindowsDeepLinkHandler : IDeepLinkHandler
{
    private const string Scheme = "brasavik";
    private readonly ILogger<WindowsDeepLinkHandler> _logger;

    public event Action<Uri>? DeepLinkReceived;

    public WindowsDeepLinkHandler(ILogger<WindowsDeepLinkHandler> logger)
    {
        _logger = logger;
    }

    public void Register()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Without a known executable path no command can be written, so registration is
            // skipped and nothing is logged.
            if (exe is null) return;
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:BrasaVik Protocol");
            // The empty "URL Protocol" value marks the key as a URL protocol handler for the
            // Windows shell.
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            // Quoting both the path and %1 keeps an executable path or URI that contains spaces
            // together as one argument.
            command.SetValue("", $"\"{exe}\" --url \"%1\"");
            _logger.LogInformation("Windows deep link handler registered for {Scheme}:// URL scheme", Scheme);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not register the {Scheme}:// URL scheme", Scheme);
        }
    }

    public void HandleUri(Uri uri)
    {
        // The scheme is compared case-insensitively; a different scheme returns quietly and raises
        // no event.
        if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            DeepLinkReceived?.Invoke(uri);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in DeepLinkReceived handler for {Uri}", uri);
        }
    }
}
