namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// A ready-made voice command that can be instantiated as a <see cref="CommandMapping"/>.
/// </summary>
public class CommandTemplate
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public string SpokenPhrase { get; init; } = string.Empty;
    public CommandActionType ActionType { get; init; }
    public string ActionParamsJson { get; init; } = "{}";
    public bool IsProOnly { get; init; }
    public string SuggestedGroup { get; init; } = string.Empty;

    /// <summary>Seeded as a mapping on first run.</summary>
    public bool SeedByDefault { get; init; }
}
