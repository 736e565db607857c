/*
 * These records set the JSON layout of an exported configuration bundle: a meta header followed by
 * lists of groups, mappings, favorites and custom vocabulary entries. Each list item is a flat
 * DTO. The JsonPropertyName attributes fix the names written to the file, so renaming a C#
 * property leaves the format unchanged, but editing an attribute string breaks compatibility with
 * existing files. Preview, selection and summary records cover the import flow: what the file
 * holds, what the user picked, and what was added.
 */
using System.Text.Json.Serialization;

namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// Nothing here parses Version or ExportedAt; they stay opaque strings until code elsewhere reads
/// them.
/// </summary>
public sealed record BundleMeta(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("exportedAt")] string ExportedAt,
    [property: JsonPropertyName("appVersion")] string AppVersion);

/// <summary>
/// Dates and icon data are strings in these DTOs, unlike the DateTime and byte array on the domain
/// records, so whatever builds or reads them must convert both.
/// </summary>
public sealed record BundleGroupDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("groupName")] string GroupName,
    [property: JsonPropertyName("appIdentifier")] string AppIdentifier,
    [property: JsonPropertyName("aliases")] List<string> Aliases,
    [property: JsonPropertyName("iconData")] string? IconData,
    [property: JsonPropertyName("createdAt")] string CreatedAt);

/// <summary>
/// GroupId refers to a BundleGroupDto Id. ExecutionOverrides is nested without attributes of its
/// own, so its JSON names follow the serializer options.
/// </summary>
public sealed record BundleResolvedMappingDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("groupId")] string GroupId,
    [property: JsonPropertyName("matchMode")] string MatchMode,
    [property: JsonPropertyName("pattern")] string Pattern,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("preferredProvider")] string? PreferredProvider,
    [property: JsonPropertyName("executionOverrides")] ExecutionOverrides? ExecutionOverrides,
    [property: JsonPropertyName("parameterSchema")] string? ParameterSchema,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Mirrors AppFavorite field for field, except the icon and date are strings.
/// </summary>
public sealed record BundleFavoriteDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("appIdentifier")] string AppIdentifier,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("aliases")] List<string> Aliases,
    [property: JsonPropertyName("iconData")] string? IconData,
    [property: JsonPropertyName("createdAt")] string CreatedAt);

public sealed record BundleCustomVocabularyEntryDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("word")] string Word,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("linkedAppId")] string LinkedAppId,
    [property: JsonPropertyName("createdAt")] string CreatedAt);

public sealed record ConfigurationBundleDto(
    [property: JsonPropertyName("meta")] BundleMeta Meta,
    [property: JsonPropertyName("groups")] List<BundleGroupDto> Groups,
    [property: JsonPropertyName("mappings")] List<BundleResolvedMappingDto> Mappings,
    [property: JsonPropertyName("favorites")] List<BundleFavoriteDto> Favorites,
    [property: JsonPropertyName("customVocabulary")] List<BundleCustomVocabularyEntryDto> CustomVocabulary);

/// <summary>
/// Counts per section of what an import actually added, plus messages to show the user.
/// </summary>
public sealed record BundleImportSummary(
    int GroupsAdded,
    int MappingsAdded,
    int FavoritesAdded,
    int VocabularyAdded,
    int Skipped,
    IReadOnlyList<string> Warnings);

/// <summary>
/// What a bundle file holds, read before import. Valid is false when the file could not be read.
/// </summary>
public sealed record BundlePreview(
    bool Valid,
    int GroupCount,
    int MappingCount,
    int FavoriteCount,
    int VocabularyCount,
    string? SourcePlatform,
    string CurrentPlatform,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Favorites are per-OS, so ones exported on another platform may not match apps here.</summary>
    public bool FavoritesCrossPlatform =>
        SourcePlatform != null && !string.Equals(SourcePlatform, CurrentPlatform, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Which parts of a bundle the user chose to import.
/// </summary>
public sealed record BundleImportSelection(bool Commands, bool Favorites, bool Vocabulary);
