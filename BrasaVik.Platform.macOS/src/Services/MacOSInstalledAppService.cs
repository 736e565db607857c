/*
 * Lists macOS applications and produces PNG icons for them, drawing on .app bundles on disk, the
 * Spotlight mdfind tool, AppleScript via osascript and the Objective-C runtime. The full installed
 * list comes from mdfind (or a directory scan), with icons read from .icns files, and is cached
 * until InvalidateCache; the quick list scans fixed folders, loads no icons and is not cached.
 * Both discovery paths record bundle id to bundle path in a shared, locked dictionary, which
 * GetAppIconAsync checks first so it can render the icon through NSWorkspace, falling back to a
 * search of the app folders by bundle id. Property lists are read by plain string matching on XML
 * text, with non-XML plists converted by plutil. Each public method catches its failures and
 * returns an empty list or null.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

public class MacOSInstalledAppService : IInstalledAppService
{
    private readonly ILogger<MacOSInstalledAppService> _logger;
    /// <summary>
    /// Result of the last successful full discovery; null means not yet discovered or invalidated.
    /// Only GetInstalledAppsAsync sets it, and InvalidateCache clears it.
    /// </summary>
    private IReadOnlyList<AppInfo>? _cachedInstalledApps;
    /// <summary>
    /// Bundle id to .app path, looked up case-insensitively and filled by both discovery paths.
    /// TryAdd keeps the first path seen for an id. Every access takes a lock on the dictionary
    /// itself because discovery and icon lookup run on thread-pool threads. InvalidateCache does
    /// not clear it.
    /// </summary>
    private readonly Dictionary<string, string> _bundleIdToPath = new(StringComparer.OrdinalIgnoreCase);

    public MacOSInstalledAppService(ILogger<MacOSInstalledAppService> logger)
    {
        _logger = logger;
    }

    public async Task<IReadOnlyList<AppInfo>> GetInstalledAppsAsync()
    {
        // Once a list is cached, later calls return the same instance and skip the scan entirely.
        if (_cachedInstalledApps is not null)
        {
            return _cachedInstalledApps;
        }

        try
        {
            // Discovery spawns processes and reads many files, so it runs on the thread pool
            // instead of the caller's thread.
            var apps = await Task.Run(DiscoverInstalledApps).ConfigureAwait(false);
            _cachedInstalledApps = apps;
            return apps;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to discover installed apps");
            // A failure is logged but not cached, so the next call tries discovery again.
            return Array.Empty<AppInfo>();
        }
    }

    public bool HasCachedInstalledApps => _cachedInstalledApps is not null;

    /// <summary>
    /// Clears only the app list; the bundle path map keeps its entries.
    /// </summary>
    public void InvalidateCache() => _cachedInstalledApps = null;

    public async Task<IReadOnlyList<AppInfo>> GetInstalledAppsQuickAsync()
    {
        try
        {
            // Each call rescans the folders; the result is never stored in _cachedInstalledApps.
            return await Task.Run(DiscoverInstalledAppsQuick).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to quick-scan installed apps");
            return Array.Empty<AppInfo>();
        }
    }

    public async Task<byte[]?> GetAppIconAsync(string bundleIdOrProcessName)
    {
        try
        {
            return await Task.Run(() =>
            {
                string? appPath;
                // The lock is held only for the lookup, so a concurrent discovery can add entries
                // while the slow icon rendering below runs.
                lock (_bundleIdToPath)
                {
                    _bundleIdToPath.TryGetValue(bundleIdOrProcessName, out appPath);
                }

                // A path is known only if an earlier discovery saw this bundle id; process names
                // from the running-app list are never added to the map.
                if (appPath is not null)
                {
                    // Use NSWorkspace for known bundle paths
                    return GetIconViaNSWorkspace(appPath);
                }

                // Fallback: scan app bundles for a matching bundle id
                return FindAndExtractIcon(bundleIdOrProcessName);
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Icon failures are logged at debug level only, since a missing icon is routine.
            _logger.LogDebug(ex, "Failed to get icon for {BundleId}", bundleIdOrProcessName);
            return null;
        }
    }

    public async Task<IReadOnlyList<AppInfo>> GetRunningAppsAsync()
    {
        try
        {
            return await Task.Run(DiscoverRunningApps).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to discover running apps");
            return Array.Empty<AppInfo>();
        }
    }

    /// <summary>
    /// Reads each bundle's Info.plist directly and returns entries without icons, trading icons for
    /// speed. Unlike the full discovery it keeps /System apps and the user's own Applications
    /// folder. Names are deduplicated case-insensitively, so the first folder in the list wins: an
    /// app in /Applications hides one of the same name under /System/Applications.
    /// </summary>
    private List<AppInfo> DiscoverInstalledAppsQuick()
    {
        var appDirs = new[]
        {
            "/Applications",
            "/Applications/Utilities",
            "/System/Applications",
            "/System/Applications/Utilities",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"),
        };

        // Deduplication is by display name, not bundle id, so two different bundles that share a
        // name appear once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<AppInfo>();

        foreach (var dir in appDirs)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            try
            {
                // Only top-level .app folders are taken; apps nested deeper inside these folders
                // are not found.
                foreach (var appDir in Directory.EnumerateDirectories(dir, "*.app", SearchOption.TopDirectoryOnly))
                {
                    var plistPath = Path.Combine(appDir, "Contents", "Info.plist");
                    if (!File.Exists(plistPath))
                    {
                        continue;
                    }

                    try
                    {
                        var plistXml = ReadPlistAsXml(plistPath);
                        if (plistXml is null) continue;

                        // ExtractPlistValue returns "true" for <true/> and the raw text for
                        // <string>, so "1" covers flags written as <string>1</string>. Agent apps
                        // without a Dock presence are dropped.
                        var isUiElement = ExtractPlistValue(plistXml, "LSUIElement");
                        if (isUiElement is "true" or "1") continue;

                        var isBackgroundOnly = ExtractPlistValue(plistXml, "LSBackgroundOnly");
                        if (isBackgroundOnly is "true" or "1") continue;

                        var bundleId = ExtractPlistValue(plistXml, "CFBundleIdentifier");
                        // CFBundleDisplayName wins, then CFBundleName, then the bundle folder
                        // name, e.g. "/Applications/Foo.app" gives "Foo".
                        var name = ExtractPlistValue(plistXml, "CFBundleDisplayName")
                                ?? ExtractPlistValue(plistXml, "CFBundleName")
                                ?? Path.GetFileNameWithoutExtension(appDir);

                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // Hidden bundles whose name begins with a dot are left out.
                        if (name.StartsWith('.')) continue;
                        if (!seen.Add(name)) continue;

                        if (bundleId is not null)
                        {
                            lock (_bundleIdToPath)
                            {
                                // Only bundles that pass all filters are recorded, so icon lookups
                                // for skipped agent apps fall back to the folder search.
                                _bundleIdToPath.TryAdd(bundleId, appDir);
                            }
                        }

                        result.Add(new AppInfo(name, bundleId, null));
                    }
                    catch
                    {
                        // skip apps that fail to parse
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to scan directory {Dir}", dir);
            }
        }

        // Sorted case-insensitively by name so callers get a stable alphabetical list.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        _logger.LogDebug("Quick-scanned {Count} installed apps on macOS", result.Count);
        return result;
    }

    /// <summary>
    /// Walks the same folders as the quick scan, reading each Info.plist until one has a matching
    /// bundle id (case-insensitive). The first match ends the search even if no icon comes out of
    /// it; other copies with the same id are not tried. The path found is not recorded in the
    /// bundle path map.
    /// </summary>
    private byte[]? FindAndExtractIcon(string bundleId)
    {
        var appDirs = new[]
        {
            "/Applications",
            "/Applications/Utilities",
            "/System/Applications",
            "/System/Applications/Utilities",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"),
        };

        foreach (var dir in appDirs)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            try
            {
                foreach (var appDir in Directory.EnumerateDirectories(dir, "*.app", SearchOption.TopDirectoryOnly))
                {
                    var plistPath = Path.Combine(appDir, "Contents", "Info.plist");
                    if (!File.Exists(plistPath))
                    {
                        continue;
                    }

                    try
                    {
                        var plistXml = ReadPlistAsXml(plistPath);
                        if (plistXml is null) continue;

                        var foundBundleId = ExtractPlistValue(plistXml, "CFBundleIdentifier");
                        if (!string.Equals(foundBundleId, bundleId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // NSWorkspace is tried first; reading the bundle's .icns files is the
                        // fallback when rendering fails.
                        var icon = GetIconViaNSWorkspace(appDir);
                        if (icon is not null)
                        {
                            return icon;
                        }

                        return ExtractIconFromAppBundle(appDir, plistXml);
                    }
                    catch
                    {
                        // skip
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to scan directory {Dir} for icon", dir);
            }
        }

        return null;
    }

    /// <summary>
    /// Tries three sources in order and returns the first that yields a PNG: the icon file named in
    /// the plist, then Resources/AppIcon.icns, then every .icns in Resources in enumeration order.
    /// Returns null when none holds an embedded PNG chunk.
    /// </summary>
    private static byte[]? ExtractIconFromAppBundle(string appPath, string plistXml)
    {
        var resourcesDir = Path.Combine(appPath, "Contents", "Resources");
        var iconFileName = ExtractPlistValue(plistXml, "CFBundleIconFile")
            ?? ExtractPlistValue(plistXml, "CFBundleIconName");

        if (iconFileName is not null)
        {
            // Plists may give the icon name with or without the extension, e.g. "AppIcon" becomes
            // "AppIcon.icns" while "AppIcon.icns" is kept as is.
            var icnsName = iconFileName.EndsWith(".icns", StringComparison.OrdinalIgnoreCase)
                ? iconFileName
                : iconFileName + ".icns";
            var iconPath = Path.Combine(resourcesDir, icnsName);
            var png = ExtractPngFromIcns(iconPath);
            if (png is not null)
            {
                return png;
            }
        }

        var fallbackPath = Path.Combine(resourcesDir, "AppIcon.icns");
        var fallbackPng = ExtractPngFromIcns(fallbackPath);
        if (fallbackPng is not null)
        {
            return fallbackPng;
        }

        if (Directory.Exists(resourcesDir))
        {
            foreach (var icnsFile in Directory.EnumerateFiles(resourcesDir, "*.icns", SearchOption.TopDirectoryOnly))
            {
                var png = ExtractPngFromIcns(icnsFile);
                if (png is not null)
                {
                    return png;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the plist as XML text, or null on any read or conversion failure.
    /// </summary>
    private string? ReadPlistAsXml(string plistPath)
    {
        try
        {
            var bytes = File.ReadAllBytes(plistPath);

            // Text beginning with '<' or a UTF-8 byte order mark is taken as XML already, avoiding
            // a process launch; anything else, such as a binary plist, goes through plutil. The
            // length check guards the three-byte BOM test.
            if (bytes.Length > 5 && (bytes[0] == '<' || (bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)))
            {
                return Encoding.UTF8.GetString(bytes);
            }

            // plutil writes the XML to standard output because of "-o -".
            return RunProcessSingleOutput("plutil", "-convert", "xml1", "-o", "-", plistPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read plist {Path}", plistPath);
            return null;
        }
    }

    /// <summary>
    /// Finds the first occurrence of the exact key tag anywhere in the text, including inside
    /// nested dictionaries, and reads the element right after it. Only &lt;string&gt;,
    /// &lt;true/&gt; and &lt;false/&gt; are recognised; any other element, such as &lt;integer&gt;
    /// or &lt;array&gt;, yields null. Entities such as &amp;amp; are returned as written.
    /// </summary>
    private static string? ExtractPlistValue(string xml, string key)
    {
        var keyTag = $"<key>{key}</key>";
        var keyIndex = xml.IndexOf(keyTag, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return null;
        }

        // TrimStart skips the whitespace and newline plutil places between the key and its value.
        var afterKey = xml[(keyIndex + keyTag.Length)..].TrimStart();
        if (afterKey.StartsWith("<string>", StringComparison.Ordinal))
        {
            var closeIndex = afterKey.IndexOf("</string>", StringComparison.Ordinal);
            // "<string>" is 8 characters, so a close tag at index 8 means an empty
            // <string></string>, which is reported as null rather than "".
            if (closeIndex <= 8)
            {
                return null;
            }

            // For "<string>Safari</string>…" the value runs from index 8 up to the close tag at
            // 14, giving "Safari".
            return afterKey[8..closeIndex];
        }

        if (afterKey.StartsWith("<true/>", StringComparison.Ordinal))
        {
            return "true";
        }

        if (afterKey.StartsWith("<false/>", StringComparison.Ordinal))
        {
            return "false";
        }

        return null;
    }

    /// <summary>
    /// Builds the cached installed list: paths from Spotlight, Info.plist details from ReadAppInfo,
    /// and an icon taken only from the plist's named .icns file, with no AppIcon or NSWorkspace
    /// fallback.
    /// </summary>
    private List<AppInfo> DiscoverInstalledApps()
    {
        // Spotlight query for every application bundle; mdfind prints one bundle path per line.
        var appPaths = RunProcess("mdfind", "kMDItemContentType == 'com.apple.application-bundle'");
        // RunProcess returns null when the process fails to run; that or an empty result list
        // triggers the directory scan.
        if (appPaths is null || appPaths.Count == 0)
        {
            _logger.LogDebug("mdfind returned no results, falling back to directory scan");
            appPaths = FallbackDirectoryScan();
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<AppInfo>();

        foreach (var path in appPaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // Apps under /System/ are excluded, which also drops the /System folders returned by
            // the fallback scan.
            if (path.StartsWith("/System/", StringComparison.Ordinal))
            {
                continue;
            }

            var (name, bundleId, isUiElement, iconFileName) = ReadAppInfo(path);
            // Unlike the quick scan, only LSUIElement is checked here; LSBackgroundOnly apps are
            // kept.
            if (name is null || isUiElement || !seen.Add(name))
            {
                continue;
            }

            byte[]? icon = null;
            if (iconFileName is not null)
            {
                var icnsName = iconFileName.EndsWith(".icns", StringComparison.OrdinalIgnoreCase)
                    ? iconFileName
                    : iconFileName + ".icns";
                var iconPath = Path.Combine(path, "Contents", "Resources", icnsName);
                // ExtractPngFromIcns returns null for a missing or unreadable file, so the app is
                // still listed without an icon.
                icon = ExtractPngFromIcns(iconPath);
            }

            if (bundleId is not null)
            {
                lock (_bundleIdToPath)
                {
                    _bundleIdToPath.TryAdd(bundleId, path);
                }
            }

            result.Add(new AppInfo(name, bundleId, icon));
        }

        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        _logger.LogInformation("Discovered {Count} installed apps on macOS", result.Count);
        return result;
    }

    /// <summary>
    /// Asks System Events through AppleScript for the names of foreground processes. Entries carry
    /// no bundle id, and the icon is found by guessing the bundle folder from the process name.
    /// </summary>
    private List<AppInfo> DiscoverRunningApps()
    {
        // osascript prints the AppleScript list as comma-separated names, usually on a single
        // line, e.g. "Finder, Safari, Terminal".
        var output = RunProcess("osascript", "-e",
            "tell application \"System Events\" to get name of every process whose background only is false");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<AppInfo>();

        // A null output means osascript could not be started; the result is then an empty list,
        // not an exception.
        if (output is not null)
        {
            foreach (var line in output)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // TrimEntries strips the space after each comma, so "Finder, Safari" gives
                // "Finder" and "Safari".
                foreach (var name in line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
                    {
                        continue;
                    }

                    var icon = TryExtractRunningAppIcon(name);
                    result.Add(new AppInfo(name, null, icon));
                }
            }
        }

        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        _logger.LogDebug("Discovered {Count} running apps on macOS", result.Count);
        return result;
    }

    /// <summary>
    /// Extracts an icon from a running app's bundle in /Applications or /System/Applications.
    /// </summary>
    private byte[]? TryExtractRunningAppIcon(string appName)
    {
        var searchDirs = new[] { "/Applications", "/System/Applications" };
        foreach (var dir in searchDirs)
        {
            var appDir = Path.Combine(dir, appName + ".app");
            if (!Directory.Exists(appDir))
            {
                continue;
            }

            var plistPath = Path.Combine(appDir, "Contents", "Info.plist");
            if (!File.Exists(plistPath))
            {
                continue;
            }

            try
            {
                // Read as raw text, so a binary plist never matches the regex and that folder is
                // skipped.
                var plistContent = File.ReadAllText(plistPath);
                var iconMatch = Regex.Match(plistContent,
                    @"<key>CFBundleIconFile</key>\s*<string>(.*?)</string>");
                if (!iconMatch.Success)
                {
                    continue;
                }

                var iconFile = iconMatch.Groups[1].Value;
                var icnsName = iconFile.EndsWith(".icns", StringComparison.OrdinalIgnoreCase)
                    ? iconFile
                    : iconFile + ".icns";
                var iconPath = Path.Combine(appDir, "Contents", "Resources", icnsName);

                var png = ExtractPngFromIcns(iconPath);
                if (png is not null)
                {
                    return png;
                }
            }
            catch
            {
                // continue
            }
        }

        return null;
    }

    /// <summary>
    /// Reads name, bundle id, agent flag and icon name for one bundle. A missing plist or a failed
    /// plutil run still yields an entry named after the folder, with no id, not flagged as agent,
    /// so the app is listed rather than dropped.
    /// </summary>
    private (string? Name, string? BundleId, bool IsUiElement, string? IconFileName) ReadAppInfo(string appPath)
    {
        var infoPlist = Path.Combine(appPath, "Contents", "Info.plist");
        if (!File.Exists(infoPlist))
        {
            return (Path.GetFileNameWithoutExtension(appPath), null, false, null);
        }

        try
        {
            // Unlike ReadPlistAsXml, plutil is run for every plist, so XML and binary plists get
            // the same line layout that ParsePlistXml relies on.
            var jsonOutput = RunProcessSingleOutput("plutil", "-convert", "xml1", "-o", "-", infoPlist);
            if (jsonOutput is null)
            {
                return (Path.GetFileNameWithoutExtension(appPath), null, false, null);
            }

            return ParsePlistXml(jsonOutput, appPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read Info.plist for {AppPath}", appPath);
            return (Path.GetFileNameWithoutExtension(appPath), null, false, null);
        }
    }

    /// <summary>
    /// Line-based parser that expects each &lt;key&gt; line to be followed by its value on the next
    /// line, the layout plutil's xml1 output uses. Keys and values sharing a line, or values spread
    /// over several lines, are not recognised.
    /// </summary>
    private static (string? Name, string? BundleId, bool IsUiElement, string? IconFileName) ParsePlistXml(string xml, string appPath)
    {
        string? name = null;
        string? bundleId = null;
        string? iconFile = null;
        bool isUiElement = false;

        var lines = xml.Split('\n');
        // The loop stops one line short so lines[i + 1] always exists.
        for (int i = 0; i < lines.Length - 1; i++)
        {
            var line = lines[i].Trim();
            // CFBundleDisplayName always overrides, while CFBundleName only fills an empty name,
            // so the display name wins whichever key comes first.
            if (line == "<key>CFBundleDisplayName</key>")
            {
                var val = ExtractStringValue(lines[i + 1]);
                if (val is not null) name = val;
            }
            else if (line == "<key>CFBundleName</key>" && name is null)
            {
                var val = ExtractStringValue(lines[i + 1]);
                if (val is not null) name = val;
            }
            else if (line == "<key>CFBundleIdentifier</key>")
            {
                // A later CFBundleIdentifier line, such as one in a nested dictionary, replaces an
                // earlier one.
                bundleId = ExtractStringValue(lines[i + 1]);
            }
            else if (line == "<key>CFBundleIconFile</key>")
            {
                // Whichever of CFBundleIconFile or CFBundleIconName first yields a value is kept;
                // later icon keys are ignored.
                if (iconFile is null) iconFile = ExtractStringValue(lines[i + 1]);
            }
            else if (line == "<key>CFBundleIconName</key>" && iconFile is null)
            {
                iconFile = ExtractStringValue(lines[i + 1]);
            }
            else if (line == "<key>LSUIElement</key>")
            {
                var val = lines[i + 1].Trim();
                // Accepts <true/> or a value like <string>1</string> or <integer>1</integer>,
                // which contain ">1<".
                if (val == "<true/>" || val.Contains(">1<"))
                {
                    isUiElement = true;
                }
            }
        }

        // Fallback to directory name
        if (name is null)
        {
            name = Path.GetFileNameWithoutExtension(appPath);
        }

        return (name, bundleId, isUiElement, iconFile);
    }

    /// <summary>
    /// Returns the text between &lt;string&gt; and the next '&lt;' on the same line, e.g.
    /// "&lt;string&gt;Safari&lt;/string&gt;" gives "Safari"; null when the line is not a string
    /// element or the close tag is missing.
    /// </summary>
    private static string? ExtractStringValue(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith("<string>", StringComparison.Ordinal))
        {
            return null;
        }

        var start = trimmed.IndexOf('>') + 1;
        var end = trimmed.IndexOf('<', start);
        if (start <= 0 || end < 0)
        {
            return null;
        }

        return trimmed[start..end];
    }

    /// <summary>
    /// Renders the icon AppKit shows for the bundle into a 64×64 RGBA bitmap and encodes it as PNG,
    /// all through raw Objective-C messages. Returns null when any step yields a nil object or an
    /// exception is thrown.
    /// </summary>
    private static byte[]? GetIconViaNSWorkspace(string appPath)
    {
        try
        {
            var nsWorkspaceClass = HIServices.objc_getClass("NSWorkspace");
            var sharedWorkspaceSel = HIServices.sel_registerName("sharedWorkspace");
            var sharedWorkspace = HIServices.objc_msgSend(nsWorkspaceClass, sharedWorkspaceSel);
            if (sharedWorkspace == IntPtr.Zero)
            {
                return null;
            }

            var pathStr = CreateNSString(appPath);
            if (pathStr == IntPtr.Zero)
            {
                return null;
            }

            var iconForFileSel = HIServices.sel_registerName("iconForFile:");
            var nsImage = HIServices.objc_msgSend_IntPtr(sharedWorkspace, iconForFileSel, pathStr);
            if (nsImage == IntPtr.Zero)
            {
                return null;
            }

            var sizeSel = HIServices.sel_registerName("setSize:");
            // Sets the image's logical size so drawing into the 64×64 rect below scales the icon
            // to that size.
            HIServices.objc_msgSend_void_CGSize(nsImage, sizeSel, new HIServices.CGSize(64, 64));

            var bitmapRepClass = HIServices.objc_getClass("NSBitmapImageRep");
            var bitmapRepAlloc = HIServices.objc_msgSend(bitmapRepClass, HIServices.sel_registerName("alloc"));
            if (bitmapRepAlloc == IntPtr.Zero)
            {
                return null;
            }

            var colorSpaceStr = CreateNSString("NSDeviceRGBColorSpace");
            var bitmapRepInitSel = HIServices.sel_registerName(
                "initWithBitmapDataPlanes:pixelsWide:pixelsHigh:bitsPerSample:samplesPerPixel:hasAlpha:isPlanar:colorSpaceName:bytesPerRow:bitsPerPixel:");
            // 64×64 pixels, 8 bits per sample, 4 samples with alpha, non-planar, 32 bits per
            // pixel; a null data pointer lets the rep allocate its own buffer and a zero
            // bytes-per-row lets AppKit work it out.
            var bitmapRep = HIServices.objc_msgSend_initBitmapRep(
                bitmapRepAlloc,
                bitmapRepInitSel,
                IntPtr.Zero,
                64,
                64,
                8,
                4,
                true,
                false,
                colorSpaceStr,
                0,
                32);
            if (bitmapRep == IntPtr.Zero)
            {
                return null;
            }

            HIServices.objc_msgSend_void_CGSize(bitmapRep, sizeSel, new HIServices.CGSize(64, 64));

            var gsContextClass = HIServices.objc_getClass("NSGraphicsContext");
            // The current graphics state is saved before swapping in the bitmap context and
            // restored afterwards, on the failure path too, so other drawing on this thread keeps
            // its context.
            HIServices.objc_msgSend(gsContextClass, HIServices.sel_registerName("saveGraphicsState"));

            var contextSel = HIServices.sel_registerName("graphicsContextWithBitmapImageRep:");
            var context = HIServices.objc_msgSend_IntPtr(gsContextClass, contextSel, bitmapRep);
            if (context == IntPtr.Zero)
            {
                HIServices.objc_msgSend(gsContextClass, HIServices.sel_registerName("restoreGraphicsState"));
                return null;
            }

            var setCurrentSel = HIServices.sel_registerName("setCurrentContext:");
            HIServices.objc_msgSend_IntPtr(gsContextClass, setCurrentSel, context);

            var drawRectSel = HIServices.sel_registerName("drawInRect:");
            // Drawing happens while the bitmap context is current, so the pixels land in
            // bitmapRep.
            HIServices.objc_msgSend_void_CGRect(nsImage, drawRectSel, new HIServices.CGRect(0, 0, 64, 64));

            HIServices.objc_msgSend(gsContextClass, HIServices.sel_registerName("restoreGraphicsState"));

            var representationSel = HIServices.sel_registerName("representationUsingType:properties:");
            // Encodes the bitmap with no extra properties; the result is an NSData object whose
            // bytes are copied out below.
            var pngData = HIServices.objc_msgSend_IntPtr_nint_IntPtr(
                bitmapRep,
                representationSel,
                4, // NSBitmapImageFileTypePNG
                IntPtr.Zero);
            if (pngData == IntPtr.Zero)
            {
                return null;
            }

            var lengthSel = HIServices.sel_registerName("length");
            var length = (int)HIServices.objc_msgSend_nint(pngData, lengthSel);
            if (length <= 0)
            {
                return null;
            }

            var bytesSel = HIServices.sel_registerName("bytes");
            var dataPtr = HIServices.objc_msgSend(pngData, bytesSel);
            if (dataPtr == IntPtr.Zero)
            {
                return null;
            }

            var result = new byte[length];
            // The NSData bytes are copied into a managed array so the result does not depend on
            // the native buffer's lifetime.
            System.Runtime.InteropServices.Marshal.Copy(dataPtr, result, 0, length);
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds an NSString from a .NET string via alloc and initWithUTF8String:; returns IntPtr.Zero
    /// when the class or allocation is unavailable or a call throws.
    /// </summary>
    private static IntPtr CreateNSString(string str)
    {
        try
        {
            var nsStringClass = HIServices.objc_getClass("NSString");
            var allocSel = HIServices.sel_registerName("alloc");
            var initWithUTF8StringSel = HIServices.sel_registerName("initWithUTF8String:");

            var nsStringAlloc = HIServices.objc_msgSend(nsStringClass, allocSel);
            if (nsStringAlloc == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            // initWithUTF8String: reads a C string up to its terminator, hence the appended null
            // character.
            var byteArray = Encoding.UTF8.GetBytes(str + "\0");
            // Pinning keeps the byte array from moving while native code reads it; the handle is
            // freed in the finally block once the call returns.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(byteArray, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var ptr = handle.AddrOfPinnedObject();
                return HIServices.objc_msgSend_IntPtr(nsStringAlloc, initWithUTF8StringSel, ptr);
            }
            finally
            {
                handle.Free();
            }
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Extracts a PNG from an .icns file, preferring the entry with the smallest
    /// nominal size and stopping early once one of 32px or less is found.
    /// </summary>
    private static byte[]? ExtractPngFromIcns(string icnsPath)
    {
        // A missing file is expected when a plist names an icon that is not there, so it returns
        // null without throwing.
        if (!File.Exists(icnsPath))
        {
            return null;
        }

        try
        {
            var data = File.ReadAllBytes(icnsPath);
            // The header is 8 bytes: the "icns" magic and a big-endian total length, so anything
            // shorter cannot hold an entry.
            if (data.Length < 8)
            {
                return null;
            }

            // Verify icns magic
            if (data[0] != 'i' || data[1] != 'c' || data[2] != 'n' || data[3] != 's')
            {
                return null;
            }

            byte[]? bestPng = null;
            int bestSize = int.MaxValue;

            // Entries start after the header; each has a 4-byte type, a 4-byte big-endian length
            // that includes those 8 header bytes, then the data.
            int offset = 8;
            while (offset + 8 <= data.Length)
            {
                var chunkType = Encoding.ASCII.GetString(data, offset, 4);
                var chunkLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset + 4));
                // A length under 8 would never advance the offset, and one past the end would read
                // out of bounds, so either stops the walk and keeps the best entry found so far.
                if (chunkLength < 8 || offset + chunkLength > data.Length)
                {
                    break;
                }

                var chunkData = data.AsSpan(offset + 8, chunkLength - 8);
                // Only entries whose data starts with the PNG signature are taken; other image
                // formats inside the file are skipped.
                if (chunkData.Length >= 8 &&
                    chunkData[0] == 0x89 && chunkData[1] == 'P' && chunkData[2] == 'N' && chunkData[3] == 'G')
                {
                    // Estimate nominal size from icns type for comparison
                    int nominalSize = chunkType switch
                    {
                        "icp4" => 16,
                        "icp5" => 32,
                        "ic11" => 33,
                        "icp6" => 48,
                        "ic12" => 65,
                        "ic07" => 128,
                        _ => 500,
                    };

                    // Lower scores win. E.g. with ic07 (128) then icp5 (32), ic07 is kept first,
                    // then icp5 replaces it and, being at most 32, ends the scan; ic11 scores 33
                    // and so does not stop it.
                    var candidateScore = nominalSize;

                    if (candidateScore < bestSize)
                    {
                        bestSize = candidateScore;
                        bestPng = chunkData.ToArray();

                        // Once we have a small enough match, stop scanning
                        if (bestSize <= 32)
                        {
                            break;
                        }
                    }
                }

                // The length includes the entry header, so adding it moves straight to the next
                // entry.
                offset += chunkLength;
            }

            return bestPng;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Used only when mdfind cannot be run or returns nothing. Unlike the quick scan it does not include the user's
    /// own Applications folder.
    /// </summary>
    private static List<string>? FallbackDirectoryScan()
    {
        // Returns bundle paths only, in folder order, leaving plist reading to the caller; it is
        // never null despite the nullable return type.
        var list = new List<string>();
        var appDirs = new[]
        {
            "/Applications",
            "/Applications/Utilities",
            "/System/Applications",
            "/System/Applications/Utilities",
        };

        foreach (var dir in appDirs)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            try
            {
                // A folder that cannot be listed is skipped and the others are still collected.
                foreach (var appDir in Directory.EnumerateDirectories(dir, "*.app", SearchOption.TopDirectoryOnly))
                {
                    list.Add(appDir);
                }
            }
            catch
            {
                // skip
            }
        }

        return list;
    }

    /// <summary>
    /// Runs a tool and returns its standard output split into lines. Null means the process could
    /// not be started or threw; an exit with an error code still returns whatever lines were
    /// printed.
    /// </summary>
    private List<string>? RunProcess(string fileName, params string[] arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            foreach (var arg in arguments)
            {
                // ArgumentList passes each argument as is, so the mdfind query and AppleScript
                // text need no shell quoting.
                process.StartInfo.ArgumentList.Add(arg);
            }

            process.Start();

            var results = new List<string>();
            // Standard output is read to end-of-stream before waiting, so a tool that fills the
            // pipe is not left blocked while this side waits for it.
            while (process.StandardOutput.ReadLine() is { } line)
            {
                results.Add(line);
            }

            // Waits up to 15 seconds after output ends; the return value is not checked, so the
            // lines are returned even if the process is still running.
            process.WaitForExit(TimeSpan.FromSeconds(15));
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to run {FileName}", fileName);
            return null;
        }
    }

    /// <summary>
    /// Same as RunProcess but returns all output as one string, which may be empty; waits at most
    /// 10 seconds after the output is read.
    /// </summary>
    private string? RunProcessSingleOutput(string fileName, params string[] arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            foreach (var arg in arguments)
            {
                process.StartInfo.ArgumentList.Add(arg);
            }

            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(TimeSpan.FromSeconds(10));
            return output;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to run {FileName}", fileName);
            return null;
        }
    }
}
