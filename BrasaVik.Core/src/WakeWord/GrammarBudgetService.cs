using BrasaVik.Abstractions.WakeWord;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Service for tracking grammar word budget across all command sources including App Favorites.
/// </summary>
public sealed class GrammarBudgetService : IGrammarBudgetService
{
    private readonly ICommandMappingService _commandMapping;
    private readonly IAppFavoritesService _favorites;
    private readonly ICustomVocabularyService _vocabulary;

    /// <summary>
    /// Gets the maximum word budget.
    /// </summary>
    public int MaxWords { get; }

    /// <summary>
    /// Gets the current word count usage.
    /// </summary>
    public int CurrentUsage { get; private set; }

    /// <summary>
    /// Gets the current budget status.
    /// </summary>
    public GrammarBudgetStatus Status { get; private set; }

    /// <summary>
    /// Initializes a new instance of the GrammarBudgetService.
    /// </summary>
    /// <param name="commandMapping">Command mapping service.</param>
    /// <param name="favorites">App favorites service.</param>
    /// <param name="vocabulary">Custom vocabulary service.</param>
    /// <param name="maxWords">Maximum word budget (default 1000).</param>
    public GrammarBudgetService(
        ICommandMappingService commandMapping,
        IAppFavoritesService favorites,
        ICustomVocabularyService vocabulary,
        int maxWords = 1000)
    {
        _commandMapping = commandMapping;
        _favorites = favorites;
        _vocabulary = vocabulary;
        MaxWords = maxWords;
    }

    /// <summary>
    /// Checks if adding more words would exceed the budget.
    /// </summary>
    /// <param name="additionalWords">Number of additional words to check.</param>
    /// <returns>True if adding would not exceed, false if it would exceed budget.</returns>
    public bool CanAdd(int additionalWords)
    {
        // A negative count always passes, and a total that lands exactly on MaxWords is still
        // allowed.
        return CurrentUsage + additionalWords <= MaxWords;
    }

    /// <summary>
    /// Recalculates grammar word usage from all sources including App Favorites.
    /// </summary>
    /// <returns>Task that completes when recalculation is done.</returns>
    public async Task RecalculateAsync()
    {
        // Case-insensitive set: a word shared by several sources, or differing only in case,
        // counts once toward the budget.
        var allWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Command Mapping words
        var mappingWords = await _commandMapping.GetGrammarWordsAsync();
        foreach (var word in mappingWords)
        {
            allWords.Add(word);
        }

        // 2. App Favorites words
        var favoritesWords = await _favorites.GetGrammarWordsAsync();
        foreach (var word in favoritesWords)
        {
            allWords.Add(word);
        }

        // 3. Custom Vocabulary words
        var vocabularyWords = await _vocabulary.GetGrammarWordsAsync();
        foreach (var word in vocabularyWords)
        {
            allWords.Add(word);
        }

        // 4. Spoken-number conversion vocabulary
        foreach (var word in SpokenValueNormalizer.GetConversionWords())
        {
            allWords.Add(word);
        }

        // Usage is the distinct word count, not the sum of the source counts.
        CurrentUsage = allWords.Count;

        // Update status
        var ratio = (double)CurrentUsage / MaxWords;
        // With MaxWords 1000, 700 words is Yellow and 900 is Red; a MaxWords of zero makes the
        // ratio infinite or NaN, which gives Red or Green.
        Status = ratio switch
        {
            >= 0.9 => GrammarBudgetStatus.Red,
            >= 0.7 => GrammarBudgetStatus.Yellow,
            _ => GrammarBudgetStatus.Green
        };
    }
}
