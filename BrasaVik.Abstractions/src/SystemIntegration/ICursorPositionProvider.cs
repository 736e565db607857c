/*
 * Returns the current cursor position as an X, Y tuple.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface ICursorPositionProvider
{
    (int X, int Y) GetCursorPosition();
}
