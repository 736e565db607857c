using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Core.Settings;

/// <summary>A hotkey to register: its id (<see cref="HotkeyIds"/>), name and chord.</summary>
public readonly record struct PlannedHotkey(int Id, string Name, string DisplayName, ModifierKeys Modifiers, int KeyCode);

/// <summary>The hotkeys to register, and the activation chords the elevated-window watcher observes.</summary>
public sealed record HotkeyRegistrationPlan(IReadOnlyList<PlannedHotkey> Registrations, IReadOnlyList<PlannedHotkey> ElevatedActivationWatch);

/// <summary>
/// Turns the saved hotkey settings into the registration list; unset chords take their defaults, disabled ones are skipped.
/// </summary>
public static class HotkeyRegistrationPlanner
{
    public static HotkeyRegistrationPlan Build(AppSettings settings)
    {
        var registrations = new List<PlannedHotkey>();
        void Add(int id, string name, HotkeySettings? hotkey, HotkeySettings? fallback = null)
        {
            // A chord never recorded (key code 0) is its default one, as the Hotkeys page shows it.
            if (fallback != null && hotkey is not { KeyCode: > 0 })
            {
                fallback.Enabled = hotkey?.Enabled ?? true;
                hotkey = fallback;
            }
            if (hotkey is { Enabled: true, KeyCode: > 0 })
                registrations.Add(new PlannedHotkey(id, name, hotkey.DisplayName, hotkey.Modifiers, hotkey.KeyCode));
        }

        Add(HotkeyIds.Activation, "Activation", settings.ActivationHotkey, HotkeyDefaults.GetDefaultActivationHotkey());
        Add(HotkeyIds.SecondaryActivation, "Secondary activation", settings.SecondaryActivationHotkey, HotkeyDefaults.GetDefaultSecondaryActivationHotkey());
        Add(HotkeyIds.CommandMode, "Command mode", settings.CommandModeHotkey, HotkeyDefaults.GetDefaultCommandModeHotkey());
        Add(HotkeyIds.SmartInjectionToggle, "Smart injection toggle", settings.SmartInjectionToggleHotkey);
        Add(HotkeyIds.AiRefinementToggle, "AI refinement toggle", settings.AiRefinementToggleHotkey, HotkeyDefaults.GetDefaultAiRefinementToggleHotkey());
        Add(HotkeyIds.HandsFreeToggle, "Hands-free toggle", settings.HandsFreeToggleHotkey, HotkeyDefaults.GetDefaultHandsFreeToggleHotkey());
        return new HotkeyRegistrationPlan(registrations,
            registrations.Where(r => r.Id is HotkeyIds.Activation or HotkeyIds.SecondaryActivation).ToList());
    }
}
