/*
 * Downloads, unpacks and locates two speech-model folders under a caller-given models directory.
 * Both download methods share one single-slot semaphore and return early when the target folder
 * already holds more than five files. Otherwise they stream the archive to a temporary zip,
 * reporting progress up to 0.9, then extract it and report 1. A download failure deletes the zip,
 * and an extraction failure also removes the model folder; both rethrow as
 * InvalidOperationException, while cancellation exceptions pass through unwrapped.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Manages Vosk model lifecycle: download, extract, and path resolution.
/// Uses vosk-model-small-en-us (~42MB).
/// </summary>
public sealed class VoskModelManager
{
    /// <summary>
    /// The installed check looks for this folder inside the models directory, so it finds the
    /// extracted files only if the archive's top-level folder has exactly this name.
    /// </summary>
    public const string ModelDirName = "vosk-model-small-en-us-0.15";
    private const string ModelUrl = "https://alphacephei.com/vosk/models/vosk-model-small-en-us-0.15.zip";
    /// <summary>
    /// Used as the progress denominator when the response has no Content-Length, and logged in
    /// whole megabytes through integer division (42).
    /// </summary>
    private const long ExpectedSizeBytes = 42_000_000;

    public const string LargeModelDirName = "vosk-model-en-us-0.22-lgraph";
    private const string LargeModelUrl = "https://alphacephei.com/vosk/models/vosk-model-en-us-0.22-lgraph.zip";
    /// <summary>
    /// Plays the same fallback and logging role for the large archive as ExpectedSizeBytes does for
    /// the small one.
    /// </summary>
    private const long LargeModelExpectedSize = 128_000_000;

    private readonly string _modelsDirectory;
    private readonly ILogger<VoskModelManager>? _logger;
    /// <summary>
    /// A single semaphore serves both models, so a small and a large download never run at once,
    /// and a second caller for the same model waits here instead of writing the same zip
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);

    public VoskModelManager(string modelsDirectory, ILogger<VoskModelManager>? logger = null)
    {
        _modelsDirectory = modelsDirectory;
        _logger = logger;
    }

    /// <summary>Path where the Vosk model should be located.</summary>
    public string ModelPath => Path.Combine(_modelsDirectory, ModelDirName);

    /// <summary>Check if the Vosk model files are installed.</summary>
    public bool IsModelDownloaded()
    {
        // A folder with five or fewer files anywhere in its tree counts as missing, so a nearly
        // empty leftover folder triggers a fresh download.
        if (!Directory.Exists(ModelPath))
            return false;

        // Model has many files; require more than a handful
        return Directory.GetFiles(ModelPath, "*", SearchOption.AllDirectories).Length > 5;
    }

    /// <summary>Approximate size of the Vosk model download.</summary>
    public long ModelSizeBytes => ExpectedSizeBytes;

    /// <summary>Path where the large Vosk model should be located.</summary>
    public string LargeModelPath => Path.Combine(_modelsDirectory, LargeModelDirName);

    /// <summary>Check if the large Vosk model files are installed.</summary>
    public bool IsLargeModelDownloaded()
    {
        if (!Directory.Exists(LargeModelPath))
            return false;
        return Directory.GetFiles(LargeModelPath, "*", SearchOption.AllDirectories).Length > 5;
    }

    /// <summary>Download and extract the large Vosk model (~128MB, higher accuracy).</summary>
    public async Task DownloadLargeModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // If the token is already cancelled, this throws before the try, so the finally never
        // releases a slot that was not taken.
        await _downloadLock.WaitAsync(cancellationToken);
        try
        {
            // The check runs inside the lock, so a caller that waited behind a finished download
            // returns here instead of downloading again.
            if (IsLargeModelDownloaded())
            {
                _logger?.LogDebug("Vosk large model already exists at {Path}", LargeModelPath);
                progress?.Report(1f);
                return;
            }

            Directory.CreateDirectory(_modelsDirectory);
            // The fixed name differs from the small model's zip, and FileMode.Create below
            // truncates any leftover file with this name.
            var zipPath = Path.Combine(_modelsDirectory, "vosk-large-model-download.zip");

            try
            {
                _logger?.LogInformation("Downloading Vosk large model from {Url} (~{Size}MB)", LargeModelUrl, LargeModelExpectedSize / 1_000_000);

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(15);

                // ResponseHeadersRead returns once headers arrive, letting the body be copied to
                // disk in 8 KB chunks instead of buffered whole in memory.
                using var response = await httpClient.GetAsync(LargeModelUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // For example, with no Content-Length the total is 128,000,000, so after
                // 64,000,000 bytes the progress reported below is 0.5 × 0.9 = 0.45.
                var totalBytes = response.Content.Headers.ContentLength ?? LargeModelExpectedSize;
                await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192);

                var buffer = new byte[8192];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalRead += bytesRead;
                    // Scaling by 0.9 leaves the last tenth for extraction, which reports 1 only
                    // after the zip is unpacked.
                    progress?.Report((float)totalRead / totalBytes * 0.9f);
                }

                _logger?.LogInformation("Large model download complete ({Bytes} bytes), extracting...", totalRead);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cleanup is best effort: the empty catch keeps a failed delete from replacing the
                // original exception that is wrapped below.
                try { File.Delete(zipPath); } catch { }
                _logger?.LogError(ex, "Failed to download Vosk large model");
                throw new InvalidOperationException("Failed to download the enhanced wake word model. Please check your internet connection and try again.", ex);
            }

            try
            {
                // The archive is unpacked into the models directory itself, and overwriting lets
                // files left by an earlier failed attempt be replaced instead of raising an
                // IOException.
                ZipFile.ExtractToDirectory(zipPath, _modelsDirectory, overwriteFiles: true);
                // The zip is removed only after a successful extraction; a failure here is handled
                // by the catch below.
                File.Delete(zipPath);
                progress?.Report(1f);
                _logger?.LogInformation("Vosk large model extracted to {Path}", LargeModelPath);
            }
            catch (Exception ex)
            {
                try { File.Delete(zipPath); } catch { }
                // Deleting the partial folder keeps IsLargeModelDownloaded from counting a
                // half-extracted tree of more than five files as installed.
                try { if (Directory.Exists(LargeModelPath)) Directory.Delete(LargeModelPath, true); } catch { }
                _logger?.LogError(ex, "Failed to extract Vosk large model");
                throw new InvalidOperationException("Failed to extract the enhanced wake word model.", ex);
            }
        }
        finally
        {
            // Runs on the early return, on success and on every wrapped or cancellation exception,
            // so the shared semaphore is always freed once it has been acquired.
            _downloadLock.Release();
        }
    }

    /// <summary>Download and extract the Vosk model.</summary>
    public async Task DownloadAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // Follows the same lock, check, stream, extract and cleanup sequence as
        // DownloadLargeModelAsync, with its own zip name, URL and a ten-minute client timeout.
        await _downloadLock.WaitAsync(cancellationToken);
        try
        {
            if (IsModelDownloaded())
            {
                _logger?.LogDebug("Vosk model already exists at {Path}", ModelPath);
                progress?.Report(1f);
                return;
            }

            Directory.CreateDirectory(_modelsDirectory);
            var zipPath = Path.Combine(_modelsDirectory, "vosk-model-download.zip");

            try
            {
                _logger?.LogInformation("Downloading Vosk model from {Url} (~{Size}MB)", ModelUrl, ExpectedSizeBytes / 1_000_000);

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(10);

                using var response = await httpClient.GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength ?? ExpectedSizeBytes;
                await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192);

                var buffer = new byte[8192];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalRead += bytesRead;
                    // Progress reaches at most 0.9 here, assuming the stream length matches the
                    // total, and the jump to 1 comes only after extraction.
                    progress?.Report((float)totalRead / totalBytes * 0.9f);
                }

                _logger?.LogInformation("Download complete ({Bytes} bytes), extracting...", totalRead);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                try { File.Delete(zipPath); } catch { }
                _logger?.LogError(ex, "Failed to download Vosk model");
                throw new InvalidOperationException("Failed to download the wake word model. Please check your internet connection and try again.", ex);
            }

            try
            {
                ZipFile.ExtractToDirectory(zipPath, _modelsDirectory, overwriteFiles: true);
                File.Delete(zipPath);
                progress?.Report(1f);
                _logger?.LogInformation("Vosk model extracted to {Path}", ModelPath);
            }
            catch (Exception ex)
            {
                try { File.Delete(zipPath); } catch { }
                // Without this delete, a partly extracted folder with more than five files would
                // make IsModelDownloaded return true and skip any retry.
                try { if (Directory.Exists(ModelPath)) Directory.Delete(ModelPath, true); } catch { }
                _logger?.LogError(ex, "Failed to extract Vosk model");
                throw new InvalidOperationException("Failed to extract the wake word model.", ex);
            }
        }
        finally
        {
            // Releasing here lets a waiting small-model or large-model download proceed.
            _downloadLock.Release();
        }
    }
}
