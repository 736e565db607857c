/*
 * Checks whether a requested modifier-and-key combination matches one entry in a fixed table of
 * Windows system shortcuts, and reports that entry's label. HasConflict turns the integer key code
 * into a SharpHook KeyCode and scans the shared static table in order. Modifiers must match
 * exactly, so extra or missing modifiers never count as a conflict. The class keeps no
 * per-instance state.
 */
using System.Collections.Generic;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;
using SharpHook.Native;

namespace BrasaVik.Platform.Windows.Services
{
    public class WindowsHotkeyConflictDetector : IHotkeyConflictDetector
    {
        /// <summary>
        /// Each modifier and key pair appears once, so at most one entry can match. Tab and S each
        /// appear under several modifier sets that stay distinct.
        /// </summary>
        private static readonly IReadOnlyList<(ModifierKeys Modifiers, KeyCode KeyCode, string Description)> WindowsSystemHotkeys = new[]
        {
            // Ctrl+Key
            (ModifierKeys.Ctrl, KeyCode.VcC, "Copy"),
            (ModifierKeys.Ctrl, KeyCode.VcV, "Paste"),
            (ModifierKeys.Ctrl, KeyCode.VcX, "Cut"),
            (ModifierKeys.Ctrl, KeyCode.VcZ, "Undo"),
            (ModifierKeys.Ctrl, KeyCode.VcY, "Redo"),
            (ModifierKeys.Ctrl, KeyCode.VcA, "Select All"),
            (ModifierKeys.Ctrl, KeyCode.VcS, "Save"),
            (ModifierKeys.Ctrl, KeyCode.VcP, "Print"),
            (ModifierKeys.Ctrl, KeyCode.VcW, "Close Window"),
            (ModifierKeys.Ctrl, KeyCode.VcN, "New"),
            (ModifierKeys.Ctrl, KeyCode.VcO, "Open"),
            (ModifierKeys.Ctrl, KeyCode.VcF, "Find"),
            (ModifierKeys.Ctrl, KeyCode.VcT, "New Tab"),
            (ModifierKeys.Ctrl, KeyCode.VcTab, "Switch Tab"),
            
            // Alt+Key
            (ModifierKeys.Alt, KeyCode.VcF4, "Close Application"),
            (ModifierKeys.Alt, KeyCode.VcTab, "Switch Application"),
            
            // Win+Key
            (ModifierKeys.Meta, KeyCode.VcD, "Show Desktop"),
            (ModifierKeys.Meta, KeyCode.VcE, "Open Explorer"),
            (ModifierKeys.Meta, KeyCode.VcL, "Lock Screen"),
            (ModifierKeys.Meta, KeyCode.VcR, "Run Dialog"),
            (ModifierKeys.Meta, KeyCode.VcTab, "Task View"),
            (ModifierKeys.Meta, KeyCode.VcS, "Windows Search / Copilot"),
            (ModifierKeys.Meta, KeyCode.VcA, "Action Center / Quick Settings"),
            (ModifierKeys.Meta, KeyCode.VcI, "Settings"),
            (ModifierKeys.Meta, KeyCode.VcK, "Connect / Cast"),
            (ModifierKeys.Meta, KeyCode.VcG, "Game Bar"),
            (ModifierKeys.Meta, KeyCode.VcH, "Voice Typing"),
            
            // Win+Shift+Key
            (ModifierKeys.Meta | ModifierKeys.Shift, KeyCode.VcS, "Screenshot Snip"),
            
            // Ctrl+Alt+Key
            (ModifierKeys.Ctrl | ModifierKeys.Alt, KeyCode.VcDelete, "Ctrl+Alt+Del (reserved)"),
            
            // Ctrl+Shift+Key
            (ModifierKeys.Ctrl | ModifierKeys.Shift, KeyCode.VcEscape, "Task Manager")
        };

        public bool HasConflict(ModifierKeys modifiers, int keyCode, out string? conflictDescription)
        {
            // The ushort cast keeps only the low 16 bits when not in a checked context, so 65536 +
            // n is read as key code n.
            var kc = (KeyCode)(ushort)keyCode;

            foreach (var (m, k, desc) in WindowsSystemHotkeys)
            {
                // For example, Ctrl|Shift with VcC finds no entry, because only plain Ctrl with
                // VcC is listed.
                if (m == modifiers && k == kc)
                {
                    // A Ctrl with VcC request yields "Conflicts with Windows system hotkey: Copy".
                    conflictDescription = "Conflicts with Windows system hotkey: " + desc;
                    return true;
                }
            }

            // The out parameter must be assigned on every path, so it is null when nothing
            // matches.
            conflictDescription = null;
            return false;
        }
    }
}
