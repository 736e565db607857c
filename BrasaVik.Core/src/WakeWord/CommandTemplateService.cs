using BrasaVik.Abstractions.WakeWord;

namespace BrasaVik.Core.WakeWord;

/// <summary>The built-in catalog of ready-made voice commands.</summary>
public sealed class CommandTemplateService : ICommandTemplateService
{
    /// <summary>
    /// A brace placeholder in a spoken phrase ("{key}") makes the instantiated mapping
    /// parameterised. The same name appears in the action JSON as the value to fill in.
    /// </summary>
    private static readonly IReadOnlyList<CommandTemplate> Templates =
    [
        T("undo", "Undo", "Undo the last edit", "Editing", "↶", "undo that", CommandActionType.KeyCombo, """{"Key":"z","Modifiers":["Ctrl"]}""", seed: true),
        T("redo", "Redo", "Redo the last undone edit", "Editing", "↷", "redo that", CommandActionType.KeyCombo, """{"Key":"y","Modifiers":["Ctrl"]}"""),
        T("select-all", "Select all", "Select everything in the focused field", "Editing", "▣", "select all", CommandActionType.KeyCombo, """{"Key":"a","Modifiers":["Ctrl"]}""", seed: true),
        T("copy", "Copy", "Copy the selection", "Editing", "⧉", "copy that", CommandActionType.KeyCombo, """{"Key":"c","Modifiers":["Ctrl"]}"""),
        T("paste", "Paste", "Paste the clipboard", "Editing", "📋", "paste that", CommandActionType.KeyCombo, """{"Key":"v","Modifiers":["Ctrl"]}"""),
        T("new-line", "New line", "Press Enter", "Editing", "↵", "new line", CommandActionType.KeyCombo, """{"Key":"enter","Modifiers":[]}""", seed: true),
        T("press-key", "Press a key", "Press the named key", "Editing", "⌨", "hit {key}", CommandActionType.KeyCombo, """{"Key":"{key}","Modifiers":[]}""", pro: true),
        T("type-last", "Type last dictation", "Type the most recent transcription again", "Text", "✎", "type that again", CommandActionType.SendKeys, """{"Text":"{last}","SendEnterAfter":false}"""),
        T("type-text", "Type text", "Type whatever follows the phrase", "Text", "✎", "type {text}", CommandActionType.SendKeys, """{"Text":"{text}","SendEnterAfter":false}""", pro: true),
        T("close-app", "Close app", "Close the focused application", "Apps", "✕", "close this app", CommandActionType.CloseApp, """{"UseFocusedApp":true}""", "Apps"),
        T("force-close-app", "Force close app", "Kill the focused application", "Apps", "☠", "force close this app", CommandActionType.ForceCloseApp, """{"UseFocusedApp":true}""", "Apps", pro: true),
        T("hide-app", "Hide app", "Hide the focused application", "Apps", "▁", "hide this app", CommandActionType.HideApp, """{"UseFocusedApp":true}""", "Apps"),
        T("send-to-back", "Send to back", "Move the focused window behind the others", "Apps", "⇣", "send to back", CommandActionType.SendToBack, """{"UseFocusedApp":true}""", "Apps"),
        T("open-search", "Web search", "Search the web for the spoken words", "Web", "🔍", "search for {query}", CommandActionType.OpenUrl, """{"Url":"https://duckduckgo.com/?q={query}"}""", "Web", pro: true),
    ];

    /// <summary>
    /// The group defaults to "Editing", so only the Apps and Web entries pass one. Seed and pro
    /// default to false.
    /// </summary>
    private static CommandTemplate T(string id, string name, string description, string category, string icon,
        string phrase, CommandActionType type, string json, string group = "Editing", bool seed = false, bool pro = false) =>
        new()
        {
            Id = id, Name = name, Description = description, Category = category, Icon = icon, SpokenPhrase = phrase,
            ActionType = type, ActionParamsJson = json, SuggestedGroup = group, SeedByDefault = seed, IsProOnly = pro,
        };

    public IReadOnlyList<CommandTemplate> GetAll() => Templates;

    /// <summary>
    /// Categories come in the order they first appear in the catalog.
    /// </summary>
    public IReadOnlyList<string> GetCategories() => Templates.Select(t => t.Category).Distinct().ToList();

    public IReadOnlyList<CommandTemplate> GetByCategory(string category) =>
        Templates.Where(t => t.Category.Equals(category, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// A blank query returns the whole catalog. Otherwise the trimmed query is matched, ignoring
    /// case, as a substring of name, description, category or phrase.
    /// </summary>
    public IEnumerable<CommandTemplate> Search(string query) =>
        string.IsNullOrWhiteSpace(query)
            ? Templates
            : Templates.Where(t => new[] { t.Name, t.Description, t.Category, t.SpokenPhrase }
                .Any(s => s.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// IsParameterized looks only at the phrase. "hit {key}" is parameterised, but "type that
    /// again" is not, even though its parameters hold "{last}".
    /// </summary>
    public CommandMapping Instantiate(CommandTemplate template, Guid? groupId = null) => new()
    {
        GroupId = groupId,
        SpokenPhrase = template.SpokenPhrase,
        ActionType = template.ActionType,
        ActionParamsJson = template.ActionParamsJson,
        IsParameterized = template.SpokenPhrase.Contains('{') && template.SpokenPhrase.Contains('}'),
    };
}
