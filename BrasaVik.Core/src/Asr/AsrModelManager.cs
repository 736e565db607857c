/*
 * Lists, downloads and deletes speech-recognition models from three families under one string
 * model ID. IDs that parse as a WhisperModelSize go to the Whisper manager. IDs found in the Qwen
 * catalog are installed either as separately hashed files or as one hashed bz2 tar archive. Any
 * other ID must be in the Parakeet catalog, and its files are streamed from Hugging Face. Download
 * and delete check the families in the same order: Whisper, then Qwen, then Parakeet. Parakeet and
 * Qwen data is written to temporary names and moved into place only when complete.
 */
using System.Net.Http;
using System.Security.Cryptography;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;
using SharpCompress.Readers;

namespace BrasaVik.Core.Asr;

public class AsrModelManager : IAsrModelManager
{
    private readonly IWhisperModelManager _whisperModelManager;
    private readonly IStoragePathResolver _resolver;
    private readonly ILogger<AsrModelManager> _logger;
    /// <summary>
    /// Created in the constructor rather than injected. It is owned by this manager and shared by
    /// every Parakeet and Qwen download.
    /// </summary>
    private readonly HttpClient _httpClient;

    private const string HuggingFaceBaseUrl = "https://huggingface.co";

    /// <summary>
    /// Both folder properties are recomputed from the resolver on each access, so later calls see
    /// whatever ModelsDirectory currently returns.
    /// </summary>
    private string ParakeetDirectory => Path.Combine(_resolver.ModelsDirectory, "parakeet");
    private string QwenDirectory => Path.Combine(_resolver.ModelsDirectory, "qwen3-asr");

    public AsrModelManager(
        IWhisperModelManager whisperModelManager,
        IStoragePathResolver resolver,
        ILogger<AsrModelManager> logger)
    {
        _whisperModelManager = whisperModelManager;
        _resolver = resolver;
        _logger = logger;
        // The client has no timeout, so a stalled transfer ends only through the CancellationToken
        // passed to each download.
        _httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("BrasaVik/1.0");
    }

    // -------------------------------------------------------------------------
    // Discovery
    // -------------------------------------------------------------------------

    public async Task<IReadOnlyList<AsrModelInfo>> GetAllModelsAsync()
    {
        // Delegate Whisper entries to the existing manager
        var whisperModels = await _whisperModelManager.GetAvailableModelsAsync();

        // The Parakeet and Qwen lists come from static catalogs given the models directory. The
        // result order is Whisper, then Parakeet, then Qwen.
        var parakeetModels = ParakeetModelCatalog.GetModels(_resolver.ModelsDirectory);
        var qwenModels = QwenAsrModelCatalog.GetModels(_resolver.ModelsDirectory);
        return whisperModels.Concat(parakeetModels).Concat(qwenModels).ToList();
    }

    public async Task<AsrModelInfo?> GetModelAsync(string modelId)
    {
        var all = await GetAllModelsAsync();
        // The full list is rebuilt on every call, so each lookup also reruns the Whisper query.
        // The ID match is exact and case-sensitive, returning the first hit or null.
        return all.FirstOrDefault(m => m.Id == modelId);
    }

    /// <summary>
    /// Parakeet catalog files are mapped into this shape: the path inside the repository, the file
    /// name on disk, and the catalog size used for progress when a file already exists.
    /// </summary>
    private sealed record DownloadFile(string HuggingFacePath, string LocalName, long SizeBytes);

    // -------------------------------------------------------------------------
    // Download
    // -------------------------------------------------------------------------

    public async Task<string> DownloadModelAsync(
        string modelId,
        IProgress<float>? progress = null,
        CancellationToken ct = default)
    {
        // Delegate Whisper models to existing manager
        if (TryParseWhisperModelSize(modelId, out var whisperSize))
        {
            _logger.LogInformation("Delegating download of Whisper model '{ModelId}' to WhisperModelManager", modelId);
            return await _whisperModelManager.DownloadModelAsync(whisperSize, progress, ct);
        }

        // Qwen is tested before Parakeet, so an ID present in both catalogs is handled as Qwen.
        var qwen = QwenAsrModelCatalog.GetCatalogEntry(modelId);
        if (qwen != null)
        {
            var qwenPath = Path.Combine(QwenDirectory, qwen.DirName);
            // An entry with a file list is installed file by file with per-file hashes. An empty
            // list requires both ArchiveUrl and ArchiveSha256; because the arguments are evaluated
            // first, a missing one throws InvalidOperationException before any network request.
            return qwen.Files.Length > 0
                ? await DownloadVerifiedFilesAsync(
                    modelId,
                    qwenPath,
                    qwen.TotalSizeBytes,
                    qwen.Files,
                    progress,
                    ct)
                : await DownloadQwenArchiveAsync(
                    modelId,
                    qwenPath,
                    qwen.ArchiveUrl
                    ?? throw new InvalidOperationException($"Qwen model '{modelId}' has no download source."),
                    qwen.ArchiveSha256
                    ?? throw new InvalidOperationException($"Qwen model '{modelId}' has no archive checksum."),
                    qwen.TotalSizeBytes,
                    progress,
                    ct);
        }

        // An ID that is neither a Whisper size nor in either catalog ends here with
        // ArgumentException.
        var catalog = ParakeetModelCatalog.GetCatalogEntry(modelId)
            ?? throw new ArgumentException($"Unknown ASR model ID: '{modelId}'", nameof(modelId));

        var modelDirectory = Path.Combine(ParakeetDirectory, catalog.DirName);
        return await DownloadFilesAsync(
            modelId,
            catalog.HuggingFaceRepo,
            modelDirectory,
            catalog.TotalSizeBytes,
            catalog.Files.Select(file => new DownloadFile(
                file.HuggingFacePath,
                file.LocalName,
                file.SizeBytes)),
            progress,
            ct);
    }

    /// <summary>
    /// Streams each missing file to a .tmp sibling and renames it when finished. A file already
    /// present counts as done by presence alone and is not hash-checked, so a rerun after a failure
    /// resumes at whole-file granularity. Existing files add their catalog size to progress.
    /// </summary>
    private async Task<string> DownloadFilesAsync(
        string modelId,
        string repository,
        string modelDirectory,
        long totalBytes,
        IEnumerable<DownloadFile> files,
        IProgress<float>? progress,
        CancellationToken ct)
    {
        // The sequence is materialized once because it is walked twice below.
        var catalogFiles = files.ToArray();

        Directory.CreateDirectory(modelDirectory);

        // If all files already exist, report complete and return
        var allExist = catalogFiles.All(file =>
            File.Exists(Path.Combine(modelDirectory, file.LocalName)));

        // When everything is present, completion is reported without any network request.
        if (allExist)
        {
            _logger.LogInformation("ASR model '{ModelId}' already exists at {Path}", modelId, modelDirectory);
            progress?.Report(1f);
            return modelDirectory;
        }

        long cumulativeBytes = 0;
        foreach (var file in catalogFiles)
        {
            var localPath = Path.Combine(modelDirectory, file.LocalName);

            if (File.Exists(localPath))
            {
                cumulativeBytes += file.SizeBytes;
                // Example: with totalBytes 1000 and a 400-byte file already on disk, this reports
                // 0.4 before the next file starts.
                progress?.Report((float)cumulativeBytes / totalBytes);
                _logger.LogDebug("File '{FileName}' already exists, skipping", file.LocalName);
                continue;
            }

            // Files are always fetched from the main branch of the given repository.
            var url = $"{HuggingFaceBaseUrl}/{repository}/resolve/main/{file.HuggingFacePath}";
            _logger.LogInformation("Downloading '{FileName}' for model '{ModelId}' from {Url}",
                file.LocalName, modelId, url);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered. A failure status throws before any temp file is created.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // The existence checks above look only at the final name, so a leftover .tmp file
            // never counts as a finished download.
            var tempPath = localPath + ".tmp";
            try
            {
                await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
                await using (var fileStream = File.Create(tempPath))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                        cumulativeBytes += read;
                        // This counts bytes actually received, which can differ from catalog
                        // sizes. Math.Min caps the reported value at 1.
                        progress?.Report(Math.Min(1f, (float)cumulativeBytes / totalBytes));
                    }
                }

                // The using block has already closed both streams, so the rename sees a fully
                // written file. Overwrite replaces any file that appeared at the final name
                // meanwhile.
                File.Move(tempPath, localPath, overwrite: true);
            }
            catch
            {
                // Errors from deleting the temp file are swallowed, so the original exception is
                // the one rethrown.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
        }

        progress?.Report(1f);
        _logger.LogInformation("ASR model '{ModelId}' downloaded successfully to {Path}", modelId, modelDirectory);
        return modelDirectory;
    }

    /// <summary>
    /// Fetches each Qwen file from its own URL and computes SHA-256 while writing. The .tmp file is
    /// renamed only when the hex digest matches. Files already present count as done by presence,
    /// with their catalog size added to progress.
    /// </summary>
    private async Task<string> DownloadVerifiedFilesAsync(
        string modelId,
        string modelDirectory,
        long totalBytes,
        IReadOnlyList<QwenAsrModelCatalog.ModelFile> files,
        IProgress<float>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(modelDirectory);
        var completedBytes = 0L;

        foreach (var file in files)
        {
            var localPath = Path.Combine(modelDirectory, file.LocalPath);
            if (File.Exists(localPath))
            {
                completedBytes += file.SizeBytes;
                progress?.Report((float)completedBytes / totalBytes);
                continue;
            }

            // LocalPath may contain subfolders, so the parent folder is created for each file.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            var tempPath = localPath + ".tmp";
            try
            {
                _logger.LogInformation(
                    "Downloading '{FilePath}' for native Qwen3-ASR model '{ModelId}'",
                    file.LocalPath,
                    modelId);
                string actualSha256;
                // The response, streams and hash are disposed when this block ends, which closes
                // the temp file before it is compared and moved.
                using (var response = await _httpClient.GetAsync(
                    file.Url,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct))
                {
                    response.EnsureSuccessStatusCode();

                    await using var source = await response.Content.ReadAsStreamAsync(ct);
                    await using var destination = File.Create(tempPath);
                    using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    byte[] buffer = new byte[81920];
                    long fileBytes = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                        sha256.AppendData(buffer, 0, read);
                        fileBytes += read;
                        // Progress combines finished files with bytes of the current one. Example:
                        // 300 of 1000 bytes finished plus 200 streamed reports 0.5.
                        progress?.Report(Math.Min(1f, (float)(completedBytes + fileBytes) / totalBytes));
                    }

                    // Convert.ToHexString produces uppercase hex, which is why the comparison
                    // below ignores case.
                    actualSha256 = Convert.ToHexString(sha256.GetHashAndReset());
                }

                if (!actualSha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        $"Checksum mismatch for Qwen3-ASR file '{file.LocalPath}'.");
                // A cancellation that arrives after the last read still blocks the move, and the
                // catch then removes the temp file.
                ct.ThrowIfCancellationRequested();
                File.Move(tempPath, localPath, overwrite: true);
                // The catalog size is added here rather than the received count, so progress for
                // later files is based on catalog figures.
                completedBytes += file.SizeBytes;
            }
            catch
            {
                TryDeleteFile(tempPath);
                throw;
            }
        }

        progress?.Report(1f);
        _logger.LogInformation(
            "Native Qwen3-ASR model '{ModelId}' installed at {Path}",
            modelId,
            modelDirectory);
        return modelDirectory;
    }

    /// <summary>
    /// If the target already passes IsComplete, this returns at once. Otherwise it downloads the
    /// archive to a temp file, verifies SHA-256, and extracts into a fresh hidden sibling folder.
    /// Only if that folder passes IsComplete does it replace the target by a move. The finally
    /// block removes the archive and any leftover extraction folder on both success and failure.
    /// </summary>
    private async Task<string> DownloadQwenArchiveAsync(
        string modelId,
        string modelDirectory,
        string archiveUrl,
        string expectedSha256,
        long archiveSizeBytes,
        IProgress<float>? progress,
        CancellationToken ct)
    {
        // The entry is looked up again to get DirName and the completeness rule.
        if (QwenAsrModelCatalog.GetCatalogEntry(modelId) is not
            { } entry)
        {
            throw new ArgumentException($"Unknown Qwen3-ASR model ID: '{modelId}'", nameof(modelId));
        }

        if (QwenAsrModelCatalog.IsComplete(modelDirectory, entry))
        {
            progress?.Report(1f);
            return modelDirectory;
        }

        Directory.CreateDirectory(QwenDirectory);
        // The archive name is fixed per model. The extraction folder name carries a new GUID in N
        // format, so each attempt extracts into an empty folder.
        var archivePath = Path.Combine(QwenDirectory, entry.DirName + ".tar.bz2.tmp");
        var extractionDirectory = Path.Combine(
            QwenDirectory,
            $".{entry.DirName}-{Guid.NewGuid():N}.tmp");

        try
        {
            _logger.LogInformation(
                "Downloading native Qwen3-ASR model '{ModelId}' from {Url}",
                modelId,
                archiveUrl);
            using (var response = await _httpClient.GetAsync(
                archiveUrl,
                HttpCompletionOption.ResponseHeadersRead,
                ct))
            {
                response.EnsureSuccessStatusCode();

                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var destination = File.Create(archivePath);
                using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                long downloaded = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha256.AppendData(buffer, 0, read);
                    downloaded += read;
                    // Downloading covers 0 to 0.95 of the progress range, and only the finished
                    // install reports 1. Example: 50 of 100 bytes reports 0.475.
                    progress?.Report(Math.Min(0.95f, 0.95f * downloaded / archiveSizeBytes));
                }

                var actual = Convert.ToHexString(sha256.GetHashAndReset());
                if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Qwen3-ASR archive checksum mismatch. Expected {expectedSha256}, got {actual}.");
                }
            }

            Directory.CreateDirectory(extractionDirectory);
            await ExtractQwenArchiveAsync(archivePath, extractionDirectory, ct);
            // Completeness is checked on the extracted copy, so an archive lacking required files
            // never replaces the installed model.
            if (!QwenAsrModelCatalog.IsComplete(extractionDirectory, entry))
                throw new InvalidDataException("The downloaded Qwen3-ASR archive is missing required model files.");

            // The old folder is removed first because Directory.Move throws when the destination
            // already exists.
            if (Directory.Exists(modelDirectory)) Directory.Delete(modelDirectory, recursive: true);
            Directory.Move(extractionDirectory, modelDirectory);
            progress?.Report(1f);
            _logger.LogInformation("Native Qwen3-ASR model '{ModelId}' installed at {Path}",
                modelId, modelDirectory);
            return modelDirectory;
        }
        finally
        {
            // After a successful move the extraction folder no longer exists, so
            // TryDeleteDirectory finds nothing to remove.
            TryDeleteFile(archivePath);
            TryDeleteDirectory(extractionDirectory);
        }
    }

    /// <summary>
    /// Reads the archive sequentially with a SharpCompress reader. The first path segment of every
    /// entry is dropped, so the contents of the archive's root folder land directly in the
    /// destination.
    /// </summary>
    private static async Task ExtractQwenArchiveAsync(
        string archivePath,
        string destinationDirectory,
        CancellationToken ct)
    {
        // The trailing separator makes the prefix test below reject sibling paths whose names
        // merely begin with the destination's name.
        var destinationRoot = Path.GetFullPath(destinationDirectory) + Path.DirectorySeparatorChar;
        await using var archiveStream = File.OpenRead(archivePath);
        using var reader = ReaderFactory.OpenReader(archiveStream);
        while (reader.MoveToNextEntry())
        {
            ct.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            // Directory entries are skipped, because folders are created from each file's parent
            // path instead.
            if (entry == null || entry.IsDirectory || string.IsNullOrWhiteSpace(entry.Key)) continue;

            // Skip the archive's top-level directory and place its contents directly in the destination.
            var normalized = entry.Key.Replace('\\', '/');
            var slashIndex = normalized.IndexOf('/');
            // Example: the key "model/tokens.txt" becomes "tokens.txt". A top-level file with no
            // slash, or a key ending in a slash, is skipped.
            if (slashIndex < 0 || slashIndex == normalized.Length - 1) continue;

            var relativePath = normalized[(slashIndex + 1)..].Replace('/', Path.DirectorySeparatorChar);
            var outputPath = Path.GetFullPath(Path.Combine(destinationDirectory, relativePath));
            // An entry whose resolved path falls outside the destination, for example through ".."
            // segments, aborts the whole extraction.
            if (!outputPath.StartsWith(destinationRoot, StringComparison.Ordinal))
                throw new InvalidDataException($"Unsafe path in Qwen3-ASR archive: '{entry.Key}'.");

            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            // The entry must be copied here, before the forward-only reader moves on to the next
            // entry.
            await using var entryStream = reader.OpenEntryStream();
            await using var outputStream = File.Create(outputPath);
            await entryStream.CopyToAsync(outputStream, ct);
        }
    }

    /// <summary>
    /// Used on failure and cleanup paths so that a failed delete never replaces the exception being
    /// propagated.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Ignore cleanup failures for partial downloads.
        }
    }

    /// <summary>
    /// Removes the extraction folder, including everything inside it, if an install did not
    /// complete.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Ignore cleanup failures for temporary extraction directories.
        }
    }

    // -------------------------------------------------------------------------
    // Delete
    // -------------------------------------------------------------------------

    public async Task DeleteModelAsync(string modelId)
    {
        // Delegate Whisper models to existing manager (it handles the file format)
        if (TryParseWhisperModelSize(modelId, out var whisperSize))
        {
            _logger.LogInformation("Delegating deletion of Whisper model '{ModelId}' to WhisperModelManager", modelId);
            await _whisperModelManager.DeleteModelAsync(whisperSize);
            return;
        }

        // Qwen takes precedence over Parakeet, matching the order DownloadModelAsync uses.
        var qwen = QwenAsrModelCatalog.GetCatalogEntry(modelId);
        var parakeet = ParakeetModelCatalog.GetCatalogEntry(modelId);
        var modelDirectory = qwen != null
            ? Path.Combine(QwenDirectory, qwen.DirName)
            : parakeet != null ? Path.Combine(ParakeetDirectory, parakeet.DirName) : null;
        // An unknown ID only logs a warning here, whereas DownloadModelAsync throws for the same
        // input.
        if (modelDirectory == null)
        {
            _logger.LogWarning("Unknown ASR model ID '{ModelId}' — nothing to delete", modelId);
            return;
        }

        // The whole model folder is removed recursively, which covers both the per-file and the
        // extracted-archive Qwen layouts.
        if (Directory.Exists(modelDirectory))
        {
            Directory.Delete(modelDirectory, recursive: true);
            _logger.LogInformation("Parakeet model '{ModelId}' deleted from {Path}", modelId, modelDirectory);
        }
        else
        {
            _logger.LogDebug("Parakeet model '{ModelId}' not found at {Path} — nothing to delete", modelId, modelDirectory);
        }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static bool TryParseWhisperModelSize(string modelId, out WhisperModelSize size)
    {
        // Enum.TryParse also accepts numeric strings, and IsDefined rejects numbers that name no
        // member. Case is ignored, so any ID spelled like a member name is routed to Whisper.
        if (Enum.TryParse<WhisperModelSize>(modelId, ignoreCase: true, out size) &&
            Enum.IsDefined(typeof(WhisperModelSize), size))
            return true;

        return false;
    }
}
