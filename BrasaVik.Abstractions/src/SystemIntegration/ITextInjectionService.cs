using System.Threading;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Puts text into whatever window has focus at call time, so focus has to be right before calling.
/// </summary>
public interface ITextInjectionService
{
    /// <summary>
    /// Injects text into the currently focused application.
    /// </summary>
    /// <param name="text">The text to inject.</param>
    /// <param name="isRemoteDesktop">Whether the target is a remote desktop session.</param>
    /// <param name="targetProcessName">The executable name (e.g. "notepad.exe" or "notepad") of the target app for terminal detection.</param>
    /// <param name="avoidClipboard">When true, injection strategies avoid clobbering the system clipboard.</param>
    /// <returns>True if injection was successful, false otherwise.</returns>
    Task<bool> InjectTextAsync(string text, bool isRemoteDesktop = false, string? targetProcessName = null, bool avoidClipboard = false, Abstractions.Settings.TextInjectionMode? resolvedMode = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Simulates the OS native copy action (Ctrl+C / Cmd+C).
    /// </summary>
    /// <param name="isTerminal">Override for terminal detection.</param>
    /// <returns>A task that completes when the copy action has been dispatched.</returns>
    Task SimulateCopyAsync(bool isTerminal = false);
}
