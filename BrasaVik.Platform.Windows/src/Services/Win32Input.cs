using System.Runtime.InteropServices;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// SendInput helpers shared by the keystroke and text-injection services: key chords by virtual key
/// and text typed as Unicode key events (layout-independent).
/// </summary>
internal static class Win32Input
{
    internal const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B;
    private const uint INPUT_KEYBOARD = 1, KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT with the keyboard arm of its union; the padding makes it as large as the mouse arm.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        private ulong _padding;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>Presses the modifiers, the key, then releases all in reverse order, as one batch. False when Windows blocked it (UIPI).</summary>
    internal static bool SendChord(IReadOnlyList<ushort> modifiers, ushort vk)
    {
        var keys = modifiers.Append(vk).ToArray();
        var inputs = keys.Select(k => Key(k, 0, false))
            .Concat(keys.Reverse().Select(k => Key(k, 0, true))).ToArray();
        return Send(inputs);
    }

    /// <summary>Types text as Unicode key events; line breaks become Enter presses.</summary>
    internal static bool SendText(string text)
    {
        var inputs = new List<INPUT>();
        foreach (var c in text.Replace("\r\n", "\n"))
        {
            if (c == '\n')
                inputs.AddRange([Key(0x0D, 0, false), Key(0x0D, 0, true)]);
            else
                inputs.AddRange([Key(0, c, false, KEYEVENTF_UNICODE), Key(0, c, true, KEYEVENTF_UNICODE)]);
        }
        return Send(inputs.ToArray());
    }

    private static INPUT Key(ushort vk, ushort scan, bool up, uint flags = 0)
    {
        // Navigation keys sit in the extended block; without the flag they act as numpad keys.
        if (vk is >= 0x21 and <= 0x2E) flags |= KEYEVENTF_EXTENDEDKEY;
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags | (up ? KEYEVENTF_KEYUP : 0) },
        };
    }

    private static bool Send(INPUT[] inputs) =>
        inputs.Length == 0 || SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
}
