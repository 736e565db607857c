using BrasaVik.Abstractions.Settings;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// brasavik:// links: Register writes a .desktop entry that starts this program with <c>--url %u</c> and makes it the
/// scheme's handler (xdg-mime); the started instance hands the URI to <see cref="HandleUri"/>.
/// </summary>
public class LinuxDeepLinkHandler : IDeepLinkHandler
{
    private const string DesktopFile = "brasavik-url.desktop";
    private readonly ILogger<LinuxDeepLinkHandler> _logger;

    public event Action<Uri>? DeepLinkReceived;

    public LinuxDeepLinkHandler(ILogger<LinuxDeepLinkHandler> logger) => _logger = logger;

    public void Register()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "applications");
            Directory.CreateDirectory(dir);
            var exe = Environment.ProcessPath ?? "brasavik";
            File.WriteAllText(Path.Combine(dir, DesktopFile),
                $"[Desktop Entry]\nType=Application\nName=BrasaVik\nExec=\"{exe}\" --url %u\nNoDisplay=true\nMimeType=x-scheme-handler/brasavik;\n");
            if (Cli.Exists("xdg-mime")) _ = Cli.RunAsync("xdg-mime", ["default", DesktopFile, "x-scheme-handler/brasavik"], readOutput: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not register the brasavik:// handler");
        }
    }

    public void HandleUri(Uri uri)
    {
        _logger.LogInformation("Deep link received: {Scheme}://{Host}", uri.Scheme, uri.Host);
        DeepLinkReceived?.Invoke(uri);
    }
}
