using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>Sends a spoken key combination to the focused window with <c>xdotool key</c>.</summary>
public class XdotoolKeystrokeService : IKeystrokeService
{
    public async Task SendKeyCombinationAsync(VoiceKeyCombination combo)
    {
        var chord = string.Join("+", Modifiers(combo.Modifiers).Append(KeyName(combo.Key)));
        for (var i = 0; i < combo.RepeatCount; i++)
        {
            if (i > 0) await Task.Delay(combo.RepeatDelayMs);
            await Cli.RunAsync("xdotool", "key", "--clearmodifiers", chord);
        }
    }

    private static IEnumerable<string> Modifiers(VoiceModifiers m)
    {
        if (m.HasFlag(VoiceModifiers.Control)) yield return "ctrl";
        if (m.HasFlag(VoiceModifiers.Shift)) yield return "shift";
        if (m.HasFlag(VoiceModifiers.Alt)) yield return "alt";
        if (m.HasFlag(VoiceModifiers.Command)) yield return "super";
    }

    /// <summary>The parser's key names as X keysym names.</summary>
    internal static string KeyName(string key) => key switch
    {
        "enter" => "Return", "tab" => "Tab", "escape" => "Escape", "space" => "space", "backspace" => "BackSpace",
        "delete" => "Delete", "up" => "Up", "down" => "Down", "left" => "Left", "right" => "Right",
        "home" => "Home", "end" => "End", "pageup" => "Prior", "pagedown" => "Next",
        "+" => "plus", "-" => "minus", "=" => "equal",
        ['f', _, ..] when int.TryParse(key[1..], out _) => key.ToUpperInvariant(),
        _ => key,
    };
}
