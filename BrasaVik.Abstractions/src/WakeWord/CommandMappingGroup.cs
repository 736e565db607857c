namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// A named, orderable group of voice-command mappings.
/// </summary>
public class CommandMappingGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public int SortOrder { get; set; }
}
