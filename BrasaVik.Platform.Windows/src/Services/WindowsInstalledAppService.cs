using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IInstalledAppService"/>. Installed apps come from the App
/// Paths and Uninstall registry keys (per machine and per user), keyed by executable name without
/// ".exe", the same identifier the context harvester reports. Icons are the executables' own, as PNG.
/// </summary>
public class WindowsInstalledAppService : IInstalledAppService
{
    private const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    private static readonly string[] UninstallKeys =
        [@"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"];

    private readonly ILogger<WindowsInstalledAppService> _logger;
    /// <summary>
    /// Maps id to exe path. Every scan fills it, and GetAppIconAsync reads it from pool threads,
    /// hence the locks. It is case-insensitive like the registry-derived ids.
    /// </summary>
    private readonly Dictionary<string, string> _exePaths = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<AppInfo>? _cachedInstalledApps;

    public WindowsInstalledAppService(ILogger<WindowsInstalledAppService> logger)
    {
        _logger = logger;
    }

    public bool HasCachedInstalledApps => _cachedInstalledApps is not null;

    public void InvalidateCache() => _cachedInstalledApps = null;

    public async Task<IReadOnlyList<AppInfo>> GetInstalledAppsAsync()
    {
        if (_cachedInstalledApps is not null) return _cachedInstalledApps;
        // Safe turns any failure into an empty list, so an empty result leaves the cache unset and
        // the next call scans again.
        var apps = await Safe(() => Discover(withIcons: true), "discover installed apps");
        // Only a successful scan is cached.
        if (apps.Count > 0) _cachedInstalledApps = apps;
        return apps;
    }

    /// <summary>
    /// Skips icon extraction and neither reads nor fills the list cache. It still refreshes the
    /// id-to-path map used for icons.
    /// </summary>
    public Task<IReadOnlyList<AppInfo>> GetInstalledAppsQuickAsync() => Safe(() => Discover(withIcons: false), "quick-scan installed apps");

    public Task<IReadOnlyList<AppInfo>> GetRunningAppsAsync() => Safe(() =>
    {
        // Apps with a main window in this user's session.
        using var self = Process.GetCurrentProcess();
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
            using (p)
                if (p.SessionId == self.SessionId && p.MainWindowHandle != 0) names.Add(p.ProcessName);
        // Running apps carry no icon here. GetAppIconAsync resolves one later by process name.
        return names.Select(name => new AppInfo(name, name, [])).ToList();
    }, "list running apps");

    public Task<byte[]?> GetAppIconAsync(string bundleIdOrProcessName) => Task.Run(() =>
    {
        try
        {
            string? path;
            lock (_exePaths)
                _exePaths.TryGetValue(bundleIdOrProcessName, out path);
            // Apps not seen by any scan fall back to the executable of a running process with that
            // name.
            path ??= RunningExePath(bundleIdOrProcessName);
            return path is null ? null : IconPng(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get icon for {App}", bundleIdOrProcessName);
            return null;
        }
    });

    private List<AppInfo> Discover(bool withIcons)
    {
        var exes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            // An App Paths subkey holds the executable path as its default value.
            using (var appPaths = root.OpenSubKey(AppPaths))
                foreach (var name in appPaths?.GetSubKeyNames() ?? [])
                    using (var key = appPaths!.OpenSubKey(name))
                        AddExe(exes, key?.GetValue("") as string);

            foreach (var path in UninstallKeys)
            {
                using var uninstall = root.OpenSubKey(path);
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                    using (var key = uninstall!.OpenSubKey(name))
                        AddExe(exes, (key?.GetValue("DisplayIcon") as string)?.Split(',')[0]);
            }
        }

        var apps = new List<AppInfo>();
        foreach (var (id, path) in exes)
        {
            lock (_exePaths)
                _exePaths[id] = path;
            var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
            apps.Add(new AppInfo(string.IsNullOrWhiteSpace(description) ? id : description.Trim(), id, withIcons ? IconPng(path) ?? [] : []));
        }
        _logger.LogDebug("Scanned {Count} installed apps on Windows", apps.Count);
        // Sorted by display name, culture-aware and case-insensitive.
        return apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void AddExe(Dictionary<string, string> exes, string? path)
    {
        // Registry paths are often quoted. Only existing .exe files count, so icon entries
        // pointing at .ico or .dll files are dropped.
        path = path?.Trim().Trim('"');
        if (path is null || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return;
        // Uninstallers are not apps.
        var id = Path.GetFileNameWithoutExtension(path);
        if (id.StartsWith("unins", StringComparison.OrdinalIgnoreCase) || id.Contains("uninstall", StringComparison.OrdinalIgnoreCase)) return;
        // The first path wins for an id. Per-machine keys are read before per-user ones, and App
        // Paths before Uninstall.
        exes.TryAdd(id, path);
    }

    private static byte[]? IconPng(string exePath)
    {
        using var icon = Icon.ExtractAssociatedIcon(exePath);
        if (icon is null) return null;
        using var bitmap = icon.ToBitmap();
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private static string? RunningExePath(string processName)
    {
        foreach (var p in Process.GetProcessesByName(processName))
            using (p)
                try { if (p.MainModule?.FileName is { } file) return file; } catch { /* protected process */ }
        return null;
    }

    private async Task<IReadOnlyList<AppInfo>> Safe(Func<List<AppInfo>> scan, string what)
    {
        try
        {
            return await Task.Run(scan).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to {What}", what);
            return Array.Empty<AppInfo>();
        }
    }
}
