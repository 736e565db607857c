// Stands in for the SharpHook package's SharpHook.Native types. Values are libuiohook 1.3's VC_* codes and
// MASK_* bits, the numbers the app stores and compares as (int)KeyCode.
namespace SharpHook.Native;

public enum UioHookResult { Success = 0, Failure = 1 }

public struct KeyboardEventData
{
    public KeyCode KeyCode;
}

public struct UioHookEvent
{
    public ModifierMask Mask;
    public KeyboardEventData Keyboard;
}

[Flags]
public enum ModifierMask : ushort
{
    None = 0,
    LeftShift = 1 << 0, LeftCtrl = 1 << 1, LeftMeta = 1 << 2, LeftAlt = 1 << 3,
    RightShift = 1 << 4, RightCtrl = 1 << 5, RightMeta = 1 << 6, RightAlt = 1 << 7
}

public enum KeyCode : ushort
{
    VcUndefined = 0,
    VcBackspace = 0x08, VcTab = 0x09, VcEnter = 0x0A, VcPause = 0x13, VcEscape = 0x1B, VcSpace = 0x20,
    VcUp = 0x26, VcDown = 0x28, VcDelete = 0x7F,
    Vc0 = 0x30, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
    VcA = 0x41, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
    VcF1 = 0x70, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
    VcLeftShift = 0xA010, VcRightShift = 0xB010, VcLeftControl = 0xA011, VcRightControl = 0xB011,
    VcLeftAlt = 0xA012, VcRightAlt = 0xB012, VcLeftMeta = 0xA09D, VcRightMeta = 0xB09D
}
