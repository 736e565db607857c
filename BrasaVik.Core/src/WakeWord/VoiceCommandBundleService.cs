/*
 * Moves voice command data between this app and a JSON file: export reads groups, mappings,
 * favorites and vocabulary from their three services and writes them as one versioned bundle,
 * while preview and import both parse the file through one shared reader. Import works section by
 * section, chosen by the selection flags. Groups are handled before mappings so bundle group ids
 * can be translated to local ids. Conflicts are detected against what already exists, and the
 * conflict mode only decides whether a clash is skipped. Per-item failures become warnings instead
 * of aborting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Exports and imports a JSON bundle of voice command mappings, groups,
/// favorites, and custom vocabulary entries. Versioned and platform-agnostic.
/// </summary>
public sealed class VoiceCommandBundleService : IVoiceCommandBundleService
{
    /// <summary>
    /// Written into every export; a bundle with a higher number still imports, but only after a
    /// warning is added.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Shared by read and write: null properties are left out of the file, and property names match
    /// case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ICommandMappingService _mappingService;
    private readonly IAppFavoritesService _favoritesService;
    private readonly ICustomVocabularyService _vocabularyService;
    private readonly ILogger<VoiceCommandBundleService> _logger;

    public VoiceCommandBundleService(
        ICommandMappingService mappingService,
        IAppFavoritesService favoritesService,
        ICustomVocabularyService vocabularyService,
        ILogger<VoiceCommandBundleService> logger)
    {
        _mappingService = mappingService;
        _favoritesService = favoritesService;
        _vocabularyService = vocabularyService;
        _logger = logger;
    }

    /// <summary>
    /// Creates or overwrites the target file. Enum action types are stored by name so they can be
    /// parsed back by name on import.
    /// </summary>
    public async Task ExportAsync(string filePath)
    {
        var groups = await _mappingService.GetGroupsAsync();
        var mappings = await _mappingService.GetMappingsAsync();
        var favorites = await _favoritesService.GetAllAsync();
        var vocab = await _vocabularyService.GetAllAsync();

        var bundle = new VoiceCommandBundle
        {
            SchemaVersion = CurrentSchemaVersion,
            ExportedAt = DateTime.UtcNow,
            SourcePlatform = CurrentPlatform(),
            Groups = groups.Select(g => new BundleGroup(g.Id, g.Name, g.IsEnabled, g.SortOrder)).ToList(),
            Mappings = mappings.Select(m => new BundleMapping(
                m.Id, m.GroupId, m.SpokenPhrase, m.ActionType.ToString(),
                m.ActionParamsJson, m.IsEnabled, m.IsParameterized)).ToList(),
            Favorites = favorites.Select(f => new BundleFavorite(f.AppIdentifier, f.DisplayName, f.Aliases)).ToList(),
            Vocabulary = vocab.Select(v => new BundleVocabularyEntry(v.Word, v.Source, v.LinkedAppId)).ToList(),
        };

        // The stream is disposed before the count log line, so a failure while writing skips the
        // log.
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, bundle, JsonOptions);

        _logger.LogInformation(
            "Exported {Groups} groups, {Mappings} mappings, {Favorites} favorites, {Vocab} vocab entries to {Path}",
            bundle.Groups.Count, bundle.Mappings.Count, bundle.Favorites.Count, bundle.Vocabulary.Count, filePath);
    }

    /// <summary>
    /// Gives counts without touching any service. A read failure yields Valid false, all counts
    /// zero, no source platform and the error as the single warning.
    /// </summary>
    public async Task<BundlePreview> ReadPreviewAsync(string filePath)
    {
        var current = CurrentPlatform();
        var (bundle, error) = await ReadBundleFileAsync(filePath);
        if (bundle == null)
        {
            return new BundlePreview(false, 0, 0, 0, 0, null, current,
                new[] { error ?? "File contained no bundle data." });
        }

        var warnings = new List<string>();
        // Only newer versions warn; older or equal versions pass silently.
        if (bundle.SchemaVersion > CurrentSchemaVersion)
        {
            warnings.Add(
                $"Bundle schema v{bundle.SchemaVersion} is newer than this app supports (v{CurrentSchemaVersion}). Some data may be ignored.");
        }

        return new BundlePreview(
            Valid: true,
            GroupCount: bundle.Groups.Count,
            MappingCount: bundle.Mappings.Count,
            FavoriteCount: bundle.Favorites.Count,
            VocabularyCount: bundle.Vocabulary.Count,
            SourcePlatform: bundle.SourcePlatform,
            CurrentPlatform: current,
            Warnings: warnings);
    }

    /// <summary>
    /// Returns per-section added counts plus one combined skipped count. Sections not selected stay
    /// at zero.
    /// </summary>
    public async Task<BundleImportSummary> ImportAsync(
        string filePath,
        BundleImportSelection selection,
        BundleConflictMode conflictMode)
    {
        var warnings = new List<string>();
        var (bundle, error) = await ReadBundleFileAsync(filePath);
        if (bundle == null)
        {
            return new BundleImportSummary(0, 0, 0, 0, 0, new[] { error ?? "File contained no bundle data." });
        }

        if (bundle.SchemaVersion > CurrentSchemaVersion)
        {
            warnings.Add(
                $"Bundle schema v{bundle.SchemaVersion} is newer than this app supports " +
                $"(v{CurrentSchemaVersion}). Some data may be ignored.");
        }

        int groupsAdded = 0, groupsSkipped = 0;
        int mappingsAdded = 0, mappingsSkipped = 0;
        int favoritesAdded = 0, favSkipped = 0;
        int vocabAdded = 0, vocabSkipped = 0;

        // Groups and mappings are imported together because mappings rely on the group id map
        // built here.
        if (selection.Commands)
        {
            var existingGroups = await _mappingService.GetGroupsAsync();
            // Existing groups are matched by name, ignoring case, not by id.
            var existingGroupNames = existingGroups.ToDictionary(
                g => g.Name, g => g, StringComparer.OrdinalIgnoreCase);

            var groupIdMap = new Dictionary<Guid, Guid>();
            foreach (var bg in bundle.Groups)
            {
                // A name match reuses the local group whatever the conflict mode, so mappings
                // pointing at that bundle group land in the existing one.
                if (existingGroupNames.TryGetValue(bg.Name, out var existing))
                {
                    groupIdMap[bg.Id] = existing.Id;
                    groupsSkipped++;
                    continue;
                }

                var newGroup = new CommandMappingGroup
                {
                    Id = Guid.NewGuid(),
                    Name = bg.Name,
                    IsEnabled = bg.IsEnabled,
                    SortOrder = bg.SortOrder,
                };
                await _mappingService.AddGroupAsync(newGroup);
                // Registering the new group lets a later bundle group with the same name map to it
                // and count as skipped.
                existingGroupNames[bg.Name] = newGroup;
                groupIdMap[bg.Id] = newGroup.Id;
                groupsAdded++;
            }

            var existingMappings = await _mappingService.GetMappingsAsync();
            // Phrases are compared after Norm and with case-insensitive lookup, so " Open Mail"
            // and "open mail" clash.
            var existingPhrases = existingMappings
                .Select(m => Norm(m.SpokenPhrase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var bm in bundle.Mappings)
            {
                var phraseKey = Norm(bm.SpokenPhrase);
                // Outside Skip mode a clashing phrase still goes on to be added as a new mapping
                // with a fresh id.
                if (existingPhrases.Contains(phraseKey) && conflictMode == BundleConflictMode.Skip)
                {
                    mappingsSkipped++;
                    continue;
                }

                // Parsing ignores case. A phrase rejected here counts as skipped and also gets a
                // warning.
                if (!Enum.TryParse<CommandActionType>(bm.ActionType, ignoreCase: true, out var actionType))
                {
                    warnings.Add($"Skipped mapping \"{bm.SpokenPhrase}\" — unknown action type '{bm.ActionType}'.");
                    mappingsSkipped++;
                    continue;
                }

                Guid? newGroupId = null;
                // A mapping with no group, or whose group id is not among the bundle's groups, is
                // added with no group.
                if (bm.GroupId is { } sourceGid && groupIdMap.TryGetValue(sourceGid, out var mapped))
                {
                    newGroupId = mapped;
                }

                var newMapping = new CommandMapping
                {
                    Id = Guid.NewGuid(),
                    GroupId = newGroupId,
                    SpokenPhrase = bm.SpokenPhrase,
                    ActionType = actionType,
                    ActionParamsJson = bm.ActionParamsJson ?? "{}",
                    IsEnabled = bm.IsEnabled,
                    IsParameterized = bm.IsParameterized,
                };

                // A failed add only gives a warning; it counts as neither added nor skipped. The
                // phrase is recorded only after success, so a later duplicate in Skip mode is
                // skipped.
                try
                {
                    await _mappingService.AddMappingAsync(newMapping);
                    existingPhrases.Add(phraseKey);
                    mappingsAdded++;
                }
                catch (Exception ex)
                {
                    warnings.Add($"Failed to add mapping \"{bm.SpokenPhrase}\": {ex.Message}");
                }
            }
        }

        // Favorites are matched on the app identifier, ignoring case.
        if (selection.Favorites)
        {
            var existingFavs = await _favoritesService.GetAllAsync();
            var existingFavIds = existingFavs
                .Select(f => f.AppIdentifier)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Only identifier and display name are collected for the batch call.
            var favsToAdd = new List<(string Id, string Name)>();
            foreach (var bf in bundle.Favorites)
            {
                if (existingFavIds.Contains(bf.AppIdentifier) && conflictMode == BundleConflictMode.Skip)
                {
                    favSkipped++;
                    continue;
                }

                favsToAdd.Add((bf.AppIdentifier, bf.DisplayName));
            }

            if (favsToAdd.Count > 0)
                await _favoritesService.AddBatchAsync(favsToAdd);

            // Counts the entries handed to the batch call, not a result reported by the service.
            favoritesAdded = favsToAdd.Count;
        }

        // Vocabulary is added one word at a time so one failure does not stop the rest.
        if (selection.Vocabulary)
        {
            var existingVocab = await _vocabularyService.GetAllAsync();
            var existingVocabWords = existingVocab
                .Select(v => v.Word)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var bv in bundle.Vocabulary)
            {
                // Words match case-insensitively but without trimming, unlike mapping phrases.
                if (existingVocabWords.Contains(bv.Word) && conflictMode == BundleConflictMode.Skip)
                {
                    vocabSkipped++;
                    continue;
                }

                try
                {
                    await _vocabularyService.AddAsync(bv.Word, bv.Source, bv.LinkedAppId);
                    existingVocabWords.Add(bv.Word);
                    vocabAdded++;
                }
                catch (Exception ex)
                {
                    warnings.Add($"Failed to add vocab \"{bv.Word}\": {ex.Message}");
                }
            }
        }

        // Example: one group matched by name, two phrase clashes, no favorite clashes and one word
        // clash give a total of 4 skipped.
        var skipped = groupsSkipped + mappingsSkipped + favSkipped + vocabSkipped;
        var summary = new BundleImportSummary(
            groupsAdded, mappingsAdded, favoritesAdded, vocabAdded, skipped, warnings);

        _logger.LogInformation(
            "Imported bundle: +{G} groups, +{M} mappings, +{F} favorites, +{V} vocab, {Skipped} skipped",
            summary.GroupsAdded, summary.MappingsAdded, summary.FavoritesAdded,
            summary.VocabularyAdded, summary.Skipped);

        return summary;
    }

    // ------------------------------------------------------------------
    // Wire-format types
    // ------------------------------------------------------------------

    private sealed class VoiceCommandBundle
    {
        public int SchemaVersion { get; set; }
        public DateTime ExportedAt { get; set; }
        public string? SourcePlatform { get; set; }
        /// <summary>
        /// These initialisers stay in place when the JSON leaves a list out, so the counts read on
        /// preview and import see an empty list.
        /// </summary>
        public List<BundleGroup> Groups { get; set; } = new();
        public List<BundleMapping> Mappings { get; set; } = new();
        public List<BundleFavorite> Favorites { get; set; } = new();
        public List<BundleVocabularyEntry> Vocabulary { get; set; } = new();
    }

    /// <summary>
    /// The Id is used only as a key into the group id map; imported groups always get new ids.
    /// </summary>
    private sealed record BundleGroup(Guid Id, string Name, bool IsEnabled, int SortOrder);

    private sealed record BundleMapping(
        Guid Id,
        Guid? GroupId,
        string SpokenPhrase,
        string ActionType,
        string? ActionParamsJson,
        bool IsEnabled,
        bool IsParameterized);

    /// <summary>
    /// Aliases are written on export but not read back by import.
    /// </summary>
    private sealed record BundleFavorite(string AppIdentifier, string DisplayName, List<string> Aliases);

    private sealed record BundleVocabularyEntry(string Word, string Source, string? LinkedAppId);

    /// <summary>
    /// Folds every failure, whether a missing file or malformed JSON, into an error message and an
    /// error log, so callers only test for a null bundle.
    /// </summary>
    private async Task<(VoiceCommandBundle? Bundle, string? Error)> ReadBundleFileAsync(string filePath)
    {
        try
        {
            await using var stream = File.OpenRead(filePath);
            var bundle = await JsonSerializer.DeserializeAsync<VoiceCommandBundle>(stream, JsonOptions);
            // A file holding the JSON literal null deserialises to null and is reported as having
            // no bundle data.
            return bundle == null ? (null, "File contained no bundle data.") : (bundle, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read bundle from {Path}", filePath);
            return (null, $"Could not read file: {ex.Message}");
        }
    }

    /// <summary>
    /// Gives a lowercase tag that is stored in exports and shown beside the source platform in
    /// previews. Windows is tested first, then macOS, then Linux, and any other OS gives "unknown".
    /// </summary>
    private static string CurrentPlatform()
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows)) return "windows";
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.OSX)) return "macos";
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Linux)) return "linux";
        return "unknown";
    }

    /// <summary>
    /// Example: "  Open Mail " becomes "open mail".
    /// </summary>
    private static string Norm(string s) => s.Trim().ToLowerInvariant();
}
