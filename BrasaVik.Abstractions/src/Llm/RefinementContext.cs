/*
 * Immutable input for a refinement call. Only the active app name and selected text are required;
 * every other member defaults to null, OutputMode.Standard or false, so callers can pass named
 * arguments for just the context they have.
 */
using BrasaVik.Abstractions.IDE;

namespace BrasaVik.Abstractions.Llm;

public record RefinementContext(
    string              ActiveAppName,
    string              SelectedText,
    string?             WindowTitle             = null,
    OutputMode          OutputMode              = OutputMode.Standard,
    string?             ActiveLanguage          = null,
    IReadOnlyList<string>? DictionaryHints      = null,
    string?             ProjectKnowledge        = null,
    string?             WorkspaceData           = null,
    string?             WorkspaceSystemPrompt   = null,
    string?             PersonalContext         = null,
    IReadOnlyList<string>? KnownTerms           = null,
    bool                SkipCache               = false,
    Guid?               OverrideModelId         = null);
