/*
 * Reports whether a modifier-and-key pair matches a fixed table of common macOS shortcuts, giving
 * that shortcut's description when it does.
 */
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of hotkey conflict detector.
/// </summary>
public class MacOSHotkeyConflictDetector : IHotkeyConflictDetector
{
    /// <summary>
    /// Known conflicts for macOS platform.
    /// </summary>
    private static readonly Dictionary<(ModifierKeys, int), string> KnownConflicts = new()
    {
        { (ModifierKeys.Command, 'C'), "Copy (⌘C)" },
        { (ModifierKeys.Command, 'V'), "Paste (⌘V)" },
        { (ModifierKeys.Command, 'X'), "Cut (⌘X)" },
        { (ModifierKeys.Command, 'Z'), "Undo (⌘Z)" },
        { (ModifierKeys.Command, 'Q'), "Quit (⌘Q)" },
        { (ModifierKeys.Command, 'W'), "Close Window (⌘W)" },
        { (ModifierKeys.Command, 'H'), "Hide (⌘H)" },
        { (ModifierKeys.Command, 'M'), "Minimize (⌘M)" },

        // System conflicts
        { (ModifierKeys.Command | ModifierKeys.Shift, 'Z'), "Redo (⌘⇧Z)" },
        { (ModifierKeys.Command | ModifierKeys.Shift, 0x33), "Delete (⌘⇧⌫)" },
        { (ModifierKeys.Command, 0x20), "Spotlight (⌘Space)" },
    };

    /// <summary>
    /// Matching is exact on the whole modifier set: Command+Shift+C finds no entry although
    /// Command+C does.
    /// </summary>
    public bool HasConflict(ModifierKeys modifiers, int keyCode, out string? conflictDescription)
    {
        // Letters are keyed by uppercase character code, so lowercase 'c' (99) misses the
        // Command+'C' (67) entry.
        if (KnownConflicts.TryGetValue((modifiers, keyCode), out var description))
        {
            conflictDescription = description;
            return true;
        }

        // The out value must be set on every path, and null means no known conflict.
        conflictDescription = null;
        return false;
    }
}
