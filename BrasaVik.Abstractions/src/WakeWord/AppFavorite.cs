/*
 * Holds one favorite app with its aliases, optional icon bytes and creation time.
 */
namespace BrasaVik.Abstractions.WakeWord;

public record AppFavorite(string Id, string AppIdentifier, string DisplayName, List<string> Aliases, byte[]? IconData, DateTime CreatedAt);
