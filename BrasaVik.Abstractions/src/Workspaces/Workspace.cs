using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Abstractions.Workspaces;

/// <summary>
/// Represents a workspace: a named collection of context entries
/// used to construct text-refinement prompts.
/// </summary>
public class Workspace
{
    /// <summary>Gets or sets the unique identifier for this workspace.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the display name of the workspace.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets whether the workspace is active, archived, or deleted.</summary>
    public WorkspaceStatus Status { get; set; } = WorkspaceStatus.Active;

    /// <summary>Gets or sets the user-defined tags assigned to the workspace.</summary>
    public List<string> Tags { get; set; } = [];

    /// <summary>Gets or sets the vocabulary domains associated with the workspace.</summary>
    public List<string> Vocabularies { get; set; } = [];

    /// <summary>Gets or sets the UTC timestamp when the workspace was created.</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Gets or sets the UTC timestamp when the workspace was last modified.</summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Gets or sets the UTC timestamp when the workspace was soft-deleted, if applicable.</summary>
    public DateTime? DeletedAtUtc { get; set; }

    /// <summary>Gets or sets the context entries belonging to the workspace.</summary>
    public List<WorkspaceEntry> Entries { get; set; } = [];

    /// <summary>Gets or sets arbitrary key-value metadata for the workspace.</summary>
    public Dictionary<string, object>? Metadata { get; set; }

    /// <summary>
    /// Language code requested for this workspace, or null when none is set.
    /// </summary>
    public string PreferredLanguage
    {
        // Returns null when Metadata is null, the key is absent, or the stored value is null. Any
        // other stored object is read through its ToString form.
        get
        {
            return Metadata?.TryGetValue(
                "preferredLanguage",
                out var value
            ) == true
                ? value?.ToString()
                : null;
        }

        set
        {
            // Clearing with null still creates an empty dictionary, so Metadata is non-null after
            // any assignment.
            Metadata ??= [];
            if (value is null)
            {
                Metadata.Remove("preferredLanguage");
            }
            else
            {
                Metadata["preferredLanguage"] = value;
            }
        }
    }

    /// <summary>
    /// Speech recognition model requested for this workspace, or null
    /// to use the current default.
    /// </summary>
    public Guid? PreferredAsrModelId
    {
        get
        {
            // Reads the stored value through its string form, so both a Guid and its text read
            // back. A value that does not parse as a GUID reads as null rather than throwing.
            return Metadata?.TryGetValue(
                    "preferredAsrModelId",
                    out var value
                ) == true
                && Guid.TryParse(value?.ToString(), out var modelId)
                    ? modelId
                    : null;
        }

        set
        {
            Metadata ??= [];
            if (value is null)
            {
                Metadata.Remove("preferredAsrModelId");
            }
            else
            {
                // Stored as the default 36-character hyphenated string form, which the getter
                // parses back.
                Metadata["preferredAsrModelId"] = value.Value.ToString();
            }
        }
    }

    /// <summary>
    /// AI model engine ID requested for text refinement in this workspace,
    /// or null to use the app default.
    /// </summary>
    public Guid? PreferredTextModelId
    {
        get
        {
            return Metadata?.TryGetValue(
                    "preferredTextModelId",
                    out var value
                ) == true
                && Guid.TryParse(value?.ToString(), out var modelId)
                    ? modelId
                    : null;
        }

        set
        {
            Metadata ??= [];
            if (value is null)
            {
                Metadata.Remove("preferredTextModelId");
            }
            else
            {
                Metadata["preferredTextModelId"] = value.Value.ToString();
            }
        }
    }

    /// <summary>
    /// AI text refinement is enabled by default. A workspace can explicitly opt out.
    /// </summary>
    public bool AiRefinementDisabled
    {
        get
        {
            // Matches "True" in any case. A stored bool true renders as "True", and a string
            // "true" matches too.
            return Metadata?.TryGetValue("aiRefinementDisabled", out var value) == true
                && string.Equals(value?.ToString(), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        set
        {
            Metadata ??= [];
            // Only true is ever written. Removing the key on false means an absent key reads as
            // refinement enabled.
            if (!value)
            {
                Metadata.Remove("aiRefinementDisabled");
            }
            else
            {
                Metadata["aiRefinementDisabled"] = true;
            }
        }
    }

    /// <summary>
    /// Replaces the legacy built-in refinement model identifier with the
    /// explicit <see cref="AiRefinementDisabled"/> flag.
    /// </summary>
    public void NormalizeLegacyTextModelSentinel()
    {
        // Does nothing unless the stored text model equals BuiltInRefinement.ModelId. On a match,
        // the id is cleared and the flag is set instead.
        if (PreferredTextModelId != BuiltInRefinement.ModelId) return;
        PreferredTextModelId = null;
        AiRefinementDisabled = true;
    }

    /// <summary>
    /// Apply lowercase to the first letter of voice-injected text.
    /// </summary>
    public bool LowercaseInitialCharacter
    {
        get
        {
            return Metadata?.TryGetValue("lowercaseInitialCharacter", out var value) == true
                && string.Equals(value?.ToString(), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        set
        {
            Metadata ??= [];
            // Same storage rule as AiRefinementDisabled: only true is stored, and false removes
            // the key.
            if (!value)
            {
                Metadata.Remove("lowercaseInitialCharacter");
            }
            else
            {
                Metadata["lowercaseInitialCharacter"] = true;
            }
        }
    }

    /// <summary>
    /// Indicates whether this is the system default workspace.
    /// </summary>
    public bool IsDefault
    {
        get
        {
            return Metadata?.TryGetValue("isDefault", out var value) == true
                && string.Equals(value?.ToString(), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        set
        {
            Metadata ??= [];
            // Same storage rule: only true is stored, so an absent key reads as not default.
            if (!value)
            {
                Metadata.Remove("isDefault");
            }
            else
            {
                Metadata["isDefault"] = true;
            }
        }
    }

    /// <summary>
    /// Optional per-workspace system prompt, or null when none is set.
    /// </summary>
    public string? SystemPrompt
    {
        get
        {
            return Metadata?.TryGetValue("systemPrompt", out var value) == true
                ? value?.ToString()
                : null;
        }

        set
        {
            Metadata ??= [];
            // An empty string is treated like null and removes the key, so an empty prompt reads
            // back as null.
            if (string.IsNullOrEmpty(value))
            {
                Metadata.Remove("systemPrompt");
            }
            else
            {
                Metadata["systemPrompt"] = value;
            }
        }
    }
}
