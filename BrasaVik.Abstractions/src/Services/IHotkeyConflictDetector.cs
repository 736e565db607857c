/*
 * Reports whether a modifier and key code pair conflicts, with an optional description.
 */
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Abstractions.Services;

public interface IHotkeyConflictDetector
{
    bool HasConflict(ModifierKeys modifiers, int keyCode, out string? conflictDescription);
}
