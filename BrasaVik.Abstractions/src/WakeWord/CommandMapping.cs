namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// A user-defined mapping from a spoken phrase to an automation action.
/// </summary>
public class CommandMapping
{
    /// <summary>Gets or sets the unique identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the group this mapping belongs to.</summary>
    public Guid? GroupId { get; set; }

    /// <summary>Gets or sets the spoken trigger phrase.</summary>
    public string SpokenPhrase { get; set; } = string.Empty;

    /// <summary>Gets or sets the action type.</summary>
    public CommandActionType ActionType { get; set; }

    /// <summary>Gets or sets the JSON-serialized action parameters.</summary>
    public string ActionParamsJson { get; set; } = "{}";

    /// <summary>Gets or sets whether this mapping is enabled.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Gets or sets whether this mapping uses positional arguments after a base phrase.</summary>
    public bool IsParameterized { get; set; }
}
