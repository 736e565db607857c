namespace BrasaVik.Abstractions.Workspaces;

/// <summary>
/// Represents a single context unit within a workspace.
/// </summary>
public class WorkspaceEntry
{
    /// <summary>Gets or sets the unique identifier for this entry.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the identifier of the workspace this entry belongs to.</summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>Gets or sets the display title of the entry.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Gets or sets the text content used as refinement context.</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>Gets or sets the classification of this entry within the workspace.</summary>
    public WorkspaceEntryType EntryType { get; set; }

    /// <summary>Gets or sets the UTC timestamp when the entry was created.</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Gets or sets the UTC timestamp when the entry was last modified.</summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Gets or sets the UTC timestamp when the entry was soft-deleted, if applicable.</summary>
    public DateTime? DeletedAtUtc { get; set; }

    /// <summary>Gets or sets arbitrary key-value metadata for the entry.</summary>
    public Dictionary<string, object>? Metadata { get; set; }

    /// <summary>Gets the display category from metadata, defaulting to <see cref="WorkspaceEntryCategory.CustomInstruction"/>.</summary>
    public WorkspaceEntryCategory Category
    {
        get
        {
            // A missing, null or unparsable value reads as CustomInstruction. The parse is
            // case-sensitive and also accepts numeric text, so "2" yields that numeric value.
            return Metadata?.TryGetValue("category", out var value) == true
                && Enum.TryParse<WorkspaceEntryCategory>(value?.ToString(), out var cat)
                ? cat
                : WorkspaceEntryCategory.CustomInstruction;
        }

        set
        {
            Metadata ??= [];
            // Stored as the enum member name, which the getter parses back.
            Metadata["category"] = value.ToString();
        }
    }

    /// <summary>Gets or sets whether the entry is active and included in refinement prompts. Defaults to true.</summary>
    public bool IsActive
    {
        get
        {
            // An absent key reads as active. A stored bool is used directly. Any other value reads
            // as active unless its text is "false" in any case: "FALSE" is inactive, while "no" or
            // null are active.
            return Metadata?.TryGetValue("isActive", out var val) != true
                || (val is bool b ? b : val?.ToString()?.Equals("false", StringComparison.OrdinalIgnoreCase) != true);
        }

        set
        {
            Metadata ??= [];
            // Unlike the other flags, false is stored explicitly instead of removing the key.
            Metadata["isActive"] = value;
        }
    }

    /// <summary>Gets the original file name for imported entries, or null if not applicable.</summary>
    public string? OriginalFileName
    {
        get
        {
            return Metadata?.TryGetValue("originalFileName", out var value) == true
                ? value?.ToString()
                : null;
        }

        set
        {
            Metadata ??= [];
            if (value is null)
            {
                Metadata.Remove("originalFileName");
            }
            else
            {
                Metadata["originalFileName"] = value;
            }
        }
    }

    /// <summary>Gets the file size in bytes for imported entries, or null if not applicable.</summary>
    public long? FileSizeBytes
    {
        get
        {
            if (Metadata?.TryGetValue("fileSizeBytes", out var value) != true)
            {
                return null;
            }

            // A boxed long is returned directly. Other types go through their text, so a boxed int
            // 1024 reads as 1024, and text that does not parse reads as null.
            if (value is long l)
            {
                return l;
            }

            return long.TryParse(value?.ToString(), out var parsed) ? parsed : null;
        }

        set
        {
            Metadata ??= [];
            if (value is null)
            {
                Metadata.Remove("fileSizeBytes");
            }
            else
            {
                Metadata["fileSizeBytes"] = value.Value;
            }
        }
    }
}
