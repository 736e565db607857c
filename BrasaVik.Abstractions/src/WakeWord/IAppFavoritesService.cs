/*
 * Asynchronous store of favorite apps, each added by identifier and display name. Only single adds
 * and UpdateAliasesAsync carry aliases, removal goes by string id, and FavoritesChanged signals
 * changes.
 */
namespace BrasaVik.Abstractions.WakeWord;

public interface IAppFavoritesService
{
    Task<IReadOnlyList<AppFavorite>> GetAllAsync();
    Task AddAsync(string appIdentifier, string displayName, List<string>? aliases = null);
    Task AddBatchAsync(IReadOnlyList<(string AppIdentifier, string DisplayName)> apps);
    Task RemoveAsync(string id);
    Task UpdateAliasesAsync(string id, List<string> aliases);
    Task<IReadOnlySet<string>> GetGrammarWordsAsync();
    event EventHandler? FavoritesChanged;
}
