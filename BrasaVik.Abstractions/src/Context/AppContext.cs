using System.Runtime.InteropServices;

namespace BrasaVik.Abstractions.Context;

/// <summary>Snapshot of the active app/focus for context-aware dictation.</summary>
/// <param name="ActiveAppName">Frontmost app name.</param>
/// <param name="WindowTitle">Focused window title.</param>
/// <param name="SelectedText">Selection in the focused field (may be empty).</param>
/// <param name="BundleIdOrProcessName">Bundle id or process name.</param>
/// <param name="FocusedElementRole">AX role of the editing element.</param>
/// <param name="CharBeforeCursor">Character before cursor from terminal buffer (TerminalSenseKit), if available.</param>
[StructLayout(LayoutKind.Auto)]
public record AppContext(
    string ActiveAppName,
    string WindowTitle,
    string SelectedText,
    string BundleIdOrProcessName,
    string FocusedElementRole,
    char? CharBeforeCursor = null
);
