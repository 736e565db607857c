/*
 * Event data for a hotkey press, giving the hotkey id, modifiers and key code.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public class HotkeyPressedEventArgs : EventArgs
{
    public required int HotkeyId { get; init; }
    public required ModifierKeys Modifiers { get; init; }
    public required int KeyCode { get; init; }
}
