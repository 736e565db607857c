namespace BrasaVik.Abstractions.WakeWord;

/// <summary>KeyCombo parameters: a key name and its modifiers ("Ctrl", "Shift", "Alt", "Cmd").</summary>
public class KeyComboParams
{
    public string Key { get; set; } = string.Empty;
    public List<string> Modifiers { get; set; } = [];
}
