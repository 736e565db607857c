using CommunityToolkit.Mvvm.ComponentModel;

namespace BrasaVik.Core.ViewModels.Settings;

/// <summary>
/// Implemented by any observable that participates in settings search.
/// </summary>
public interface ISearchableCommand
{
    /// <summary>
    /// Fields that the settings search matches against.
    /// </summary>
    CommandSearchFields SearchFields { get; }

    /// <summary>Set by the parent's filter; drives visibility.</summary>
    bool IsVisibleInSearch { get; set; }
}

/// <summary>
/// A grouped settings section that participates in search and can be expanded while a search is active.
/// </summary>
public interface ISearchableCommandGroup
{
    /// <summary>
    /// Section name shown while search results are listed.
    /// </summary>
    string Name { get; }
    bool IsVisibleInSearch { get; set; }

    /// <summary>Commands or models that participate in search.</summary>
    IReadOnlyList<ISearchableCommand> SearchableMappings { get; }

    /// <summary>
    /// Expands the section while a search is active; RestoreExpandAfterSearch undoes this
    /// afterwards.
    /// </summary>
    void ForceExpandForSearch();
    void RestoreExpandAfterSearch();
}
