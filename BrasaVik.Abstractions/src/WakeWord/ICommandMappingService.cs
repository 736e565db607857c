using System.Threading.Tasks;

namespace BrasaVik.Abstractions.WakeWord;

public interface ICommandMappingService
{
    // --- Groups ---
    Task<IReadOnlyList<CommandMappingGroup>> GetGroupsAsync();
    /// <summary>
    /// Each change raises MappingsChanged so grammar and caches can be rebuilt.
    /// </summary>
    Task AddGroupAsync(CommandMappingGroup group);
    Task UpdateGroupAsync(CommandMappingGroup group);
    Task DeleteGroupAsync(Guid id);

    // --- Mappings ---
    Task<IReadOnlyList<CommandMapping>> GetMappingsAsync();

    /// <summary>
    /// Returns mappings for a specific group.
    /// </summary>
    Task<IReadOnlyList<CommandMapping>> GetMappingsByGroupAsync(Guid? groupId);

    Task AddMappingAsync(CommandMapping mapping);
    Task UpdateMappingAsync(CommandMapping mapping);
    Task DeleteMappingAsync(Guid id);

    /// <summary>
    /// Plain lookup, without the parameterized and auto-app steps that ResolveCommand adds.
    /// </summary>
    CommandMapping? ResolveMapping(string spokenText);

    /// <summary>
    /// Resolves a spoken command through the full flow, including parameterized
    /// extraction and auto app resolution.
    /// </summary>
    ResolvedMapping? ResolveCommand(string spokenText);

    /// <summary>
    /// Returns true if the spoken text starts with a word-boundary match of any
    /// enabled parameterized mapping's fixed prefix.
    /// </summary>
    bool HasParameterizedPrefix(string spokenText);

    /// <summary>
    /// Returns all literal words that should be included in the recognizer grammar.
    /// </summary>
    Task<IReadOnlySet<string>> GetGrammarWordsAsync();

    /// <summary>
    /// The diagnostics payload from the most recent
    /// <see cref="ResolveCommand"/> call.
    /// </summary>
    AutoResolveResult? LastAutoResolveResult { get; }

    event EventHandler? MappingsChanged;
}
