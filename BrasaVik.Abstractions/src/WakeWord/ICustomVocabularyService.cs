/*
 * Stores vocabulary words tagged by source, optionally linked to an app id. AddBatchAsync takes
 * one comma-delimited string, GetWordCount is synchronous, and VocabularyChanged signals changes.
 */
namespace BrasaVik.Abstractions.WakeWord;

public interface ICustomVocabularyService
{
    Task<IReadOnlyList<CustomVocabularyEntry>> GetAllAsync();
    Task<int> AddAsync(string word, string source, string? linkedAppId = null);
    Task<int> AddBatchAsync(string commaDelimitedWords, string source);
    Task RemoveAsync(string id);
    Task<IReadOnlySet<string>> GetGrammarWordsAsync();
    int GetWordCount();
    event EventHandler VocabularyChanged;
}
