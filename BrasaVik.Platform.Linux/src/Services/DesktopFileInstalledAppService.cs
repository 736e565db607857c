using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Installed apps from the freedesktop .desktop entries (system, Flatpak and user folders), keyed by the executable
/// name of their Exec line, which is the process name the context harvester reports. Running apps are the installed
/// ones that have a process in /proc.
/// </summary>
public class DesktopFileInstalledAppService : IInstalledAppService
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string[] AppDirs =
    [
        "/usr/share/applications", "/usr/local/share/applications", "/var/lib/flatpak/exports/share/applications",
        Path.Combine(Home, ".local/share/applications"),
    ];
    private static readonly string[] IconDirs =
    [
        Path.Combine(Home, ".local/share/icons/hicolor"), "/usr/share/icons/hicolor", "/usr/share/pixmaps",
    ];

    private volatile IReadOnlyList<(AppInfo App, string Icon)>? _cache;

    public bool HasCachedInstalledApps => _cache is not null;

    public void InvalidateCache() => _cache = null;

    public Task<IReadOnlyList<AppInfo>> GetInstalledAppsQuickAsync() => Task.FromResult<IReadOnlyList<AppInfo>>(Scan().Select(a => a.App).ToList());

    public Task<IReadOnlyList<AppInfo>> GetInstalledAppsAsync() => Task.Run<IReadOnlyList<AppInfo>>(() =>
        Scan().Select(a => a.App with { IconData = LoadIcon(a.Icon) ?? [] }).ToList());

    public Task<IReadOnlyList<AppInfo>> GetRunningAppsAsync() => Task.Run<IReadOnlyList<AppInfo>>(() =>
    {
        var running = new HashSet<string>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(dir), out var pid) && X11ContextHarvester.ProcessName(pid) is { Length: > 0 } comm)
                running.Add(comm);
        // /proc/PID/comm keeps the first 15 characters of the name.
        return Scan().Where(a => running.Contains(Truncate(a.App.BundleIdOrProcessName))).Select(a => a.App).ToList();
    });

    public Task<byte[]?> GetAppIconAsync(string bundleIdOrProcessName) => Task.Run(() =>
        Scan().FirstOrDefault(a => a.App.BundleIdOrProcessName == bundleIdOrProcessName) is { App: not null } hit ? LoadIcon(hit.Icon) : null);

    private IReadOnlyList<(AppInfo App, string Icon)> Scan() => _cache ??= AppDirs
        .Where(Directory.Exists)
        .SelectMany(d => Directory.EnumerateFiles(d, "*.desktop", SearchOption.AllDirectories))
        .Select(Parse)
        .OfType<(AppInfo, string)>()
        .DistinctBy(a => a.Item1.BundleIdOrProcessName)
        .OrderBy(a => a.Item1.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>The [Desktop Entry] group's Name, Exec and Icon; null for hidden entries and ones that are not applications.</summary>
    internal static (AppInfo, string)? Parse(string file)
    {
        var keys = new Dictionary<string, string>();
        var inEntry = false;
        foreach (var line in File.ReadLines(file))
        {
            if (line.StartsWith('[')) inEntry = line.Trim() == "[Desktop Entry]";
            else if (inEntry && line.IndexOf('=') is > 0 and var eq) keys.TryAdd(line[..eq].Trim(), line[(eq + 1)..].Trim());
        }
        if (keys.GetValueOrDefault("Type") != "Application" || keys.GetValueOrDefault("NoDisplay") == "true" ||
            keys.GetValueOrDefault("Hidden") == "true" || !keys.TryGetValue("Name", out var name) || !keys.TryGetValue("Exec", out var exec))
            return null;
        var command = exec.Split(' ', StringSplitOptions.RemoveEmptyEntries).SkipWhile(t => t == "env" || t.Contains('=')).FirstOrDefault();
        if (command is null) return null;
        return (new AppInfo(name, Path.GetFileName(command.Trim('"')), []), keys.GetValueOrDefault("Icon", ""));
    }

    /// <summary>An Icon value is a path or a theme name; for a name the largest PNG in the hicolor theme or pixmaps.</summary>
    private static byte[]? LoadIcon(string icon)
    {
        if (icon == "") return null;
        if (Path.IsPathRooted(icon)) return File.Exists(icon) ? File.ReadAllBytes(icon) : null;
        var file = IconDirs.Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, icon + ".png", SearchOption.AllDirectories))
            .OrderByDescending(f => int.TryParse(f.Split('/').FirstOrDefault(p => p.Contains('x'))?.Split('x')[0], out var s) ? s : 0)
            .FirstOrDefault();
        return file is null ? null : File.ReadAllBytes(file);
    }

    private static string Truncate(string name) => name.Length > 15 ? name[..15] : name;
}
