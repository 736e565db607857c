using System;
using System.Collections.Generic;

namespace BrasaVik.Core.ViewModels.Settings;

/// <summary>
/// Per-pass outcome of applying a search query to one tab's two collections - its
/// command groups and its ungrouped commands - exactly once.
///
/// IsActive tells whether a query ran at all, so an empty result from no query is
/// not mistaken for a query that matched nothing.
/// </summary>
public readonly record struct CommandSearchResult(bool IsActive, bool AnyVisible)
{
    /// <summary>
    /// The query ran but matched none - the empty-state copy's named condition.
    /// False for an empty, whitespace-only, or absent query: empty query means
    /// "nothing to filter out", not "zero results were requested".
    /// </summary>
    public bool HasNoResults => IsActive && !AnyVisible;
}

/// <summary>
/// The single place where search is applied to a tab's commands.
/// </summary>
public static class CommandSearchFilter
{
    /// <summary>
    /// Whether one command matches the query. Case-insensitive substring, against the
    /// spoken phrase, action-type label, and action summary. Null/empty/whitespace
    /// matches everything. An empty haystack never matches a non-empty query.
    ///
    /// The action summary is skipped for secret commands via
    /// <see cref="CommandSearchFields.IsSecret"/>; the action-type label is still searched.
    /// </summary>
    public static bool Matches(in CommandSearchFields fields, string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;

        if (ContainsIgnoreCase(fields.SpokenPhrase, query!))
            return true;

        if (ContainsIgnoreCase(fields.ActionTypeLabel, query!))
            return true;

        return !fields.IsSecret && ContainsIgnoreCase(fields.ActionSummary, query!);
    }

    /// <summary>
    /// Applies <paramref name="query"/> to one tab's commands.
    /// Sets each command's <see cref="ISearchableCommand.IsVisibleInSearch"/> and each
    /// group's <see cref="ISearchableCommandGroup.IsVisibleInSearch"/>, force-expands visible
    /// groups while searching and restores their expanded state once the query is cleared
    /// (<see cref="ISearchableCommandGroup.ForceExpandForSearch"/> / <see cref="ISearchableCommandGroup.RestoreExpandAfterSearch"/>).
    /// </summary>
    public static CommandSearchResult Apply(
        string? query,
        IEnumerable<ISearchableCommandGroup> groups,
        IEnumerable<ISearchableCommand> ungrouped)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(ungrouped);

        // Trimming first makes a whitespace-only query count as no search, so IsActive stays false
        // and every item is shown and groups are restored.
        var normalizedQuery = query?.Trim() ?? "";
        var isSearching = normalizedQuery.Length > 0;

        bool anyVisibleThisPass = false;

        foreach (var group in groups)
        {
            // A group whose own Name matches forces every phrase in it visible,
            // even one whose own fields wouldn't match the query.
            var groupNameMatches = isSearching && ContainsIgnoreCase(group.Name, normalizedQuery);

            bool anyChildVisibleInGroup = false;
            foreach (var cmd in group.SearchableMappings)
            {
                // The one assignment covers three cases: no search shows everything, a matching
                // group name shows every child, otherwise each command is tested on its own
                // fields.
                cmd.IsVisibleInSearch = !isSearching || groupNameMatches
                    || Matches(cmd.SearchFields, normalizedQuery);
                anyChildVisibleInGroup |= cmd.IsVisibleInSearch;
            }

            // A group with no children is still shown when its own name matches; otherwise it is
            // hidden unless some child matched.
            group.IsVisibleInSearch = !isSearching || groupNameMatches || anyChildVisibleInGroup;
            anyVisibleThisPass |= group.IsVisibleInSearch;

            // Expansion is restored only on a pass with no query; a group hidden during search is
            // neither forced open nor restored.
            if (!isSearching)
                group.RestoreExpandAfterSearch();
            else if (group.IsVisibleInSearch)
                group.ForceExpandForSearch();
        }

        // Ungrouped commands never force-expand anything - only their own visibility varies here.
        foreach (var cmd in ungrouped)
        {
            // Ungrouped commands have no group name to inherit a match from, so only their own
            // fields decide.
            cmd.IsVisibleInSearch = !isSearching || Matches(cmd.SearchFields, normalizedQuery);
            anyVisibleThisPass |= cmd.IsVisibleInSearch;
        }

        // AnyVisible counts groups and ungrouped commands together, so one visible item anywhere
        // on the tab suppresses the empty state.
        return new CommandSearchResult(IsActive: isSearching, AnyVisible: anyVisibleThisPass);
    }

    /// <summary>
    /// An empty or null field returns false at once, so a missing phrase or summary never matches a
    /// non-empty query.
    /// </summary>
    private static bool ContainsIgnoreCase(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack)
        && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
