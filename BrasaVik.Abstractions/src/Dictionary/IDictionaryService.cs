namespace BrasaVik.Abstractions.Dictionary;

/// <summary>
/// The user's word list; ApplyToTextAsync replaces triggers in a transcript.
/// </summary>
public interface IDictionaryService
{
    Task<IReadOnlyList<DictionaryEntry>> GetEntriesAsync();
    Task AddEntryAsync(DictionaryEntry entry);
    Task UpdateEntryAsync(DictionaryEntry entry);
    Task DeleteEntryAsync(Guid id);
    Task<string> ApplyToTextAsync(string rawText);
}

/// <summary>
/// The organisation's shared word list, merged under the personal one.
/// </summary>
public interface ITeamDictionaryService
{
    Task<bool> IsTeamDictionaryActiveAsync();
    Task<IReadOnlyList<DictionaryEntry>> GetTeamEntriesAsync();
}
