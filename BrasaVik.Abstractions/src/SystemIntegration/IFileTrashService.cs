namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Trash a file when the platform allows it.
/// </summary>
public interface IFileTrashService
{
    /// <summary>
    /// Moves a file to the OS trash. Returns <c>false</c> when no per-platform
    /// trash mechanism is available and the file must be removed permanently, so
    /// the caller can pick a matching delete message before touching the file.
    /// Other failures propagate — callers that must be best-effort catch them.
    /// </summary>
    bool TryMoveToTrash(string fullPath);
}
