/*
 * Text is injected automatically, through clipboard paste, or through sent keys.
 */
namespace BrasaVik.Abstractions.Settings;

public enum TextInjectionMode
{
    Auto,
    ClipboardPaste,
    SendKeys
}
