/*
 * How a newline is produced: as text or as a Return key chord.
 */
namespace BrasaVik.Abstractions.Settings;

public enum NewlineMode
{
    Text,
    ReturnKey,
    ShiftReturn,
    CtrlReturn,
    CmdReturn
}
