/*
 * Sends one voice key combination as keystrokes, asynchronously.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface IKeystrokeService
{
    Task SendKeyCombinationAsync(VoiceKeyCombination combo);
}
