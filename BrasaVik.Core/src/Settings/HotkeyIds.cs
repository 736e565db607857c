namespace BrasaVik.Core.Settings;

/// <summary>
/// Public constants for Win32 hotkey registration IDs.
/// </summary>
public static class HotkeyIds
{
    /// <summary>
    /// Registration ID for the primary hotkey (both tap and hold behavior).
    /// </summary>
    public const int Activation = 1;

    /// <summary>
    /// Registration ID for the command-mode hotkey.
    /// </summary>
    public const int CommandMode = 2;

    /// <summary>
    /// Registration ID for the Escape cancellation hotkey.
    /// </summary>
    public const int Escape = 3;

    /// <summary>
    /// Registration ID for the smart injection toggle hotkey.
    /// </summary>
    public const int SmartInjectionToggle = 4;

    /// <summary>
    /// Registration ID for the secondary activation hotkey.
    /// </summary>
    public const int SecondaryActivation = 5;

    /// <summary>
    /// Registration ID for the AI refinement toggle hotkey.
    /// </summary>
    public const int AiRefinementToggle = 6;

    /// <summary>
    /// Registration ID for the "Hands-Free Mode" toggle hotkey.
    /// </summary>
    public const int HandsFreeToggle = 7;
}
