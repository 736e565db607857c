namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// One of the user's preferred languages. <see cref="SortOrder"/> gives the priority
/// and <see cref="IsDefault"/> marks the default language.
/// </summary>
public class PreferredLanguage
{
    /// <summary>
    /// Code and DisplayName default to empty strings, not null.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    /// <summary>
    /// Lower or higher priority is left to the consumer; this class does not enforce unique values
    /// or a single IsDefault.
    /// </summary>
    public int SortOrder { get; set; }
}
