/*
 * Turns a model auto-switch event into a short notice: a fixed text for a provider change,
 * otherwise the target's display name, or its model id when the name is blank.
 */
using BrasaVik.Abstractions.Pipeline;

namespace BrasaVik.Core.Pipeline;

public static class ModelAutoSwitchMessageFormatter
{
    public static string Format(ModelAutoSwitchEvent e)
    {
        string text = (string.IsNullOrWhiteSpace(e.ToDisplayName) ? e.ToModelId : e.ToDisplayName);
        return e.Reason switch
        {
            AutoSwitchReason.ProviderChanged => "Provider updated", 
            AutoSwitchReason.RecommendedModel => "Switched to " + text, 
            _ => "Switched to " + text, 
        };
    }
}
