using System.Diagnostics;
using System.Security.Cryptography;
using BrasaVik.Abstractions.Transcription;
using Microsoft.Extensions.Logging;
using SharpCompress.Readers;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Makes ffmpeg and ffprobe available. Installed means both resolve through
/// <see cref="FfmpegPathResolver"/> (bundled or per-user copy) or are found on PATH, as a distribution
/// package provides them. Otherwise a static GPL build is downloaded, checked against the release's
/// SHA-256 list, unpacked into the per-user folder and test-run. macOS has no such archive here.
/// </summary>
public sealed class FfmpegProvisioner : IFfmpegProvisioner
{
    /// <summary>
    /// The checksum list and the archives come from the same latest release folder.
    /// </summary>
    private const string ReleaseUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";
    private static readonly string[] Tools = ["ffmpeg", "ffprobe"];

    private readonly FfmpegPathResolver _paths;
    private readonly ILogger<FfmpegProvisioner> _logger;

    public FfmpegProvisioner(FfmpegPathResolver paths, ILogger<FfmpegProvisioner> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Each tool is checked on its own, so one can be bundled and the other found on PATH.
    /// </summary>
    public bool IsInstalled() => Tools.All(t => _paths.TryResolveExisting(t, out _) || OnPath(t));

    private static bool OnPath(string tool)
    {
        // On Windows the file on PATH carries the .exe suffix.
        var exe = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, exe)));
    }

    /// <summary>
    /// Runtime identifiers without an entry, macOS among them, get null and no download.
    /// </summary>
    private static string? ArchiveName() => FfmpegPathResolver.CurrentRid() switch
    {
        "win-x64" => "ffmpeg-master-latest-win64-gpl.zip",
        "win-arm64" => "ffmpeg-master-latest-winarm64-gpl.zip",
        "linux-x64" => "ffmpeg-master-latest-linux64-gpl.tar.xz",
        "linux-arm64" => "ffmpeg-master-latest-linuxarm64-gpl.tar.xz",
        _ => null,
    };

    /// <summary>Null where no archive is offered for this platform (install ffmpeg on PATH instead).</summary>
    public FfmpegDownloadDescriptor? GetDownloadDescriptor() =>
        ArchiveName() is null ? null : new FfmpegDownloadDescriptor("about 130 MB", "GPL-3.0", "BtbN/FFmpeg-Builds on GitHub");

    public async Task EnsureInstalledAsync(IProgress<FfmpegDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        if (IsInstalled()) return;
        var archive = ArchiveName() ?? throw new PlatformNotSupportedException("No FFmpeg download exists for this platform; install ffmpeg on PATH.");
        var installDir = _paths.GetUserInstallDir();
        Directory.CreateDirectory(installDir);
        // The archive is downloaded into the install folder. The finally block deletes it on
        // success, failure and cancellation.
        var temp = Path.Combine(installDir, archive + ".download");
        using var http = new HttpClient();
        try
        {
            var sums = await http.GetStringAsync(ReleaseUrl + "checksums.sha256", ct).ConfigureAwait(false);
            // Lines read "hash name" or "hash *name", the star marking binary mode. The archive
            // must be listed before anything is downloaded.
            var expected = sums.Split('\n').Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(p => p.Length == 2 && p[1].TrimStart('*') == archive)?[0]
                ?? throw new InvalidDataException($"The release lists no checksum for {archive}.");

            using (var response = await http.GetAsync(ReleaseUrl + archive, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length, total is 0 and no download progress is reported.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var file = File.Create(temp);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    // Downloading fills 0 to 0.9 of the progress bar: 65 of 130 MB reports 0.45.
                    // Verifying, extracting and done follow at 0.9, 0.95 and 1.
                    if (total > 0) progress?.Report(new FfmpegDownloadProgress(0.9 * done / total, "Downloading"));
                }
            }

            progress?.Report(new FfmpegDownloadProgress(0.9, "Verifying"));
            await using (var check = File.OpenRead(temp))
            {
                // The whole archive is hashed before any entry is unpacked; a mismatch throws and
                // nothing is extracted.
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false));
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Checksum mismatch for {archive}.");
            }

            progress?.Report(new FfmpegDownloadProgress(0.95, "Extracting"));
            await using (var stream = File.OpenRead(temp))
            using (var reader = ReaderFactory.OpenReader(stream))
            {
                while (reader.MoveToNextEntry())
                {
                    ct.ThrowIfCancellationRequested();
                    // Folder paths inside the archive are dropped. Only ffmpeg and ffprobe, with
                    // or without .exe, land flat in the install folder.
                    var name = Path.GetFileName(reader.Entry.Key ?? "");
                    if (reader.Entry.IsDirectory || !Tools.Any(t => name == t || name == t + ".exe")) continue;
                    var target = Path.Combine(installDir, name);
                    await using (var entry = reader.OpenEntryStream())
                    await using (var output = File.Create(target))
                        await entry.CopyToAsync(output, ct).ConfigureAwait(false);
                    // Permissions from the archive are not applied, so the owner's execute bit is
                    // set here.
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
            }

            using var probe = Process.Start(new ProcessStartInfo(_paths.ResolveFfmpeg(), "-version")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
            // Standard output is drained before the wait so a full pipe cannot stall the process.
            await probe.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            await probe.WaitForExitAsync(ct).ConfigureAwait(false);
            // IsInstalled is checked again because both tools must now resolve, not only ffmpeg.
            if (probe.ExitCode != 0 || !IsInstalled())
                throw new InvalidOperationException("The downloaded FFmpeg does not run on this system.");
            _logger.LogInformation("FFmpeg installed into {Dir}", installDir);
            progress?.Report(new FfmpegDownloadProgress(1, "Done"));
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
