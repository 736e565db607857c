using System.Text.Json;
using BrasaVik.Abstractions.Dictionary;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Dictionary;

/// <summary>
/// The organisation's shared word list, read from its local cached copy (team-dictionary.json next
/// to the personal dictionary). Active only when the user keeps the team dictionary on and is signed in.
/// </summary>
public sealed class TeamDictionaryService : ITeamDictionaryService
{
    private readonly ISettingsService _settings;
    private readonly ILogger<TeamDictionaryService> _logger;
    private readonly string _filePath;
    private (DateTime Stamp, IReadOnlyList<DictionaryEntry> Entries)? _cache;

    public TeamDictionaryService(ISettingsService settings, ILogger<TeamDictionaryService> logger, string? filePath = null)
    {
        _settings = settings;
        _logger = logger;
        _filePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", "team-dictionary.json");
    }

    public async Task<bool> IsTeamDictionaryActiveAsync()
    {
        var settings = await _settings.LoadAsync();
        return settings.TeamDictionaryEnabled && !string.IsNullOrEmpty(settings.PlatformAccount?.UserId) && File.Exists(_filePath);
    }

    /// <summary>
    /// The parsed file is cached until its write time changes; an unreadable file yields no entries.
    /// </summary>
    public async Task<IReadOnlyList<DictionaryEntry>> GetTeamEntriesAsync()
    {
        if (!File.Exists(_filePath))
        {
            return Array.Empty<DictionaryEntry>();
        }
        var stamp = File.GetLastWriteTimeUtc(_filePath);
        if (_cache is { } cached && cached.Stamp == stamp)
        {
            return cached.Entries;
        }
        try
        {
            await using var stream = File.OpenRead(_filePath);
            var entries = await JsonSerializer.DeserializeAsync<List<DictionaryEntry>>(stream) ?? new List<DictionaryEntry>();
            IReadOnlyList<DictionaryEntry> live = entries.Where(e => e.DeletedAtUtc == null).ToList();
            _cache = (stamp, live);
            return live;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Team dictionary could not be read from {Path}", _filePath);
            return Array.Empty<DictionaryEntry>();
        }
    }
}
