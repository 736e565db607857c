/*
 * Reads markdown prompt text embedded as manifest resources in this assembly, mapping a short name
 * to a resource under a fixed prefix with a .md suffix. Load fails fast with an exception that
 * names the missing resource. VerifyAll checks each name in RequiredPrompts up front and returns
 * the missing ones without throwing.
 */
using System.Reflection;

namespace BrasaVik.Abstractions.Llm;

public static class PromptLoader
{
    private const string ResourcePrefix = "BrasaVik.Abstractions.Resources.Prompts.";

    public static string Load(string name)
    {
        // For "tone-casual" this builds "BrasaVik.Abstractions.Resources.Prompts.tone-casual.md";
        // names are case-sensitive.
        string resourceName = ResourcePrefix + name + ".md";
        using Stream stream = Asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded prompt not found: '{resourceName}'. " +
                $"Run scripts/sync-prompts.sh from the brasavik repo root, " +
                $"or verify <EmbeddedResource Include=\"Resources/Prompts/*.md\" /> in BrasaVik.Abstractions.csproj.");
        using StreamReader reader = new(stream);
        // TrimEnd drops trailing whitespace such as the file's final newline, while leading
        // whitespace is kept.
        return reader.ReadToEnd().TrimEnd();
    }

    public static IReadOnlyList<string> VerifyAll()
    {
        var missing = new List<string>();
        foreach (string name in RequiredPrompts)
        {
            string resourceName = ResourcePrefix + name + ".md";
            using Stream? s = Asm.GetManifestResourceStream(resourceName);
            // The short name is recorded rather than the full resource name, so the result matches
            // entries in RequiredPrompts.
            if (s is null) missing.Add(name);
        }
        return missing;
    }

    private static readonly Assembly Asm = typeof(PromptLoader).Assembly;

    /// <summary>
    /// Load also accepts names outside this list; only VerifyAll reads it.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredPrompts =
    [
        "refinement-system",
        "refinement-local-system",
        "command-mode-system",
        "tone-professional",
        "tone-casual",
        "tone-technical",
        "tone-neutral",
        "code-aware",
        "local-code-aware",
        "output-plain-message",
        "output-email-body",
        "output-bullet-list",
        "style-conversational",
        "style-polished",
        "style-concise",
    ];
}
