/*
 * Reads the selected text as a nullable string. isTerminal defaults to false.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface ISelectedTextService
{
    Task<string?> GetSelectedTextAsync(bool isTerminal = false);
}
