using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>Shortcuts that Linux desktops and most applications already use.</summary>
public class LinuxHotkeyConflictDetector : IHotkeyConflictDetector
{
    /// <summary>
    /// Super is matched as ModifierKeys.Meta.
    /// </summary>
    private const ModifierKeys Ctrl = ModifierKeys.Ctrl, Alt = ModifierKeys.Alt, Shift = ModifierKeys.Shift, Super = ModifierKeys.Meta;

    /// <summary>
    /// Keys match the exact modifier set, so Ctrl+Shift+C is distinct from Ctrl+C. Letters are
    /// keyed by their uppercase character code ('C' is 67), and other keys by numeric key code.
    /// </summary>
    private static readonly Dictionary<(ModifierKeys, int), string> KnownConflicts = new()
    {
        { (Ctrl, 'C'), "Copy (Ctrl+C)" },
        { (Ctrl, 'V'), "Paste (Ctrl+V)" },
        { (Ctrl, 'X'), "Cut (Ctrl+X)" },
        { (Ctrl, 'Z'), "Undo (Ctrl+Z)" },
        { (Ctrl, 'A'), "Select all (Ctrl+A)" },
        { (Ctrl, 'S'), "Save (Ctrl+S)" },
        { (Ctrl, 'Q'), "Quit (Ctrl+Q)" },
        { (Ctrl, 'W'), "Close tab (Ctrl+W)" },
        { (Ctrl | Shift, 'V'), "Paste in terminals (Ctrl+Shift+V)" },
        { (Ctrl | Shift, 'C'), "Copy in terminals (Ctrl+Shift+C)" },
        { (Alt, 9), "Switch windows (Alt+Tab)" },
        { (Alt, 115), "Close window (Alt+F4)" },
        { (Alt, 32), "Window menu (Alt+Space)" },
        { (Ctrl | Alt, 'T'), "Open terminal (Ctrl+Alt+T)" },
        { (Ctrl | Alt, 'L'), "Lock screen (Ctrl+Alt+L)" },
        { (Ctrl | Alt, 127), "Log out (Ctrl+Alt+Delete)" },
        { (Super, 32), "Switch input source (Super+Space)" },
        { (Super, 'L'), "Lock screen (Super+L)" },
        { (Super, 'D'), "Show desktop (Super+D)" },
        { (Super, 'E'), "File manager (Super+E)" },
    };

    /// <summary>
    /// Only exact entries count. With no match the result is false and the description is null.
    /// </summary>
    public bool HasConflict(ModifierKeys modifiers, int keyCode, out string? conflictDescription) =>
        KnownConflicts.TryGetValue((modifiers, keyCode), out conflictDescription);
}
