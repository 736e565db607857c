using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IKeystrokeService"/>: a spoken key chord sent to the
/// focused window through SendInput.
/// </summary>
public class WindowsKeystrokeService : IKeystrokeService
{
    private readonly ILogger<WindowsKeystrokeService> _logger;

    public WindowsKeystrokeService(ILogger<WindowsKeystrokeService> logger)
    {
        _logger = logger;
    }

    public async Task SendKeyCombinationAsync(VoiceKeyCombination combo)
    {
        var vk = VirtualKeyFor(combo.Key);
        if (vk is null)
        {
            _logger.LogWarning("Keystroke: no Windows key for '{Key}'", combo.Key);
            return;
        }

        // "+" is Shift and the "=" key on the US layout.
        var modifiers = ModifiersFor(combo.Modifiers | (combo.Key == "+" ? VoiceModifiers.Shift : 0));
        for (var i = 0; i < combo.RepeatCount; i++)
        {
            if (i > 0) await Task.Delay(combo.RepeatDelayMs);
            if (!Win32Input.SendChord(modifiers, vk.Value))
                _logger.LogWarning("Keystroke: SendInput blocked for {Combo} (elevated target?)", combo);
        }
    }

    /// <summary>Virtual keys of spoken modifiers, in press order; the spoken "command" is the Windows key.</summary>
    public static IReadOnlyList<ushort> ModifiersFor(VoiceModifiers modifiers)
    {
        var keys = new List<ushort>();
        if (modifiers.HasFlag(VoiceModifiers.Control)) keys.Add(Win32Input.VK_CONTROL);
        if (modifiers.HasFlag(VoiceModifiers.Shift)) keys.Add(Win32Input.VK_SHIFT);
        if (modifiers.HasFlag(VoiceModifiers.Alt)) keys.Add(Win32Input.VK_MENU);
        if (modifiers.HasFlag(VoiceModifiers.Command)) keys.Add(Win32Input.VK_LWIN);
        return keys;
    }

    /// <summary>The virtual key for a key name of <see cref="VoiceKeyCombination"/>; null when Windows has none.</summary>
    public static ushort? VirtualKeyFor(string key) => key switch
    {
        { Length: 1 } when char.IsAsciiLetterLower(key[0]) => (ushort)char.ToUpperInvariant(key[0]),
        { Length: 1 } when char.IsAsciiDigit(key[0]) => key[0],
        "enter" => 0x0D, "tab" => 0x09, "space" => 0x20, "backspace" => 0x08, "escape" => 0x1B, "delete" => 0x2E,
        "home" => 0x24, "end" => 0x23, "pageup" => 0x21, "pagedown" => 0x22,
        "left" => 0x25, "up" => 0x26, "right" => 0x27, "down" => 0x28,
        "+" or "=" => 0xBB, "-" => 0xBD,
        _ when key.StartsWith('f') && int.TryParse(key[1..], out var n) && n is >= 1 and <= 12 => (ushort)(0x6F + n),
        _ => null
    };
}
