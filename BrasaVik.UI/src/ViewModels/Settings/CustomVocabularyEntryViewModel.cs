/*
 * Wraps one vocabulary entry for display, exposing its id, word, source and creation time as
 * read-only values taken straight from the wrapped model.
 */
using BrasaVik.Abstractions.WakeWord;

namespace BrasaVik.UI.ViewModels.Settings;

public class CustomVocabularyEntryViewModel
{
    private readonly CustomVocabularyEntry _model;

    public string Id => _model.Id;
    public string Word => _model.Word;
    public string Source => _model.Source;
    public DateTime CreatedAt => _model.CreatedAt;

    public CustomVocabularyEntryViewModel(CustomVocabularyEntry model)
    {
        _model = model;
    }
}
