namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// A hotkey — one or more modifiers held together with a key. A hotkey with no modifiers is not accepted: a bare key (even an F-key)
/// would swallow every ordinary keystroke, so callers must reject a combo without modifiers.
/// </summary>
public readonly record struct HotkeyCombo(ModifierKeys Modifiers, int KeyCode);
