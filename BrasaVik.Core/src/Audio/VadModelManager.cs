/*
 * Makes sure the VAD model file exists in the resolver's models directory. It first copies a
 * resource embedded in the assembly and only streams the file over HTTP when that resource is
 * absent. Both paths write to a ".tmp" file beside the target and move it into place only after
 * the copy finishes, so a partial file never sits at the model path that IsModelDownloaded checks.
 * Progress is reported as a fraction of the total bytes. On failure the temp file is deleted and
 * the exception is rethrown.
 */
using System.IO;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Manages the Silero VAD ONNX model for voice activity detection.
/// First tries to extract the model embedded in the assembly.
/// Falls back to downloading from GitHub if no embedded model (e.g. dev builds).
/// </summary>
public class VadModelManager : IVadModelManager
{
    private readonly ILogger<VadModelManager> _logger;
    private readonly IStoragePathResolver _resolver;

    private const string EmbeddedResourceName = "silero_vad.onnx";
    private const string FallbackDownloadUrl = "https://github.com/snakers4/silero-vad/raw/v6.2.1/src/silero_vad/data/silero_vad.onnx";

    private string ModelPath => Path.Combine(_resolver.ModelsDirectory, EmbeddedResourceName);
    /// <summary>
    /// Serves as the progress denominator when the HTTP response carries no Content-Length header.
    /// </summary>
    public long ModelSizeBytes => 2_327_524; // 2.3 MB

    public VadModelManager(IStoragePathResolver resolver, ILogger<VadModelManager> logger)
    {
        _logger = logger;
        _resolver = resolver;
        // Created up front so that File.Create on the temp path in either copy path cannot fail
        // because the directory is missing.
        Directory.CreateDirectory(resolver.ModelsDirectory);
    }

    public bool IsModelDownloaded() => File.Exists(ModelPath);

    public async Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // Existence alone counts as done; no size or content check is made, so any file at this
        // path skips both extraction and download.
        if (File.Exists(ModelPath))
        {
            _logger.LogInformation("Silero VAD model already exists at {Path}", ModelPath);
            return;
        }

        // 1. Try to extract from embedded resource (production builds)
        if (TryExtractEmbeddedModel(progress))
            return;

        // 2. Fall back to download from GitHub (dev builds without embedded model)
        _logger.LogInformation("Downloading Silero VAD model from {Url}", FallbackDownloadUrl);

        using var httpClient = new HttpClient();
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed in
        // chunks with progress rather than buffered whole.
        using var response = await httpClient.GetAsync(FallbackDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // For example, with no length header, 1,163,762 bytes read reports 1,163,762 / 2,327,524 =
        // 0.5.
        var totalBytes = response.Content.Headers.ContentLength ?? ModelSizeBytes;
        var tempPath = ModelPath + ".tmp";

        try
        {
            long bytesRead = 0;
            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                int read;

                while ((read = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    bytesRead += read;

                    progress?.Report((float)bytesRead / totalBytes);
                }
            }

            // Runs after the await using block has disposed both streams, so the temp file is
            // flushed and closed before it is moved.
            File.Move(tempPath, ModelPath, overwrite: true);
            _logger.LogInformation("Silero VAD model downloaded to {Path} ({Bytes} bytes)", ModelPath, bytesRead);
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception, including cancellation,
            // is the one rethrown.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    private bool TryExtractEmbeddedModel(IProgress<float>? progress)
    {
        // Looked up by the bare file name; a null result sends the caller on to the download path.
        using var stream = typeof(VadModelManager).Assembly.GetManifestResourceStream(EmbeddedResourceName);
        if (stream == null)
        {
            _logger.LogWarning("Embedded VAD model not found in assembly, will download");
            return false;
        }

        _logger.LogInformation("Extracting bundled Silero VAD model ({Bytes} bytes)", stream.Length);

        var tempPath = ModelPath + ".tmp";
        try
        {
            using (var fileStream = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                long bytesRead = 0;
                int read;

                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, read);
                    bytesRead += read;
                    progress?.Report((float)bytesRead / stream.Length);
                }
            }

            File.Move(tempPath, ModelPath, overwrite: true);
            _logger.LogInformation("Silero VAD model extracted to {Path}", ModelPath);
        }
        catch
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }

        // Reached only after a successful move; any copy exception propagates out of
        // DownloadModelAsync instead of falling back to download.
        return true;
    }
}
