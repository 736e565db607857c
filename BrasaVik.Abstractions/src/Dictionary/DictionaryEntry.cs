namespace BrasaVik.Abstractions.Dictionary;

/// <summary>
/// One personal or team dictionary row: a spoken trigger and its replacement (a snippet expands a
/// longer text). DeletedAtUtc marks a tombstone kept for sync.
/// </summary>
public class DictionaryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Trigger { get; set; } = string.Empty;
    public string Replacement { get; set; } = string.Empty;
    public bool IsSnippet { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? DeletedAtUtc { get; set; }
}
