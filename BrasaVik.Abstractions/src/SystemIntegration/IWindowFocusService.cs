/*
 * Declares a void pair of calls to capture the current window and later restore it.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface IWindowFocusService
{
    void CaptureCurrentWindow();
    void RestoreCapturedWindow();
}
