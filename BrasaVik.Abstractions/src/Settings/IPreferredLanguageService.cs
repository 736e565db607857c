/*
 * Stores the user's preferred languages by code: add, remove, mark one as default, and reorder by
 * an ordered list of codes.
 */
namespace BrasaVik.Abstractions.Settings;

public interface IPreferredLanguageService
{
    Task<IReadOnlyList<PreferredLanguage>> GetAllAsync();
    Task AddAsync(string code, string displayName);
    Task RemoveAsync(string code);
    Task SetDefaultAsync(string code);
    Task<PreferredLanguage?> GetDefaultAsync();
    Task UpdateSortOrderAsync(IReadOnlyList<string> orderedCodes);
}
