/*
 * Makes sure the DeepFilterNet3 model archive exists under the models directory. It first tries to
 * copy it from a resource embedded in this assembly, and otherwise downloads it over HTTP. Both
 * paths stream into a ".tmp" file beside the target and move it into place only after the whole
 * file is written. So the final path, which IsModelDownloaded and GetModelPath check, only ever
 * holds a complete copy. Progress goes out as a fraction from 0 to 1.
 */
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Manages the DeepFilterNet3 ONNX model file.
/// Extracts the bundled model on first use, falls back to downloading it from GitHub
/// when no bundled copy is available.
/// Model file: DeepFilterNet3_onnx.tar.gz
/// </summary>
public class DeepFilterModelManager : IDeepFilterModelManager
{
    private readonly ILogger<DeepFilterModelManager> _logger;
    private readonly IStoragePathResolver _resolver;

    /// <summary>
    /// This name is both the logical resource name passed to GetManifestResourceStream and the file
    /// name on disk, so the two must match exactly.
    /// </summary>
    private const string EmbeddedResourceName = "DeepFilterNet3_onnx.tar.gz";
    private const string FallbackDownloadUrl =
        "https://github.com/Rikorose/DeepFilterNet/raw/main/models/DeepFilterNet3_onnx.tar.gz";

    private string ModelPath => Path.Combine(_resolver.ModelsDirectory, EmbeddedResourceName);

    /// <summary>
    /// This size is an estimate. It is only used as the progress divisor when the response has no
    /// Content-Length, so progress can pass 1.0 if the real file is larger.
    /// </summary>
    public long ModelSizeBytes => 7_700_000; // 7.7 MB

    public DeepFilterModelManager(IStoragePathResolver resolver, ILogger<DeepFilterModelManager> logger)
    {
        _logger = logger;
        _resolver = resolver;
        // Creating the directory here lets the later File.Create of the temp file succeed on first
        // run.
        Directory.CreateDirectory(resolver.ModelsDirectory);

        _logger.LogDebug("DeepFilterNet3 model path: {Path}", ModelPath);
    }

    public bool IsModelDownloaded() => File.Exists(ModelPath);

    /// <summary>
    /// A null result means no model is on disk; DeepFilterNetFilter.Initialize disables itself when
    /// it gets null.
    /// </summary>
    public string? GetModelPath() => File.Exists(ModelPath) ? ModelPath : null;

    public async Task DownloadModelAsync(
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An existing file ends the call at once, and no progress is reported.
        if (File.Exists(ModelPath))
        {
            _logger.LogInformation("DeepFilterNet3 model already exists at {Path}", ModelPath);
            return;
        }

        // The embedded copy wins over the network. Only a missing resource falls through to the
        // download; an exception during extraction propagates instead.
        if (TryExtractEmbeddedModel(progress))
            return;

        _logger.LogInformation("Downloading DeepFilterNet3 model from {Url}", FallbackDownloadUrl);

        using var httpClient = new HttpClient();
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed below
        // and progress can be reported during the transfer.
        using var response = await httpClient.GetAsync(FallbackDownloadUrl,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // For example, 3,850,000 bytes read of 7,700,000 reports 0.5.
        var totalBytes = response.Content.Headers.ContentLength ?? ModelSizeBytes;
        var tempPath = ModelPath + ".tmp";

        try
        {
            long bytesRead = 0;
            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var fileStream = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                int read;

                while ((read = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    bytesRead += read;

                    progress?.Report((float)bytesRead / totalBytes);
                }
            }

            // The overwrite flag lets the move replace a model file that appeared in the meantime.
            File.Move(tempPath, ModelPath, overwrite: true);

            _logger.LogInformation("DeepFilterNet3 model downloaded to {Path} ({Bytes} bytes)", ModelPath, bytesRead);
        }
        catch
        {
            // On any failure, cancellation included, the partial temp file is removed and the
            // exception is rethrown; the final model path is never touched.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Attempt to extract the model from the embedded assembly resource.
    /// Returns true if extraction succeeded, false if the resource was not found.
    /// </summary>
    public bool TryExtractEmbeddedModel(IProgress<float>? progress)
    {
        var assembly = typeof(DeepFilterModelManager).Assembly;

        // A null stream means the resource is not embedded; returning false tells
        // DownloadModelAsync to download instead.
        using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName);
        if (stream is null)
        {
            _logger.LogWarning("Embedded DeepFilterNet3 model not found in assembly, will download");
            return false;
        }

        _logger.LogInformation("Extracting bundled DeepFilterNet3 model ({Bytes} bytes)", stream.Length);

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
                    // The Length check keeps the progress division from dividing by zero for an
                    // empty resource.
                    if (progress is not null && stream.Length > 0)
                        progress.Report((float)bytesRead / stream.Length);
                }
            }

            File.Move(tempPath, ModelPath, overwrite: true);

            _logger.LogInformation("DeepFilterNet3 model extracted to {Path}", ModelPath);
            return true;
        }
        catch
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
