namespace BrasaVik.UI.Services;

/// <summary>
/// One-shot copy of <c>%APPDATA%\VoxInk\</c> → <c>%APPDATA%\BrasaVik\</c>
/// on first launch — the rebrand preserves the user's existing
/// transcriptions, custom models, custom dictionaries, and snippets.
///
/// <para>
/// <b>Strategy: copy, not move.</b> Keeping VoxInk's data in place during
/// transition lets any still-installed old VoxInk.exe & BrasaVik.exe both
/// see the same disk state until the user uninstalls VoxInk.
/// A marker file at the destination prevents repeat runs.
/// </para>
///
/// <para>
/// Migration is best-effort: any failure leaves <c>%APPDATA%\BrasaVik\</c>
/// empty and the app boots fresh, which is the safest fallback for an
/// offline utility (user still has their original VoxInk data on disk).
/// </para>
/// </summary>
internal static class UserDataMigrationService
{
    /// <summary>
    /// The marker is written into the destination root, so HasUserContent must ignore it or a
    /// finished run would read as user content.
    /// </summary>
    private const string MarkerFileName = ".migrated-from-voxink";

    /// <summary>
    /// Present in the destination root while a copy is running, so an interrupted copy is
    /// resumed rather than taken for user content.
    /// </summary>
    private const string InProgressFileName = ".migrating-from-voxink";

    /// <summary>
    /// Synchronous — runs at main() entry before <c>SettingsManager.Initialize()</c>
    /// because the migrated state must be on disk *before* BrasaVik reads it.
    /// </summary>
    public static void RunSync(Action<string>? log = null)
    {
        try
        {
            // Both roots sit under the roaming ApplicationData folder, so the old and new trees
            // resolve on the same volume for the same user.
            var oldDir  = ResolveRoot("VoxInk");
            var newDir  = ResolveRoot("BrasaVik");
            var marker  = Path.Combine(newDir, MarkerFileName);
            var inProgress = Path.Combine(newDir, InProgressFileName);

            // Already migrated in a prior run — no-op.
            if (File.Exists(marker))
                return;

            // Nothing to migrate — VoxInk never ran here.
            if (!Directory.Exists(oldDir))
                return;

            // BrasaVik already has user data — first-ever run, but BrasaVik
            // is also a downgrade-to-VoxInk-and-back path. Don't overwrite.
            if (Directory.Exists(newDir) && !File.Exists(inProgress) && HasUserContent(newDir))
            {
                // Needed even though newDir exists here, keeping the marker write independent of
                // the branch that got us here.
                Directory.CreateDirectory(newDir);
                // Writing the marker on skip stops every later launch from re-checking a directory
                // the user already owns.
                File.WriteAllText(marker, $"Skipped on {DateTimeOffset.UtcNow:O}: target already populated.\n");
                log?.Invoke($"User-data migration skipped: {newDir} already has content.");
                return;
            }

            // The marker is written only after the copy finishes, so a crash mid-copy leaves no
            // marker and the next launch retries, with existing files kept by CopyDirectory.
            Directory.CreateDirectory(newDir);
            File.WriteAllText(inProgress, $"Started from {oldDir} on {DateTimeOffset.UtcNow:O}\n");
            CopyDirectory(oldDir, newDir);
            File.WriteAllText(marker, $"Migrated from {oldDir} on {DateTimeOffset.UtcNow:O}\n");
            File.Delete(inProgress);
            log?.Invoke($"User-data migrated: {oldDir} -> {newDir}");
        }
        catch (Exception ex)
        {
            // Best-effort: never crash the app over a migration problem.
            log?.Invoke($"User-data migration failed (continuing with empty state): {ex.Message}");
        }
    }

    private static string ResolveRoot(string brand) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), brand);

    private static bool HasUserContent(string path)
    {
        // "Has user content" = anything except our marker file.
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            if (string.Equals(Path.GetFileName(entry), MarkerFileName, StringComparison.Ordinal))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Directories are created before files so File.Copy never targets a missing parent; empty
    /// source folders are also reproduced.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);

        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, dir);
            Directory.CreateDirectory(Path.Combine(dest, rel));
        }

        // Files that already exist at the destination are skipped rather than overwritten, so a
        // retried copy never replaces data the new app has written since.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel  = Path.GetRelativePath(source, file);
            var dst  = Path.Combine(dest, rel);
            // Don't clobber a destination file — first writer wins, idempotent on retry.
            if (!File.Exists(dst))
                File.Copy(file, dst);
        }
    }
}
