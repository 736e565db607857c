using System.Text.Json;
using BrasaVik.Abstractions.WakeWord;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Machine verdict for mapped quick confirm. A SendKeys mapping that does NOT
/// auto-submit (SendEnterAfter == false) types text the user can still
/// inspect, so the quick-confirm window earns back an observation point
/// without costing the fast typing path.
/// </summary>
public static class MappedQuickConfirmEvaluator
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>True = open the popup window; false = the normal typed
    /// path. Non-SendKeys mapping types, auto-submit mappings (Enter would
    /// fire before anyone could act), and unparseable params all fall
    /// through to false.</summary>
    public static bool ShouldOpenWindow(ResolvedMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        // Only SendKeys payloads carry typed text worth reviewing.
        if (mapping.ActionType != CommandActionType.SendKeys)
        {
            return false;
        }

        try
        {
            // A payload of literal null deserializes to null and fails the pattern check, so it
            // gives false without throwing.
            var p = JsonSerializer.Deserialize<SendKeysParams>(mapping.ActionParamsJson, JsonOptions);
            // Only non-empty text that is not followed by Enter gets reviewed.
            return p is { SendEnterAfter: false } && !string.IsNullOrWhiteSpace(p.Text);
        }
        catch (JsonException)
        {
            return false;
        }
    }

}
