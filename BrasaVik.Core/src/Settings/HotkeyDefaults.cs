using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Per-OS default hotkeys. Key codes are the SharpHook codes the recorder captures
/// (letters are their ASCII capitals, Space is 0x20). On macOS Command stands in for Ctrl.
/// </summary>
public static class HotkeyDefaults
{
    private const int Space = 0x20;

    private static ModifierKeys Primary => OperatingSystem.IsMacOS() ? ModifierKeys.Meta : ModifierKeys.Ctrl;

    public static HotkeySettings GetDefaultActivationHotkey() => Create(Primary | ModifierKeys.Shift, Space);

    /// <summary>Ships switched off; the combination is only a suggestion for when the user turns it on.</summary>
    public static HotkeySettings GetDefaultSecondaryActivationHotkey() => Create(Primary | ModifierKeys.Alt, Space, enabled: false);

    public static HotkeySettings GetDefaultCommandModeHotkey() => Create(Primary | ModifierKeys.Shift, 'K');

    public static HotkeySettings GetDefaultAiRefinementToggleHotkey() => Create(Primary | ModifierKeys.Shift, 'R');

    public static HotkeySettings GetDefaultHandsFreeToggleHotkey() => Create(Primary | ModifierKeys.Shift, 'H');

    /// <summary>Modifier names joined with "+" in the order Ctrl, Alt/Option, Shift, Win/Cmd/Super.</summary>
    public static string GetModifierDisplayName(ModifierKeys modifiers)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Ctrl)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add(OperatingSystem.IsMacOS() ? "Option" : "Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Meta))
            parts.Add(OperatingSystem.IsMacOS() ? "Cmd" : OperatingSystem.IsWindows() ? "Win" : "Super");
        return string.Join("+", parts);
    }

    private static HotkeySettings Create(ModifierKeys modifiers, int keyCode, bool enabled = true) => new()
    {
        Modifiers = modifiers,
        KeyCode = keyCode,
        DisplayName = GetModifierDisplayName(modifiers) + "+" + (keyCode == Space ? "Space" : ((char)keyCode).ToString()),
        Enabled = enabled
    };
}
