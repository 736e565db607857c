using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Handles moving directory contents between storage paths when the user
/// changes the storage location in Settings.
/// </summary>
public sealed class StorageMigrationService
{
    private readonly ILogger<StorageMigrationService> _logger;

    public StorageMigrationService(ILogger<StorageMigrationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns (fileCount, totalBytes) for the given directory. Returns (0, 0) if it doesn't exist.
    /// </summary>
    public (int fileCount, long totalBytes) Scan(string sourceDir, string searchPattern = "*.*")
    {
        // A missing directory counts as empty rather than throwing.
        if (!Directory.Exists(sourceDir))
            return (0, 0);

        var files = Directory.EnumerateFiles(sourceDir, searchPattern, SearchOption.AllDirectories).ToList();
        // A file that vanishes or can't be read between enumeration and sizing counts as 0 bytes
        // instead of failing the scan.
        var totalBytes = files.Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        return (files.Count, totalBytes);
    }

    /// <summary>
    /// Moves all files from <paramref name="sourceDir"/> to <paramref name="destDir"/>,
    /// preserving directory structure. Reports progress as 0–1.
    /// </summary>
    public async Task<int> MoveAsync(
        string sourceDir,
        string destDir,
        string searchPattern = "*.*",
        IProgress<float>? progress = null,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(sourceDir))
            return 0;

        // Materialized up front so moving files doesn't disturb the enumeration; the count also
        // drives progress.
        var files = Directory.EnumerateFiles(sourceDir, searchPattern, SearchOption.AllDirectories).ToList();
        if (files.Count == 0)
            return 0;

        Directory.CreateDirectory(destDir);

        var moved = 0;
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var src = files[i];
            var relativePath = Path.GetRelativePath(sourceDir, src);
            var dest = Path.Combine(destDir, relativePath);

            try
            {
                var destDirForFile = Path.GetDirectoryName(dest);
                if (destDirForFile != null)
                    Directory.CreateDirectory(destDirForFile);

                // Never overwrites: a file already at the destination fails, is logged, and stays
                // in the source.
                File.Move(src, dest, overwrite: false);
                moved++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to move {Source} -> {Dest}", src, dest);
            }

            // Reported after every file, failed or not, so progress reaches 1 even when some moves
            // fail. E.g. file 3 of 200 reports 0.015.
            progress?.Report((float)(i + 1) / files.Count);

            // Yield to the thread pool periodically so UI can update
            if (i % 50 == 0)
                await Task.Yield();
        }

        // Clean up empty directories left behind
        CleanEmptyDirectories(sourceDir);

        _logger.LogInformation(
            "Migration complete: moved {Moved}/{Total} files from {Source} to {Dest}",
            moved, files.Count, sourceDir, destDir);

        return moved;
    }

    /// <summary>Formats a byte count to a human-readable string.</summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
        >= 1_024 => $"{bytes / 1_024.0:F1} KB",
        _ => $"{bytes} bytes",
    };

    private static void CleanEmptyDirectories(string rootDir)
    {
        try
        {
            // Deepest first, so a parent emptied by deleting its children is itself removed later
            // in the same pass.
            var dirs = Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length); // deepest first
            foreach (var dir in dirs)
            {
                // Only directories with no entries left go, so folders still holding files that
                // failed to move are kept.
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    try { Directory.Delete(dir); } catch { /* ignore */ }
                }
            }
        }
        catch
        {
            // Non-critical cleanup
        }
    }
}
