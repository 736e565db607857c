using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.UI.Controls;

/// <summary>
/// Inline hotkey capture surface. It sits in the settings window's hotkey card and records the next
/// real key chord (modifiers + key) while <see cref="IsActive"/> is true — no window, no modal — so
/// the user sees their selection in the card itself. "Press keys..." is a placeholder of input, not a
/// button: while active the recorder waits for a chord. Escape or the Back HUD button cancels
/// (<see cref="RecordingCancelled"/>). Lone modifier presses are ignored; an
/// unrecognized key leaves the recorder active.
/// </summary>
public partial class HotkeyRecorder : UserControl
{
    public static readonly StyledProperty<string> HotkeyDisplayTextProperty =
        AvaloniaProperty.Register<HotkeyRecorder, string>(nameof(HotkeyDisplayText), "Press keys...");

    public static readonly StyledProperty<string> CancelButtonTextProperty =
        AvaloniaProperty.Register<HotkeyRecorder, string>(nameof(CancelButtonText), "Back");

    public static readonly StyledProperty<string> CancelButtonToolTipProperty =
        AvaloniaProperty.Register<HotkeyRecorder, string>(nameof(CancelButtonToolTip),
            "Go back without changing the hotkey.");

    /// <summary>
    /// This defaults to false, so the recorder ignores all keys until the owner sets it to true.
    /// </summary>
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<HotkeyRecorder, bool>(nameof(IsActive));

    public string HotkeyDisplayText
    {
        get => GetValue(HotkeyDisplayTextProperty);
        set => SetValue(HotkeyDisplayTextProperty, value);
    }

    public string CancelButtonText
    {
        get => GetValue(CancelButtonTextProperty);
        set => SetValue(CancelButtonTextProperty, value);
    }

    public string CancelButtonToolTip
    {
        get => GetValue(CancelButtonToolTipProperty);
        set => SetValue(CancelButtonToolTipProperty, value);
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>Fired once with the recorded chord: the modifiers held and the SharpHook key code.</summary>
    public event EventHandler<HotkeyCapturedEventArgs>? HotkeyCaptured;

    /// <summary>Fired when the user cancels recording (Escape or the Back HUD button). Restores the resting prompt without changing the hotkey.</summary>
    public event EventHandler? RecordingCancelled;

    public HotkeyRecorder()
    {
        InitializeComponent();
    }

    /// <summary>Steals keyboard focus when the recorder becomes active so the very next keypress is captured without clicking first.</summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only the change to true takes focus. Deactivating leaves focus wherever it currently is.
        if (change.Property == IsActiveProperty && change.GetNewValue<bool>())
        {
            Focus();
        }
    }

    /// <summary>The Back HUD button cancels — the same effect as Escape — so the user always has a visible exit during capture.</summary>
    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        RecordingCancelled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // When the recorder is inactive, key presses pass through untouched and stay unhandled, so
        // ordinary keyboard use of the control is not affected.
        if (!IsActive)
        {
            return;
        }

        // Escape is checked before the modifier and mapping steps, so it always cancels and can
        // never be recorded as a hotkey, even when modifiers are held.
        if (e.Key == Key.Escape)
        {
            RecordingCancelled?.Invoke(this, EventArgs.Empty);
            // This marks the event handled so that Escape does not also bubble up and close or
            // affect the surrounding settings window.
            e.Handled = true;
            return;
        }

        // Modifier-only presses reach here too; bail until a real key arrives.
        if (e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin)
        {
            return;
        }

        // The modifier set is read from the event flags rather than the pressed key, so
        // Ctrl+Shift+K reports both modifiers together with the K code.
        ModifierKeys modifiers = 0;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) modifiers |= ModifierKeys.Control;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) modifiers |= ModifierKeys.Alt;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) modifiers |= ModifierKeys.Shift;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) modifiers |= ModifierKeys.Meta;

        // Returns 0 for any key the mapping doesn't cover, and the recorder then stays active
        // without marking the event handled, so a later supported key can still complete the
        // chord.
        int keyCode = AvaloniaKeyToSharpHookKeyCode(e.Key);
        if (keyCode == 0)
        {
            return;
        }

        HotkeyCaptured?.Invoke(this, new HotkeyCapturedEventArgs(modifiers, keyCode));
        // This is set only after the event is raised. Capturing does not reset IsActive here, so
        // the owner has to deactivate the recorder to stop a further chord from being recorded.
        e.Handled = true;
    }

    /// <summary>Maps an Avalonia <see cref="Key"/> to the SharpHook key code; unsupported keys map to 0.</summary>
    private static int AvaloniaKeyToSharpHookKeyCode(Key key)
    {
        int value = (int)key;

        // Letters: Avalonia Key.A (44) .. Key.Z (69) -> SharpHook Keys.A (65) .. Keys.Z (90); order matches.
        if (value >= (int)Key.A && value <= (int)Key.Z)
        {
            // Key.C is A+2, so it maps to 65+2 = 67, which is SharpHook Keys.C.
            return 65 + (value - (int)Key.A);
        }

        // Top-row digits: Avalonia Key.D0 (34) .. Key.D9 (43) -> SharpHook Keys.D0 (48) .. Keys.D9 (57).
        if (value >= (int)Key.D0 && value <= (int)Key.D9)
        {
            // Key.D7 is D0+7, so it maps to 48+7 = 55.
            return 48 + (value - (int)Key.D0);
        }

        // Function keys: Avalonia Key.F1 (90) .. Key.F12 (101) -> SharpHook Keys.F1 (112) .. Keys.F12 (123).
        if (value >= (int)Key.F1 && value <= (int)Key.F12)
        {
            // Key.F5 is F1+4, so it maps to 112+4 = 116.
            return 112 + (value - (int)Key.F1);
        }

        // These keys are not in a contiguous range, so each one is listed directly. Escape never
        // reaches this point from OnKeyDown because it cancels first, but it is still mapped here.
        return key switch
        {
            Key.Space => 32,
            Key.Tab => 9,
            Key.Enter => 10,
            Key.Escape => 27,
            Key.Back => 8,
            Key.Delete => 127,
            _ => 0,
        };
    }
}

/// <summary>Carries the chord captured by <see cref="HotkeyRecorder"/>: the held modifier set and the SharpHook key code of the keystroke.</summary>
public class HotkeyCapturedEventArgs : EventArgs
{
    public ModifierKeys Modifiers { get; }
    public int KeyCode { get; }

    public HotkeyCapturedEventArgs(ModifierKeys modifiers, int keyCode)
    {
        Modifiers = modifiers;
        KeyCode = keyCode;
    }
}
