/*
 * Action kinds reported by ICommandActionExecutor.ActionType. JsonStringEnumConverter makes
 * System.Text.Json write and read them by member name, not by number.
 */
using System.Text.Json.Serialization;

namespace BrasaVik.Abstractions.WakeWord;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CommandActionType
{
    SendKeys,
    KeyCombo,
    OpenApp,
    CloseApp,
    ForceCloseApp,
    BringToFront,
    SendToBack,
    HideApp,
    OpenUrl,
    OpenFile
}
