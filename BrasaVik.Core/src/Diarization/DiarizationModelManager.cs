/*
 * Downloads and locates the two ONNX models used for speaker diarization: a segmentation model
 * packed inside a compressed tar archive and an embedding model fetched as a plain file. Both end
 * up in a "diarization" folder under the resolver's models directory. A model counts as present
 * only when its final file path exists, so every download first writes to a temporary path and
 * moves the file into place at the end. DownloadModelAsync serializes work through a process-wide
 * gate and skips any model already on disk. It reports progress as a 0..1 fraction weighted by
 * each item's expected byte size.
 */
using SharpCompress.Readers;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diarization;

public sealed class DiarizationModelManager : IDiarizationModelManager
{
    private const string SegmentationArchiveUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-segmentation-models/sherpa-onnx-pyannote-segmentation-3-0.tar.bz2";
    private const string EmbeddingModelUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/3dspeaker_speech_eres2net_base_sv_zh-cn_3dspeaker_16k.onnx";
    /// <summary>
    /// Expected byte sizes of the archive and the embedding file. They only weight progress
    /// reporting and are never compared with what the server actually sends.
    /// </summary>
    private const long SegmentationArchiveSizeBytes = 6958444L;
    private const long EmbeddingModelSizeBytes = 39593761L;
    /// <summary>
    /// Size in bytes of the buffer reused for every read and write in DownloadFileAsync.
    /// </summary>
    private const int CopyBufferSize = 81920;

    /// <summary>
    /// Static, so it serializes downloads across every instance in the process, not just within
    /// this one.
    /// </summary>
    private static readonly SemaphoreSlim DownloadGate = new(1, 1);

    private readonly IStoragePathResolver _resolver;
    private readonly ILogger<DiarizationModelManager> _logger;

    public DiarizationModelManager(
        IStoragePathResolver resolver,
        ILogger<DiarizationModelManager> logger)
    {
        _resolver = resolver;
        _logger = logger;
        // Creates the models root at construction; the diarization subfolder is created only when
        // a download starts.
        Directory.CreateDirectory(_resolver.ModelsDirectory);
    }

    private string DiarizationDir => Path.Combine(_resolver.ModelsDirectory, "diarization");
    private string SegmentationPath => Path.Combine(DiarizationDir, "segmentation.onnx");
    private string EmbeddingPath => Path.Combine(DiarizationDir, "embedding.onnx");

    /// <summary>
    /// Denominator for every progress fraction: 6958444 + 39593761 = 46552205 bytes.
    /// </summary>
    public long ModelSizeBytes => SegmentationArchiveSizeBytes + EmbeddingModelSizeBytes;

    /// <summary>
    /// Returns null instead of a path when the file is absent, and callers treat null as "not
    /// downloaded".
    /// </summary>
    public string? GetSegmentationModelPath() => File.Exists(SegmentationPath) ? SegmentationPath : null;

    public string? GetEmbeddingModelPath() => File.Exists(EmbeddingPath) ? EmbeddingPath : null;

    public bool IsModelDownloaded() => GetSegmentationModelPath() is not null && GetEmbeddingModelPath() is not null;

    public async Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // WaitAsync sits outside the try, so a cancellation while waiting throws without taking
        // the gate and never reaches the Release in finally.
        await DownloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await DownloadModelCoreAsync(progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DownloadGate.Release();
        }
    }

    private async Task DownloadModelCoreAsync(IProgress<float>? progress, CancellationToken cancellationToken)
    {
        // Existence is checked only after the gate is held, so a caller that waited behind another
        // download finds the files present and returns at once.
        Directory.CreateDirectory(DiarizationDir);
        var segmentationExists = File.Exists(SegmentationPath);
        var embeddingExists = File.Exists(EmbeddingPath);

        if (segmentationExists && embeddingExists)
        {
            progress?.Report(1.0f);
            _logger.LogInformation("Speaker diarization models already exist under {Directory}", DiarizationDir);
            return;
        }

        // Models already on disk count as finished bytes; with only the segmentation file present,
        // the first report is 6958444 / 46552205 ≈ 0.15.
        var completedBytes = 0L;
        if (segmentationExists)
        {
            completedBytes += SegmentationArchiveSizeBytes;
        }
        if (embeddingExists)
        {
            completedBytes += EmbeddingModelSizeBytes;
        }
        progress?.Report(completedBytes / (float)ModelSizeBytes);

        if (!segmentationExists)
        {
            _logger.LogInformation("Downloading sherpa-onnx speaker segmentation model from {Url}", SegmentationArchiveUrl);
            await DownloadSegmentationArchiveAsync(
                    CreateProgressReporter(progress, completedBytes, SegmentationArchiveSizeBytes),
                    cancellationToken)
                .ConfigureAwait(false);
            // After each step completes, progress snaps to the step's full constant size, because
            // the bytes actually received may differ from that constant.
            completedBytes += SegmentationArchiveSizeBytes;
            progress?.Report(completedBytes / (float)ModelSizeBytes);
        }

        if (!embeddingExists)
        {
            _logger.LogInformation("Downloading sherpa-onnx speaker embedding model from {Url}", EmbeddingModelUrl);
            await DownloadFileAsync(
                    EmbeddingModelUrl,
                    EmbeddingPath,
                    CreateProgressReporter(progress, completedBytes, EmbeddingModelSizeBytes),
                    cancellationToken)
                .ConfigureAwait(false);
            completedBytes += EmbeddingModelSizeBytes;
            progress?.Report(completedBytes / (float)ModelSizeBytes);
        }

        progress?.Report(1.0f);
    }

    /// <summary>
    /// Turns a step's cumulative byte count into an overall fraction, starting from baseBytes.
    /// Math.Min caps each step at its own share: in the embedding step with base 6958444, receiving
    /// 20000000 bytes reports 26958444 / 46552205 ≈ 0.58. Returns null when the caller passed no
    /// progress.
    /// </summary>
    private IProgress<long>? CreateProgressReporter(IProgress<float>? progress, long baseBytes, long stepBytes)
    {
        if (progress is null)
        {
            return null;
        }

        return new Progress<long>(downloadedBytes =>
        {
            var completedBytes = baseBytes + Math.Min(downloadedBytes, stepBytes);
            progress.Report(completedBytes / (float)ModelSizeBytes);
        });
    }

    private async Task DownloadSegmentationArchiveAsync(IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // Two temporaries are used: the downloaded archive and the extracted model.
        // DownloadFileAsync also stages the archive under its own ".download" name before moving
        // it to archiveTempPath.
        var archiveTempPath = Path.Combine(DiarizationDir, "segmentation.onnx.archive.tmp");
        var modelTempPath = SegmentationPath + ".tmp";

        try
        {
            await DownloadFileAsync(SegmentationArchiveUrl, archiveTempPath, progress, cancellationToken).ConfigureAwait(false);
            await ExtractSegmentationModelAsync(archiveTempPath, modelTempPath, cancellationToken).ConfigureAwait(false);
            // This check runs before the move, so a cancellation that arrives during extraction
            // never publishes the final segmentation file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(modelTempPath, SegmentationPath, overwrite: true);
            _logger.LogInformation("Speaker segmentation model extracted to {Path}", SegmentationPath);
        }
        catch
        {
            // On any failure the partly extracted model is removed. The archive is removed in
            // finally whether or not extraction succeeded.
            TryDeleteFile(modelTempPath);
            throw;
        }
        finally
        {
            TryDeleteFile(archiveTempPath);
        }
    }

    private async Task ExtractSegmentationModelAsync(string archivePath, string outputPath, CancellationToken cancellationToken)
    {
        await using var archiveStream = File.OpenRead(archivePath);
        // ReaderFactory detects the archive format from the stream and reads entries forward-only.
        // Entries are therefore visited in archive order, and an entry's data can be opened only
        // while the reader is positioned on it.
        using var reader = ReaderFactory.OpenReader(archiveStream);
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var entry = reader.Entry;
            // The first file entry whose key ends with "model.onnx", compared case-insensitively,
            // is extracted; no later entries are read.
            if (entry is not null &&
                !entry.IsDirectory &&
                entry.Key is not null &&
                entry.Key.EndsWith("model.onnx", StringComparison.OrdinalIgnoreCase))
            {
                await using var entryStream = reader.OpenEntryStream();
                await using var outputStream = File.Create(outputPath);
                await entryStream.CopyToAsync(outputStream, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Reached only when the whole archive was scanned without a match; the caller's catch then
        // deletes the model temp file.
        throw new InvalidDataException($"Could not find a model.onnx entry in diarization archive '{archivePath}'.");
    }

    private async Task DownloadFileAsync(string url, string destinationPath, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        var tempPath = destinationPath + ".download";

        try
        {
            using var httpClient = new HttpClient();
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // rather than being buffered in memory. EnsureSuccessStatusCode throws on a
            // non-success status, and the catch below cleans up and rethrows.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var bytesRead = 0L;

            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var fileStream = File.Create(tempPath))
            {
                var buffer = new byte[CopyBufferSize];
                int read;
                while ((read = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    bytesRead += read;
                    // Reports the cumulative byte total, not the chunk size;
                    // CreateProgressReporter relies on that.
                    progress?.Report(bytesRead);
                }
            }

            // Both streams are closed by the end of the block above, so the file can be moved. The
            // cancellation check keeps a run cancelled after its last read from publishing the
            // destination file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(tempPath, destinationPath, overwrite: true);
        }
        catch
        {
            TryDeleteFile(tempPath);
            throw;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup; the original exception still surfaces to the caller.
        }
    }
}
