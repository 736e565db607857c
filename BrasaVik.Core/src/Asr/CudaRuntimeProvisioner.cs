using System.IO.Compression;
using System.Security.Cryptography;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Owns the CUDA whisper.cpp runtime (<c>ggml-cuda-whisper.dll</c> / <c>libggml-cuda-whisper.so</c>), a
/// machine-global native asset kept under the per-app <c>&lt;AppDataDirectory&gt;\native\runtimes</c> folder.
/// <para/>
/// <b>Source.</b> A standalone release (<c>runtime-cuda-v{version}</c>) on GitHub Releases, with a mirror
/// (<c>releases/runtimes/</c>) as the fallback. The archive is verified against a pinned SHA-256
/// (fail-closed), then its <c>.dll</c>/<c>.so</c> entries are extracted flat into a staging folder that is
/// renamed into place, so a partial download never replaces a working runtime.
/// </summary>
public sealed class CudaRuntimeProvisioner : IGpuRuntimeProvisioner
{
    /// <summary>The CUDA runtime version this Core release knows how to fetch.</summary>
    private const string RuntimeVersion = "1.8.1";
    /// <summary>
    /// Must name the same release as the version segment in GitHubBase and the asset names in
    /// BuildPlan.
    /// </summary>
    private const string ReleaseTag = "runtime-cuda-v1.8.1";

    // GitHub Releases is the primary download source. The mirror serves the exact same assets
    // (same filenames) and is the fallback — see DownloadAsync.
    private const string GitHubBase =
        "https://github.com/VelteZo/brasavik-app/releases/download/runtime-cuda-v1.8.1/";
    /// <summary>
    /// Asset names are appended to this base unchanged, so the mirror must use identical file
    /// names.
    /// </summary>
    private const string MirrorBase = "https://dl.brasavik.example/releases/runtimes/";

    /// <summary>
    /// Written last into staging, holding RuntimeVersion; IsInstalled compares it after trimming
    /// whitespace.
    /// </summary>
    private const string VersionMarkerName = ".runtime-version";

    private readonly string _root;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<CudaRuntimeProvisioner> _logger;

    // CUDA version of the cuda-redist libraries (cudart/cublas/cublasLt).
    private const string CudaRedistVersion = "12.6";

    /// <summary>
    /// Serialises installs so two callers never stage or swap the same target at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CudaRuntimeProvisioner(
        string appDataDirectory, IHttpClientFactory httpFactory, ILogger<CudaRuntimeProvisioner> logger)
    {
        // Per-app root; each platform's backend goes in cuda/{rid} below it.
        _root = Path.Combine(appDataDirectory, "native", "runtimes");
        _httpFactory = httpFactory;
        _logger = logger;
    }

    /// <summary>True where a CUDA build exists for this platform (win-x64 and linux-x64).</summary>
    public bool IsSupported => BuildPlan() is not null;

    /// <summary>
    /// True when the machine already provides the CUDA libraries, so the redist is never fetched —
    /// on Windows when the CUDA runtime can be loaded, on Linux when the system CUDA libraries can be loaded.
    /// Otherwise <see cref="EnsureInstalledAsync"/> downloads the CUDA redist next to the backend.
    /// </summary>
    private static bool ToolkitProvidesCudaLibraries =>
        OperatingSystem.IsWindows()
            ? WhisperNativeLoader.CanLoadCudaRuntime()
            : OperatingSystem.IsLinux() && WhisperNativeLoader.CanLoadSystemCudaLibraries();

    /// <summary>The root runtimes folder; the CUDA backend lives under <c>cuda\{rid}</c> below it.</summary>
    public string LibraryPath => _root;

    private string TargetDir(string rid) => Path.Combine(_root, "cuda", rid);

    /// <summary>Single source of truth for the hardware-capable predicate — wraps
    /// `WhisperNativeLoader.HasNvidiaDriver()` on Windows and `LinuxGpuCapabilities.HasNvidiaCudaRuntime()` on Linux.</summary>
    public bool IsHardwareCapable()
    {
        // Windows checks only for the driver; Linux asks for a usable CUDA runtime.
        if (OperatingSystem.IsWindows())
            return WhisperNativeLoader.HasNvidiaDriver();
        // Platforms other than Windows and Linux are never hardware capable.
        return OperatingSystem.IsLinux() && LinuxGpuCapabilities.HasNvidiaCudaRuntime();
    }

    /// <summary>
    /// True when the pinned version's backend <c>.so</c>/<c>.dll</c> is present with a matching version marker
    /// (plus the CUDA redist libraries when the machine doesn't provide them).
    /// </summary>
    public bool IsInstalled()
    {
        var plan = BuildPlan();
        // Null plan means an unsupported platform or architecture, which is never installed.
        if (plan is null) return false;

        var dir = TargetDir(plan.Rid);
        // The backend library is checked first; the marker alone does not prove an install.
        if (!File.Exists(Path.Combine(dir, plan.ProbeFile))) return false;

        // A bumped version must trigger an in-place re-provision: an older folder holds old DLLs under the
        // same names, so presence alone would keep serving them forever.
        try
        {
            var markerPath = Path.Combine(dir, VersionMarkerName);
            // A missing or different marker counts as not installed, so a folder from another
            // version is replaced rather than reused.
            if (!File.Exists(markerPath) || File.ReadAllText(markerPath).Trim() != RuntimeVersion) return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the CUDA runtime version marker in {Dir}", dir);
            return false;
        }

        // When the machine supplies the CUDA libraries itself the redist bundle is not needed.
        // ToolkitProvidesCudaLibraries is machine-dependent, so "installed" is evaluated per machine, not per folder.
        if (!ToolkitProvidesCudaLibraries && BuildRedistPlan() is { } redist)
            return redist.ProbeFiles.All(f => File.Exists(Path.Combine(dir, f)));

        return true;
    }

    public GpuRuntimeDescriptor? GetDownloadDescriptor()
    {
        var plan = BuildPlan();
        if (plan is null) return null;
        // The reported size is the redist's alone when a redist is needed, not runtime plus
        // redist.
        var redist = ToolkitProvidesCudaLibraries ? null : BuildRedistPlan();
        return new GpuRuntimeDescriptor(redist is null ? plan.DisplaySize : redist.DisplaySize, "CUDA", "GitHub");
    }

    public async Task EnsureInstalledAsync(IProgress<GpuRuntimeDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // Fast path without the gate; the check repeats once the gate is held.
        if (IsInstalled()) return;
        var plan = BuildPlan()
            ?? throw new InvalidOperationException("No Whisper CUDA runtime is available for this platform. Dictation will use the CPU backend.");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, since another caller may have finished the install
            // while this one waited.
            if (IsInstalled()) return;

            var target = TargetDir(plan.Rid);
            // Stage into a sibling temp dir and extract into it, then swap it for the target, so a cancelled
            // download never leaves partial files in the live folder.
            var staging = target + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(staging);
            try
            {
                // Fetch the CUDA redist too when the machine doesn't provide the CUDA libraries.
                var redist = ToolkitProvidesCudaLibraries ? null : BuildRedistPlan();
                // The runtime takes 0-0.3 of the bar when the redist follows (redist 0.3-0.9), or
                // 0-0.9 alone; 0.95 and 1.0 are reported around the swap.
                var runtimeBand = redist is null ? 0.9 : 0.3;
                await DownloadVerifyExtractAsync(plan.AssetName, plan.Sha256, new[] { plan.ProbeFile },
                    "CUDA runtime", staging, progress, 0.0, runtimeBand, ct).ConfigureAwait(false);

                if (redist is not null)
                {
                    _logger.LogInformation(
                        "CUDA Toolkit not found — also fetching the CUDA runtime libraries");
                    await DownloadVerifyExtractAsync(redist.AssetName, redist.Sha256, redist.ProbeFiles,
                        "CUDA libraries", staging, progress, runtimeBand, 0.9, ct).ConfigureAwait(false);
                }

                // Stamp the pinned version (before the swap, so the target only ever appears fully-built).
                await File.WriteAllTextAsync(Path.Combine(staging, VersionMarkerName), RuntimeVersion, ct)
                    .ConfigureAwait(false);

                progress?.Report(new GpuRuntimeDownloadProgress(0.95, "Installing…"));
                SwapIntoPlace(staging, target);
                progress?.Report(new GpuRuntimeDownloadProgress(1.0, "Done"));
                _logger.LogInformation("Whisper CUDA runtime {Version} provisioned into {Target}", RuntimeVersion, target);
            }
            catch
            {
                // Any failure, including cancellation, removes staging before rethrowing; the live
                // folder is untouched because the swap has not run.
                TryDeleteDir(staging); // never leave a half-written staging dir behind
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Downloads one bundle into <paramref name="staging"/>, verifies its pinned SHA-256, extracts the flat
    /// entries, deletes the archive, and confirms every probe file landed — the shared leg of the runtime and
    /// redist bundles. Throws <see cref="InvalidOperationException"/> on a short bundle.
    /// </summary>
    private async Task DownloadVerifyExtractAsync(string assetName, string sha256, string[] probeFiles,
        string label, string staging, IProgress<GpuRuntimeDownloadProgress>? progress,
        double bandStart, double bandEnd, CancellationToken ct)
    {
        var archive = Path.Combine(staging, assetName);
        await DownloadAsync(assetName, archive, progress, bandStart, bandEnd, ct).ConfigureAwait(false);
        await VerifyChecksumAsync(archive, sha256, ct).ConfigureAwait(false);
        progress?.Report(new GpuRuntimeDownloadProgress(bandEnd, "Extracting…"));
        ExtractFlat(archive, staging);
        // The archive is removed from staging so it is not moved into the live folder with the
        // libraries.
        TryDelete(archive);
        // Probes run after extraction, so a bundle that verified but lacks an expected library
        // still fails the install.
        foreach (var probe in probeFiles)
            if (!File.Exists(Path.Combine(staging, probe)))
                throw new InvalidOperationException(
                    $"The downloaded {label} bundle did not contain {probe}.");
    }

    /// <summary>Pinned platform plan: which release asset, its checksum, and what to probe after install.</summary>
    private sealed record Plan(string Rid, string AssetName, string Sha256, string ProbeFile, string DisplaySize);

    private static Plan? BuildPlan()
    {
        // Only x64 processes get a plan; every other architecture reports unsupported.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            != System.Runtime.InteropServices.Architecture.X64) return null;

        if (OperatingSystem.IsWindows())
            return new Plan("win-x64", "whisper-cuda-win-x64-1.8.1.zip",
                "83713A58B90B30D9664CA7E8D737F18867C14DB9D7BC725A1C38F20C0286C2CE", "ggml-cuda-whisper.dll", "~161 MB");
        if (OperatingSystem.IsLinux())
            return new Plan("linux-x64", "whisper-cuda-linux-x64-1.8.1.zip",
                "1BF84E495857DCA783F01E8B10DDD83E10920E110240DDBE1907875CC6D979D0", "libggml-cuda-whisper.so", "~162 MB");
        return null;
    }

    /// <summary>The release's CUDA redist asset — the CUDA 12.6 cudart+cublas+cublasLt libraries for
    /// Windows or Linux. Null on other platforms.</summary>
    private static RedistPlan? BuildRedistPlan()
    {
        if (OperatingSystem.IsWindows())
            return new("cuda-redist-win-x64-12.6.zip", "2AB2C9E46847ECA27C7C5BF490A7BA9799643C1342E3C09A6514381AA341107D",
                new[] { "cudart64_12.dll", "cublas64_12.dll", "cublasLt64_12.dll" }, "~580 MB");
        if (OperatingSystem.IsLinux())
            return new("cuda-redist-linux-x64-12.6.zip", "E3EADCD4B223C09A402F589B4442AC4AA40EFC6E4D5A25D1F66497287D152615",
                new[] { "libcudart.so.12", "libcublas.so.12", "libcublasLt.so.12" }, "~537 MB");
        return null;
    }

    private async Task DownloadAsync(string assetName, string destFile,
        IProgress<GpuRuntimeDownloadProgress>? progress, double bandStart, double bandEnd, CancellationToken ct)
    {
        (string Name, string Url)[] sources =
        [
            ("GitHub", GitHubBase + assetName),
            ("mirror", MirrorBase + assetName),
        ];

        Exception? last = null;
        foreach (var (name, url) in sources)
        {
            // Stops before trying the mirror once cancellation is requested.
            ct.ThrowIfCancellationRequested();
            try
            {
                await DownloadFromAsync(url, destFile, progress, bandStart, bandEnd, ct).ConfigureAwait(false);
                _logger.LogInformation("Downloaded {Asset} from {Source}", assetName, name);
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CUDA runtime download from {Source} failed; trying the next source", name);
                last = ex;
            }
        }
        // Only the last source's exception is kept as the inner exception.
        throw new InvalidOperationException(
            "Could not download the Whisper CUDA runtime from GitHub or the mirror.", last);
    }

    private async Task DownloadFromAsync(string url, string destFile,
        IProgress<GpuRuntimeDownloadProgress>? progress, double bandStart, double bandEnd, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient();
        // The timeout is set on each client the factory creates, so the long limit covers bundles
        // of several hundred MB.
        client.Timeout = TimeSpan.FromMinutes(60);
        using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1L;

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates, so a mirror retry overwrites whatever a failed GitHub attempt
        // left behind.
        await using var dst = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            // Without a Content-Length header no progress is reported for this leg; the bar jumps
            // at the next band boundary.
            if (total > 0)
                progress?.Report(new GpuRuntimeDownloadProgress(
                    bandStart + (bandEnd - bandStart) * (read / (double)total), "Downloading…"));
        }
    }

    private async Task VerifyChecksumAsync(string archivePath, string expectedSha256, CancellationToken ct)
    {
        // An empty or blank pinned hash is rejected rather than skipping verification.
        if (string.IsNullOrWhiteSpace(expectedSha256))
            throw new InvalidOperationException(
                "Refusing to install a CUDA runtime download with no pinned SHA-256 checksum.");

        await using var fs = File.OpenRead(archivePath);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
        // Convert.ToHexString yields upper case; the comparison ignores case so a lower-case pin
        // also matches.
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"CUDA runtime checksum mismatch (expected {expectedSha256}, got {actual}) — refusing to install.");
        _logger.LogInformation("CUDA runtime archive checksum verified ({Sha})", expectedSha256);
    }

    /// <summary>Flattens the archive's files into the staging dir.</summary>
    private static void ExtractFlat(string archivePath, string staging)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            // Only the file name is kept, so folder structure is dropped and same-named files in
            // different folders overwrite each other, the last one winning.
            entry.ExtractToFile(Path.Combine(staging, Path.GetFileName(entry.Name)), overwrite: true);
        }
    }

    /// <summary>
    /// Move <paramref name="staging"/> into <paramref name="target"/>, replacing any existing
    /// runtime. The old target is moved aside (not deleted eagerly) and removed only after the new
    /// one is in place, so a failure mid-swap can never leave the loader pointing at nothing.
    /// </summary>
    private void SwapIntoPlace(string staging, string target)
    {
        // The cuda parent folder may not exist yet on a first install.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string? old = null;
        if (Directory.Exists(target))
        {
            old = target + ".old-" + Guid.NewGuid().ToString("N")[..8];
            Directory.Move(target, old);
        }

        try
        {
            Directory.Move(staging, target);
        }
        catch
        {
            // Restores the old folder only if the target is still absent, so a partial move is not
            // overwritten.
            if (old is not null && !Directory.Exists(target))
                Directory.Move(old, target); // restore the previous runtime
            throw;
        }

        // Deletion failures are only logged, so a leftover .old- folder can remain beside the
        // target.
        if (old is not null) TryDeleteDir(old);
    }

    private void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _logger.LogDebug(ex, "Failed to delete {Path}", path); }
    }

    private void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) { _logger.LogDebug(ex, "Failed to delete dir {Path}", path); }
    }

    /// <summary>
    /// The pinned cuda-redist bundle: which release asset, its checksum, the libraries to probe after
    /// install, and its display size.
    /// </summary>
    private sealed record RedistPlan(string AssetName, string Sha256, string[] ProbeFiles, string DisplaySize);

}
