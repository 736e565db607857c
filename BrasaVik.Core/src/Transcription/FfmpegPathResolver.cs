using System.Runtime.InteropServices;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Resolves the FFmpeg (and ffprobe) executable path from bundled or
/// per-user install locations.
/// <para>
/// Resolution order:
/// <list type="number">
///   <item><c>&lt;app&gt;/ffmpeg/&lt;rid&gt;/ffmpeg[.exe]</c> alongside the binary.</item>
///   <item><c>&lt;app&gt;/ffmpeg/ffmpeg[.exe]</c> alongside the binary (manual installs).</item>
///   <item><c>%LOCALAPPDATA%/BrasaVik/ffmpeg/&lt;rid&gt;/ffmpeg[.exe]</c> per-user install.</item>
///   <item><c>%LOCALAPPDATA%/BrasaVik/ffmpeg/ffmpeg[.exe]</c> per-user install without a rid folder.</item>
///   <item>Plain <c>ffmpeg</c> on PATH (last-resort, lets the caller still
///     fail gracefully if nothing is installed).</item>
/// </list>
/// </para>
/// </summary>
public class FfmpegPathResolver
{
    private readonly string _appBaseDir;
    private readonly string _userDataDir;

    /// <summary>
    /// Only user data defaults; the app base is the running assembly's folder.
    /// </summary>
    public FfmpegPathResolver() : this(AppContext.BaseDirectory) { }

    public FfmpegPathResolver(string appBaseDir, string? userDataDir = null)
    {
        _appBaseDir = appBaseDir;
        _userDataDir = userDataDir
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "BrasaVik");
    }

    public virtual string ResolveFfmpeg() => Resolve("ffmpeg");

    public virtual string ResolveFfprobe() => Resolve("ffprobe");

    public static string CurrentRid()
    {
        // Builds a runtime id such as "linux-x64" or "win-arm64" from the process architecture; it
        // must match Resolve's folder naming.
        var os = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsMacOS() ? "osx"
            : "linux";
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        return $"{os}-{arch}";
    }

    public string GetUserInstallDir() => Path.Combine(_userDataDir, "ffmpeg", CurrentRid());

    public bool TryResolveExisting(string tool, out string path)
    {
        path = Resolve(tool);
        // A bare name returned as the PATH fallback is not rooted, so this is false unless a
        // bundled or per-user file actually exists.
        return Path.IsPathRooted(path) && File.Exists(path);
    }

    private string Resolve(string tool)
    {
        var exeName = OperatingSystem.IsWindows() ? tool + ".exe" : tool;

        var os = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsMacOS() ? "osx"
            : "linux";
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var rid = $"{os}-{arch}";

        var bundledRid = Path.Combine(_appBaseDir, "ffmpeg", rid, exeName);
        if (File.Exists(bundledRid))
        {
            return bundledRid;
        }

        var bundledFlat = Path.Combine(_appBaseDir, "ffmpeg", exeName);
        if (File.Exists(bundledFlat))
        {
            return bundledFlat;
        }

        var userRid = Path.Combine(_userDataDir, "ffmpeg", rid, exeName);
        if (File.Exists(userRid))
        {
            return userRid;
        }

        var userFlat = Path.Combine(_userDataDir, "ffmpeg", exeName);
        if (File.Exists(userFlat))
        {
            return userFlat;
        }

        // Bare name: the OS searches PATH when the process starts, and a missing tool fails there
        // with the "not found" errors callers map.
        return exeName;
    }
}
