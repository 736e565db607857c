/*
 * Holds one custom vocabulary word, its source and the app it is linked to.
 */
namespace BrasaVik.Abstractions.WakeWord;

public record CustomVocabularyEntry(string Id, string Word, string Source, string LinkedAppId, DateTime CreatedAt);
