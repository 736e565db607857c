using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IKeystrokeService"/>: posts a spoken key chord to the focused
/// app as Quartz key events (needs the Accessibility permission, else macOS drops them).
/// </summary>
public class MacOSKeystrokeService : IKeystrokeService
{
    // US-ANSI virtual keycodes from <HIToolbox/Events.h>, indexed a..z, 0..9 and F1..F12.
    private static readonly ushort[] Letters =
        [0x00, 0x0B, 0x08, 0x02, 0x0E, 0x03, 0x05, 0x04, 0x22, 0x26, 0x28, 0x25, 0x2E,
         0x2D, 0x1F, 0x23, 0x0C, 0x0F, 0x01, 0x11, 0x20, 0x09, 0x0D, 0x07, 0x10, 0x06];
    private static readonly ushort[] Digits = [0x1D, 0x12, 0x13, 0x14, 0x15, 0x17, 0x16, 0x1A, 0x1C, 0x19];
    private static readonly ushort[] FunctionKeys = [0x7A, 0x78, 0x63, 0x76, 0x60, 0x61, 0x62, 0x64, 0x65, 0x6D, 0x67, 0x6F];

    private readonly ILogger<MacOSKeystrokeService> _logger;

    public MacOSKeystrokeService(ILogger<MacOSKeystrokeService> logger)
    {
        _logger = logger;
    }

    public async Task SendKeyCombinationAsync(VoiceKeyCombination combo)
    {
        var key = VirtualKeyFor(combo.Key);
        if (key is null)
        {
            _logger.LogWarning("Keystroke: no macOS key for '{Key}'", combo.Key);
            return;
        }

        // "+" is Shift and the "=" key on the US layout.
        var flags = FlagsFor(combo.Modifiers) | (combo.Key == "+" ? CoreGraphics.kCGEventFlagMaskShift : 0);
        for (var i = 0; i < combo.RepeatCount; i++)
        {
            if (i > 0) await Task.Delay(combo.RepeatDelayMs);
            CoreGraphics.PostKeyStroke(key.Value, flags);
        }
        _logger.LogDebug("Keystroke: sent {Combo}", combo);
    }

    /// <summary>Quartz event flags for spoken modifiers (Command is the spoken "command"/"meta"/"super").</summary>
    public static ulong FlagsFor(VoiceModifiers modifiers) =>
        (modifiers.HasFlag(VoiceModifiers.Control) ? CoreGraphics.kCGEventFlagMaskControl : 0)
        | (modifiers.HasFlag(VoiceModifiers.Shift) ? CoreGraphics.kCGEventFlagMaskShift : 0)
        | (modifiers.HasFlag(VoiceModifiers.Alt) ? CoreGraphics.kCGEventFlagMaskAlternate : 0)
        | (modifiers.HasFlag(VoiceModifiers.Command) ? CoreGraphics.kCGEventFlagMaskCommand : 0);

    /// <summary>The virtual keycode for a key name of <see cref="VoiceKeyCombination"/>; null when macOS has none.</summary>
    public static ushort? VirtualKeyFor(string key) => key switch
    {
        { Length: 1 } when char.IsAsciiLetterLower(key[0]) => Letters[key[0] - 'a'],
        { Length: 1 } when char.IsAsciiDigit(key[0]) => Digits[key[0] - '0'],
        "enter" => 0x24, "tab" => 0x30, "space" => 0x31, "backspace" => 0x33, "escape" => 0x35, "delete" => 0x75,
        "home" => 0x73, "end" => 0x77, "pageup" => 0x74, "pagedown" => 0x79,
        "left" => 0x7B, "right" => 0x7C, "down" => 0x7D, "up" => 0x7E,
        "+" or "=" => 0x18, "-" => 0x1B,
        _ when key.StartsWith('f') && int.TryParse(key[1..], out var n) && n is >= 1 and <= 12 => FunctionKeys[n - 1],
        _ => null
    };
}
