using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.Dictionary;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Dictionary;

/// <summary>
/// JSON file implementation of the dictionary service backed by
/// %AppData%\BrasaVik\personal-dictionary.json.
///
/// Thread-safe via SemaphoreSlim.
/// </summary>
public class PersonalDictionaryService : IDictionaryService
{
    private readonly string _filePath;
    private readonly ILogger<PersonalDictionaryService> _logger;
    private readonly SemaphoreSlim _semaphore = new(initialCount: 1, maxCount: 1);
    private readonly ITeamDictionaryService? _teamDictionaryService;
    private readonly IDictionaryFileOperations _files;

    private List<DictionaryEntry>? _entries;

    /// <summary>
    /// Lock-free read-only snapshot of the entries, recomputed only inside
    /// the critical region that loads or mutates them. Readers (ApplyToTextAsync /
    /// GetEntriesAsync) read THIS reference directly and never take the
    /// SemaphoreSlim, so applying the word list during dictation does not
    /// contend with a concurrent mutation that is writing the file.
    /// Null means "not loaded / invalidated": readers fall back to
    /// ProjectAsync's load-once-then-snapshot. Invariant (while NOT holding
    /// _semaphore): non-null ⇒ correct and fully loaded.
    /// </summary>
    private volatile IReadOnlyList<DictionaryEntry>? _snapshot;

    /// <summary>
    /// Production constructor. The default file path is built internally;
    /// the internal constructor accepts an explicit file path instead
    /// (tests point the service at a temp file). The dictionary directory
    /// is created on construction.
    /// </summary>
    public PersonalDictionaryService(
        ILogger<PersonalDictionaryService> logger,
        ITeamDictionaryService? teamDictionaryService = null)
        : this(BuildDefaultPath(), logger, teamDictionaryService)
    {
    }

    internal PersonalDictionaryService(
        string filePath,
        ILogger<PersonalDictionaryService> logger,
        ITeamDictionaryService? teamDictionaryService = null,
        IDictionaryFileOperations? files = null)
    {
        _logger = logger;
        _teamDictionaryService = teamDictionaryService;
        // When no file operations are supplied, AtomicFileOperations.Instance is used.
        _files = files ?? AtomicFileOperations.Instance;
        _filePath = filePath;
        // The directory is created at construction so that the first save's temp-file write has a
        // parent folder to write into.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    private static string BuildDefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVik", "personal-dictionary.json");

    /// <summary>
    /// Lock-free tombstone filter. The file stores tombstones (deleted entries,
    /// DeletedAtUtc set) so team sync can propagate deletions, but every
    /// USER-facing / applied view treats a tombstone as absent.
    /// </summary>
    private static bool IsLive(DictionaryEntry entry) => entry.DeletedAtUtc is null;

    // Cached serializer options, shared by every load and save.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task<IReadOnlyList<DictionaryEntry>> GetEntriesAsync()
    {
        // Live (non-tombstoned) entries only — deleted ones are invisible to the user.
        return await ProjectAsync(entries => entries
            .Where(IsLive)
            .Select(Clone)
            .ToList())
            .ConfigureAwait(false);
    }

    public async Task AddEntryAsync(DictionaryEntry entry)
    {
        var added = await MutateAsync(entries =>
        {
            // Manual add/update stamps "now" and clears any tombstone.
            // Adding with an existing Id is an update-or-revive in one step,
            // so the list never holds two rows with the same Id.
            entry.UpdatedAtUtc = DateTime.UtcNow;
            // Clearing DeletedAtUtc revives a tombstoned row that has the same Id.
            entry.DeletedAtUtc = null;
            // The caller's object is stamped as well, but the list holds a copy, so later edits to
            // the caller's object do not reach the stored entries.
            var stored = Clone(entry);

            var existingIndex = entries.FindIndex(e => e.Id == entry.Id);
            if (existingIndex >= 0)
            {
                entries[existingIndex] = stored;
            }
            else
            {
                entries.Add(stored);
            }
            return stored;
        }).ConfigureAwait(false);

        if (added is null) return;
        _logger.LogInformation("Added dictionary entry: id={Id}", added.Id);
    }

    public async Task UpdateEntryAsync(DictionaryEntry entry)
    {
        var updated = await MutateAsync(entries =>
        {
            var index = entries.FindIndex(e => e.Id == entry.Id);
            if (index < 0)
            {
                _logger.LogWarning("Dictionary entry not found for update: id={Id}", entry.Id);
                return null;
            }

            // Update also revives a tombstone, because the lookup does not skip deleted rows.
            entry.UpdatedAtUtc = DateTime.UtcNow;
            entry.DeletedAtUtc = null;
            var stored = Clone(entry);
            entries[index] = stored;
            return stored;
        }).ConfigureAwait(false);

        if (updated is null) return;
        _logger.LogInformation("Updated dictionary entry: id={Id}", updated.Id);
    }

    public async Task DeleteEntryAsync(Guid id)
    {
        var deleted = await MutateAsync(entries =>
        {
            var index = entries.FindIndex(e => e.Id == id);
            // Deleting an Id that is already a tombstone is treated as not found, so its
            // DeletedAtUtc timestamp is not moved forward again.
            if (index < 0 || entries[index].DeletedAtUtc is not null)
            {
                _logger.LogWarning("Dictionary entry not found for deletion: id={Id}", id);
                return null;
            }

            // Keep the row as a tombstone with a FRESH timestamp so the
            // deletion is newer than any older copy of the entry, and so
            // the next team sync can propagate it.
            var now = DateTime.UtcNow;
            entries[index].UpdatedAtUtc = now;
            entries[index].DeletedAtUtc = now;
            return entries[index];
        }).ConfigureAwait(false);

        if (deleted is null) return;
        _logger.LogInformation("Deleted dictionary entry: id={Id}", id);
    }

    public async Task<string> ApplyToTextAsync(string rawText)
    {
        // Projection-based read — the file is read at most once (guarded by the
        // SemaphoreSlim), not on every transcription.
        // Only live, enabled, trigger-bearing entries participate (IsSnippet snippets included).
        var personalEntries = await ProjectAsync(entries => entries
            .Where(e => IsLive(e) && e.IsEnabled && !string.IsNullOrWhiteSpace(e.Trigger))
            .Select(Clone)
            .ToList())
            .ConfigureAwait(false);

        // Personal entries WIN on trigger collision: team entries are merged
        // only for triggers the user hasn't claimed (case-insensitive).
        var personalTriggers = new HashSet<string>(
            personalEntries.Select(e => e.Trigger),
            StringComparer.OrdinalIgnoreCase);
        var mergedEntries = new List<DictionaryEntry>(personalEntries);
        if (_teamDictionaryService is not null &&
            await _teamDictionaryService.IsTeamDictionaryActiveAsync().ConfigureAwait(false))
        {
            foreach (var e in await _teamDictionaryService.GetTeamEntriesAsync().ConfigureAwait(false))
            {
                // Team entries are not filtered by DeletedAtUtc, and they are not cloned.
                if (e.IsEnabled
                    && !string.IsNullOrWhiteSpace(e.Trigger)
                    && !personalTriggers.Contains(e.Trigger))
                {
                    mergedEntries.Add(e);
                }
            }
        }

        // Ordering by trigger length makes longer, more specific phrases take precedence. Ties
        // keep merge order, with personal entries ahead of team entries.
        var triggerEntries = mergedEntries
            .OrderByDescending(e => e.Trigger.Length)
            .ToList();

        // An early return when there are no triggers skips all regex work and hands back the
        // original string unchanged.
        if (triggerEntries.Count == 0)
            return rawText;

        var result = rawText;

        foreach (var entry in triggerEntries)
        {
            // \b = Unicode-aware word boundary in .NET — fires between letters/digits
            // and non-word chars. Multi-word triggers ("h100 aws") still work because
            // \b anchors only at the outer edges of the pattern, not between words.
            var pattern = $@"\b{Regex.Escape(entry.Trigger)}\b";
            // Triggers are applied one after another to the running result, longest first, so a
            // longer trigger such as "h100 aws" is replaced before a shorter one like "h100" can
            // break it up. Text produced by an earlier replacement can itself be matched by a
            // later, shorter trigger. The replacement string is passed to Regex.Replace as-is, so
            // a "$" in it is read as a substitution token.
            result = Regex.Replace(result, pattern, entry.Replacement, RegexOptions.IgnoreCase);
        }

        if (result != rawText)
            _logger.LogDebug("Dictionary applied substitutions to transcription");

        return result;
    }

    /// <summary>
    /// Takes the semaphore, lazily loads, applies <paramref name="mutate"/> under the
    /// lock, then persists before releasing so no other caller observes an unsaved value.
    /// A null result from <paramref name="mutate"/> means "nothing changed" and skips the save.
    /// </summary>
    private async Task<DictionaryEntry?> MutateAsync(
        Func<List<DictionaryEntry>, DictionaryEntry?> mutate)
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureLoadedInternalAsync().ConfigureAwait(false);
            var mutated = mutate(_entries!);
            if (mutated is null)
                return null;
            try
            {
                await SaveInternalAsync().ConfigureAwait(false);
            }
            catch
            {
                // The save failed, so disk still holds the OLD content. Drop the
                // in-memory state rather than leaving unsaved mutations visible;
                // the next access reloads the disk-consistent state.
                _entries = null;
                // Both fields are cleared together. A snapshot left non-null here would keep
                // serving pre-failure content that the next reload could contradict.
                _snapshot = null;
                throw;
            }
            // The snapshot is published only after a successful save, so lock-free readers never
            // see a change that is not on disk.
            PublishSnapshot();
            // Returns a clone so the caller cannot reach the stored row, which mutate may have
            // handed back directly, as DeleteEntryAsync does.
            return Clone(mutated);
        }
        finally
        {
            // The semaphore is released in finally, so a throwing mutate or save cannot leave
            // later callers blocked forever.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Recomputes the read-only snapshot (cloned entries) from the
    /// authoritative list. MUST be called inside the critical region
    /// where _entries was mutated (or freshly loaded): a snapshot must never
    /// serve content the semaphore-holding writer has since superseded.
    /// </summary>
    private void PublishSnapshot()
    {
        _snapshot = _entries?.Select(Clone).ToList();
    }

    /// <summary>
    /// Deep copy of an entry, so callers never share references with the
    /// persistent in-memory <c>_entries</c> list.
    /// </summary>
    private static DictionaryEntry Clone(DictionaryEntry entry)
    {
        return new DictionaryEntry
        {
            Id = entry.Id,
            Trigger = entry.Trigger,
            Replacement = entry.Replacement,
            IsSnippet = entry.IsSnippet,
            IsEnabled = entry.IsEnabled,
            UpdatedAtUtc = entry.UpdatedAtUtc,
            DeletedAtUtc = entry.DeletedAtUtc,
        };
    }

    /// <summary>
    /// Projects over a consistent snapshot.
    ///
    /// FAST PATH: when a snapshot has been published, the projection runs OUTSIDE
    /// the semaphore over that immutable read-only snapshot, so a reader sees either
    /// the pre- or post-mutation content — never a partially mutated list.
    ///
    /// SLOW PATH: otherwise acquire the semaphore, load once (which publishes the
    /// snapshot), and project from that snapshot.
    /// </summary>
    private async Task<T> ProjectAsync<T>(Func<IReadOnlyList<DictionaryEntry>, T> project)
    {
        // The field is read once into a local so a concurrent MutateAsync that nulls or replaces
        // _snapshot cannot change the list between the null check and the projection.
        var snapshot = _snapshot;
        if (snapshot is not null)
            return project(snapshot);

        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureLoadedInternalAsync().ConfigureAwait(false);
            // The slow path projects over _snapshot instead of _entries, so callers on both paths
            // get the same cloned view. This relies on EnsureLoadedInternalAsync having published
            // a snapshot; a load failure throws before this point.
            return project(_snapshot!);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task EnsureLoadedInternalAsync()
    {
        if (_entries is not null)
            return;

        if (!File.Exists(_filePath))
        {
            // A missing file is treated as an empty dictionary. The file itself is created on the
            // first save.
            _entries = new List<DictionaryEntry>();
            PublishSnapshot();
            _logger.LogInformation("No personal dictionary file found; starting empty");
            return;
        }

        List<DictionaryEntry> entries;
        try
        {
            var json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
            // A file containing the JSON literal null deserializes to null; that case is treated
            // as an empty list.
            entries = JsonSerializer.Deserialize<List<DictionaryEntry>>(json, JsonOptions) ?? new List<DictionaryEntry>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load personal dictionary from {Path}", _filePath);
            // The exception is rethrown and _entries stays null, so every later call retries the
            // load rather than working on an empty list.
            throw;
        }

        // Migration runs before _entries is assigned, so the first published snapshot already
        // carries the migrated timestamps. The migrated values reach disk only on the next save.
        MigrateLegacyTimestamps(entries);
        _entries = entries;
        PublishSnapshot();
        _logger.LogInformation("Loaded {Count} personal dictionary entries", _entries.Count);
    }

    /// <summary>
    /// Entries written before <see cref="DictionaryEntry.UpdatedAtUtc"/> existed deserialize
    /// to <c>DateTime.MinValue</c>. Anchor such unstamped rows to the file's last-write time
    /// (or the Unix epoch if that is unavailable) so they carry a usable timestamp for sync.
    /// </summary>
    private void MigrateLegacyTimestamps(List<DictionaryEntry> entries)
    {
        // The check compares against default, which is DateTime.MinValue. Only rows that never
        // carried a timestamp are migrated; stamped rows are left alone.
        if (!entries.Any(e => e.UpdatedAtUtc == default))
            return;
        DateTime legacyChangedAt;
        try
        {
            var lastWrite = File.GetLastWriteTimeUtc(_filePath);
            // Any last-write time at or before the Unix epoch is clamped to the epoch. As a
            // result, a legacy row is never stamped earlier than 1970-01-01.
            legacyChangedAt = lastWrite > DateTime.UnixEpoch ? lastWrite : DateTime.UnixEpoch;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cannot read last-write time of {Path} — using the epoch", _filePath);
            legacyChangedAt = DateTime.UnixEpoch;
        }
        foreach (var entry in entries.Where(e => e.UpdatedAtUtc == default))
            entry.UpdatedAtUtc = legacyChangedAt;
    }

    private async Task SaveInternalAsync()
    {
        // Write fully to a sibling temp file, then replace the real one with it.
        // This way personal-dictionary.json is never truncated/overwritten in place,
        // so a failed write leaves the old file intact.
        var tempPath = _filePath + ".tmp";
        try
        {
            var jsonBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_entries, JsonOptions));
            await _files.WriteAllBytesAsync(tempPath, jsonBytes).ConfigureAwait(false);
            // The real file is only swapped after the temp file has been written completely.
            _files.Replace(tempPath, _filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save personal dictionary to {Path}", _filePath);
            // The leftover temp file is removed so that a partial write cannot be picked up later;
            // the caller still receives the original exception.
            TryDeleteTempFile(tempPath);
            throw;
        }
    }

    private void TryDeleteTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to clean up temp dictionary file {Path}", tempPath);
        }
    }

}
