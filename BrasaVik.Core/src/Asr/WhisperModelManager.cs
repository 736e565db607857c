using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Downloads, caches, and resolves GGML model files from Hugging Face.
/// Models are stored under the directory supplied by <see cref="IStoragePathResolver"/>.
/// </summary>
public class WhisperModelManager : IWhisperModelManager
{
    private readonly ILogger<WhisperModelManager> _logger;
    private readonly IStoragePathResolver _resolver;
    private readonly HttpClient _httpClient;

    private const string HuggingFaceBaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    /// <summary>
    /// Returns the directory where model files live. Resolved through
    /// <see cref="IStoragePathResolver"/> so callers see one source of truth.
    /// </summary>
    private string ModelsDirectory => _resolver.ModelsDirectory;

    /// <summary>
    /// Authoritative definition of which Whisper models are free and which are Pro-only.
    /// </summary>
    public static bool IsFreeTierModel(WhisperModelSize size) => FreeModelIds.Contains(size.ToString());

    // Hand-tuned relative speed and accuracy scores (1-10 scale, higher is better)
    private static readonly Dictionary<WhisperModelSize, (string FileName, long ApproxSizeBytes, string Description, int SpeedScore, int AccuracyScore)> ModelInfo = new()
    {
        [WhisperModelSize.Small]           = ("ggml-small.bin",                466_000_000L,    "Small (244M)",                                  10, 4),
        [WhisperModelSize.Medium]          = ("ggml-medium.bin",               1_530_000_000L,  "Medium (769M)",                                  6,  6),
        [WhisperModelSize.LargeV3]         = ("ggml-large-v3.bin",             3_090_000_000L,  "Large V3 (1.55B)",                               2,  10),
        [WhisperModelSize.LargeV3Turbo]    = ("ggml-large-v3-turbo.bin",       1_620_000_000L,  "Large V3 Turbo (809M) — Recommended",            7,  9),
        [WhisperModelSize.LargeV3TurboQ5]  = ("ggml-large-v3-turbo-q5_0.bin",  574_000_000L,   "Large V3 Turbo Q5 (quantized, smallest)",        9,  7),
        [WhisperModelSize.LargeV3TurboQ8]  = ("ggml-large-v3-turbo-q8_0.bin",  874_000_000L,   "Large V3 Turbo Q8 (quantized, balanced)",         8,  8),
    };

    // Free-tier whisper models.
    // Every model not listed here is Pro-only by default.
    private static readonly HashSet<string> FreeModelIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "small"
    };

    public WhisperModelManager(IStoragePathResolver resolver, ILogger<WhisperModelManager> logger)
    {
        _logger = logger;
        _resolver = resolver;
        _httpClient = new HttpClient();
        // The directory is created up front so that enumeration and existence checks never run
        // against a missing path. Downloads create it again in case it was removed since.
        Directory.CreateDirectory(ModelsDirectory);
    }

    /// <summary>
    /// Returns metadata about all available Whisper models.
    /// </summary>
    public Task<IReadOnlyList<AsrModelInfo>> GetAvailableModelsAsync()
    {
        var models = ModelInfo.Select(kvp =>
        {
            var localPath = Path.Combine(ModelsDirectory, kvp.Value.FileName);
            var isDownloaded = File.Exists(localPath);
            // Ids are the lowercased enum names, such as "largev3turboq5". FreeModelIds compares
            // case-insensitively, so this lookup and IsFreeTierModel's unlowered ToString() both
            // match "small".
            var id = kvp.Key.ToString().ToLowerInvariant();

            return new AsrModelInfo(
                Id: id,
                DisplayName: kvp.Value.Description,
                Engine: "whisper",
                FileName: kvp.Value.FileName,
                SizeBytes: kvp.Value.ApproxSizeBytes,
                Description: kvp.Value.Description,
                IsDownloaded: isDownloaded,
                LocalPath: isDownloaded ? localPath : null,
                Speed: kvp.Value.SpeedScore,
                Accuracy: kvp.Value.AccuracyScore,
                HuggingFaceRepo: "ggerganov/whisper.cpp",
                HuggingFacePath: kvp.Value.FileName,
                LanguageSupport: "99+ languages",
                Tier: FreeModelIds.Contains(id) ? "free" : null);
        }).ToList();

        return Task.FromResult<IReadOnlyList<AsrModelInfo>>(models);
    }

    /// <summary>
    /// Downloads a model from Hugging Face, reporting progress as a fraction (0f–1f).
    /// If the model already exists locally, returns its path immediately.
    /// </summary>
    public async Task<string> DownloadModelAsync(
        WhisperModelSize size,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only sizes present in ModelInfo can be downloaded. The lookup methods below return null
        // or do nothing for unknown sizes instead of throwing.
        if (!ModelInfo.TryGetValue(size, out var info))
        {
            throw new ArgumentException($"Unknown model size: {size}", nameof(size));
        }

        var localPath = Path.Combine(ModelsDirectory, info.FileName);

        // If already cached, skip download
        if (File.Exists(localPath))
        {
            _logger.LogInformation("Model {Size} already exists at {Path}", size, localPath);
            return localPath;
        }

        var url = $"{HuggingFaceBaseUrl}/{info.FileName}";
        _logger.LogInformation("Downloading Whisper model {Size} from {Url}", size, url);

        // Ensure the directory exists
        Directory.CreateDirectory(ModelsDirectory);

        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // When the server sends no Content-Length, the table's approximate size becomes the
        // denominator. For example, 233,000,000 bytes read of Small's 466,000,000 reports 0.5.
        var totalBytes = response.Content.Headers.ContentLength ?? info.ApproxSizeBytes;
        var tempPath = localPath + ".tmp";

        try
        {
            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // File.Create truncates any .tmp left by an earlier failed run, so stale bytes never
            // get mixed into a new download.
            await using var fileStream = File.Create(tempPath);

            var buffer = new byte[81920]; // 80 KB buffer
            long bytesRead = 0;
            int read;

            while ((read = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                bytesRead += read;
                progress?.Report((float)bytesRead / totalBytes);
            }

            // Rename temp file to final path only on successful completion
            File.Move(tempPath, localPath, overwrite: true);
        }
        catch
        {
            // Clean up partial download on failure
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // Best effort cleanup — don't mask the original exception
            }

            // A bare throw rethrows the original exception, including cancellation, with its stack
            // intact, after the temp file is cleaned up.
            throw;
        }

        _logger.LogInformation("Model {Size} downloaded successfully to {Path}", size, localPath);
        return localPath;
    }

    /// <summary>
    /// Returns the local file path for a model if it has been downloaded, otherwise null.
    /// </summary>
    public Task<string?> GetLocalModelPathAsync(WhisperModelSize size)
    {
        if (!ModelInfo.TryGetValue(size, out var info))
        {
            return Task.FromResult<string?>(null);
        }

        var localPath = Path.Combine(ModelsDirectory, info.FileName);

        return Task.FromResult(File.Exists(localPath) ? localPath : null);
    }

    /// <summary>
    /// Deletes a model from the local cache.
    /// Also removes the CoreML encoder bundle if it was installed for this model size.
    /// </summary>
    public Task DeleteModelAsync(WhisperModelSize size)
    {
        if (!ModelInfo.TryGetValue(size, out var info))
        {
            return Task.CompletedTask;
        }

        var localPath = Path.Combine(ModelsDirectory, info.FileName);

        if (File.Exists(localPath))
        {
            File.Delete(localPath);
            _logger.LogInformation("Model {Size} deleted from {Path}", size, localPath);
        }

        // Also remove the CoreML encoder dir if it was installed for this model,
        // and no other installed model shares the same encoder (quantized variants share an encoder).
        var encoderName = DeriveCoreMLEncoderName(info.FileName);
        // This only counts other models whose bin is still on disk. The Q5, Q8 and plain Turbo
        // entries all map to "ggml-large-v3-turbo-encoder.mlmodelc", so deleting one of them keeps
        // the bundle while another remains.
        var encoderShared = ModelInfo
            .Where(kvp => kvp.Key != size)
            .Any(kvp =>
            {
                var otherPath = Path.Combine(ModelsDirectory, kvp.Value.FileName);
                return File.Exists(otherPath) && DeriveCoreMLEncoderName(kvp.Value.FileName) == encoderName;
            });
        if (!encoderShared)
        {
            SafeDeleteDirectory(Path.Combine(ModelsDirectory, encoderName));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Derives the CoreML encoder bundle directory name from a model bin path.
    /// e.g. "/path/ggml-base.en-q5_0.bin" → "ggml-base.en-encoder.mlmodelc"
    /// </summary>
    internal static string DeriveCoreMLEncoderName(string modelBinPathOrName)
    {
        var fileName = Path.GetFileName(modelBinPathOrName);
        // strip extension
        var dotIdx = fileName.LastIndexOf('.');
        if (dotIdx >= 0) fileName = fileName[..dotIdx];
        // strip quantization tag like -q5_0, -q8_0
        var qIdx = fileName.LastIndexOf('-');
        if (qIdx >= 0)
        {
            var tag = fileName[qIdx..];
            // The tag slice still holds the leading '-', so a quantization tag looks like "-q5_0":
            // length 5, 'q' at index 1 and '_' at index 3. For example,
            // "ggml-large-v3-turbo-q5_0.bin" becomes "ggml-large-v3-turbo-encoder.mlmodelc".
            // "ggml-large-v3.bin" has the tag "-v3", which is kept, so it becomes
            // "ggml-large-v3-encoder.mlmodelc".
            if (tag.Length == 5 && tag[1] == 'q' && tag[3] == '_')
                fileName = fileName[..qIdx];
        }
        return fileName + "-encoder.mlmodelc";
    }

    // ── CoreML encoder helpers ────────────────────────────────────────────────

    // Keyed by WhisperModelSize (mirrors ModelInfo pattern).
    private static readonly Dictionary<WhisperModelSize, long> CoreMLEncoderSizeBytes = new()
    {
        [WhisperModelSize.Small]          = 163_000_000L,
        [WhisperModelSize.Medium]         = 568_000_000L,
        [WhisperModelSize.LargeV3]        = 1_176_000_000L,
        [WhisperModelSize.LargeV3Turbo]   = 1_173_000_000L,
        [WhisperModelSize.LargeV3TurboQ5] = 1_173_000_000L,
        [WhisperModelSize.LargeV3TurboQ8] = 1_173_000_000L,
    };

    private static readonly SemaphoreSlim CoreMLEncoderGate = new(1, 1);

    /// <summary>
    /// If the model bin is a ggml-*.bin file on macOS, download and extract the
    /// matching CoreML encoder bundle next to it. Whisper.net picks it up automatically.
    /// No-ops on non-macOS platforms or for non-ggml bins (test fixtures).
    /// </summary>
    public async Task EnsureCoreMLEncoderAsync(
        string modelBinPath,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        var binName = Path.GetFileName(modelBinPath);
        // Only the file name matters here; the bin itself does not have to exist. This is why
        // DownloadCoreMLEncoderAsync can fetch an encoder before the model is downloaded.
        if (!binName.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase))
            return; // not a real ggml model — skip (test fixtures, tdrz, etc.)

        var encoderName = DeriveCoreMLEncoderName(binName);
        var targetDir = Path.Combine(ModelsDirectory, encoderName);

        // Already done — populated directory wins
        if (IsPopulatedDirectory(targetDir))
        {
            // Progress still reports completion, so a progress display finishes even when nothing
            // was downloaded.
            progress?.Report(1f);
            return;
        }

        // Serialise concurrent downloads so users don't kick off parallel downloads
        await CoreMLEncoderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check inside the semaphore before touching the network
            if (IsPopulatedDirectory(targetDir))
            {
                progress?.Report(1f);
                return;
            }

            // Encoder archives come from the same hub path as the model bins, named after the
            // bundle with ".zip" added.
            var url = $"{HuggingFaceBaseUrl}/{encoderName}.zip";
            var zipTemp = Path.Combine(ModelsDirectory, encoderName + ".zip.tmp");
            var stagingDir = Path.Combine(ModelsDirectory, encoderName + ".staging.tmp");

            try
            {
                Directory.CreateDirectory(ModelsDirectory);
                // This clears leftovers from an earlier interrupted run, so the extraction and the
                // move start from an empty staging area.
                SafeDeleteFile(zipTemp);
                SafeDeleteDirectory(stagingDir);

                _logger.LogInformation(
                    "Downloading CoreML encoder {Encoder} for Apple Neural Engine acceleration from {Url}",
                    encoderName, url);

                using var response = await _httpClient
                    .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // Zero means the length is unknown. The check before reporting keeps progress from
                // being computed as a division by zero.
                var totalBytes = response.Content.Headers.ContentLength ?? 0L;
                await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var fileStream = File.Create(zipTemp))
                {
                    var buffer = new byte[81920];
                    long bytesRead = 0;
                    int read;
                    while ((read = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        bytesRead += read;
                        if (totalBytes > 0)
                            progress?.Report((float)bytesRead / totalBytes);
                    }
                }

                // Extract into an isolated staging dir first — never touch the model bin dir's
                // contents before we know the extraction succeeded.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipTemp, stagingDir, overwriteFiles: true);

                // The zip may contain the .mlmodelc at its root OR inside a wrapper folder.
                // Handle both.
                var directPath = Path.Combine(stagingDir, encoderName);
                string extractedDir;
                if (Directory.Exists(directPath))
                {
                    extractedDir = directPath;
                }
                else
                {
                    // When the archive wraps the bundle in a folder, the first *.mlmodelc found
                    // anywhere under staging is used. Enumeration order is not defined, so the
                    // archive is expected to hold only one.
                    extractedDir = Directory
                        .EnumerateDirectories(stagingDir, "*.mlmodelc", SearchOption.AllDirectories)
                        .FirstOrDefault()
                        ?? throw new InvalidOperationException(
                            $"No .mlmodelc directory found in CoreML encoder archive for {encoderName}");
                }

                // Install only after extraction has fully succeeded
                SafeDeleteDirectory(targetDir);
                Directory.Move(extractedDir, targetDir);

                _logger.LogInformation(
                    "CoreML encoder installed at {Dir} — Whisper encoder will run on the Apple Neural Engine",
                    targetDir);

                progress?.Report(1f);
            }
            finally
            {
                // The temp zip and staging folder are removed on success and on failure alike.
                // After a successful move, the staging folder holds only the wrapper, if there was
                // one.
                SafeDeleteFile(zipTemp);
                SafeDeleteDirectory(stagingDir);
            }
        }
        catch (OperationCanceledException)
        {
            throw; // propagate cancellation without swallowing
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to install CoreML encoder for {Bin}; continuing without ANE acceleration",
                binName);
            // Swallow — CPU-only mode is still functional
        }
        finally
        {
            // Every path inside the try, including the early return after the re-check, passes
            // through here. This means the single slot is always handed back.
            CoreMLEncoderGate.Release();
        }
    }

    /// <inheritdoc />
    public bool IsCoreMLSupported => OperatingSystem.IsMacOS();

    /// <inheritdoc />
    public bool IsCoreMLEncoderAvailable(WhisperModelSize size) =>
        OperatingSystem.IsMacOS() && ModelInfo.ContainsKey(size);

    /// <inheritdoc />
    public bool IsCoreMLEncoderDownloaded(WhisperModelSize size)
    {
        if (!OperatingSystem.IsMacOS() || !ModelInfo.TryGetValue(size, out var info))
            return false;
        var encoderName = DeriveCoreMLEncoderName(info.FileName);
        var dir = Path.Combine(ModelsDirectory, encoderName);
        return IsPopulatedDirectory(dir);
    }

    /// <inheritdoc />
    public long GetCoreMLEncoderSizeBytes(WhisperModelSize size) =>
        CoreMLEncoderSizeBytes.TryGetValue(size, out var b) ? b : 0L;

    /// <inheritdoc />
    public Task DownloadCoreMLEncoderAsync(
        WhisperModelSize size, IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // Unknown sizes do nothing. The macOS and ggml-prefix checks happen inside
        // EnsureCoreMLEncoderAsync.
        if (!ModelInfo.TryGetValue(size, out var info))
            return Task.CompletedTask;
        var binPath = Path.Combine(ModelsDirectory, info.FileName);
        return EnsureCoreMLEncoderAsync(binPath, progress, cancellationToken);
    }

    /// <inheritdoc />
    public Task DeleteCoreMLEncoderAsync(WhisperModelSize size)
    {
        // Off macOS this returns without touching the disk. DeleteModelAsync, by contrast, removes
        // the bundle on every platform.
        if (!OperatingSystem.IsMacOS() || !ModelInfo.TryGetValue(size, out var info))
            return Task.CompletedTask;
        var encoderName = DeriveCoreMLEncoderName(info.FileName);

        // Delete the encoder dir unless another *installed* model shares it.
        // Quantized variants (q5_0 / q8_0) share an encoder with their parent
        // because they only differ in weight precision, not encoder structure.
        var encoderShared = ModelInfo
            .Where(kvp => kvp.Key != size)
            .Any(kvp =>
            {
                var otherPath = Path.Combine(ModelsDirectory, kvp.Value.FileName);
                return File.Exists(otherPath) && DeriveCoreMLEncoderName(kvp.Value.FileName) == encoderName;
            });

        if (!encoderShared)
            SafeDeleteDirectory(Path.Combine(ModelsDirectory, encoderName));

        return Task.CompletedTask;
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static bool IsPopulatedDirectory(string dir) =>
        Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any();

    private static void SafeDeleteFile(string path)
    {
        // Failures are ignored so that cleanup never replaces the exception or result of the
        // caller.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    private static void SafeDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { /* best effort */ }
    }
}
