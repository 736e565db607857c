namespace BrasaVik.Core.ViewModels;

/// <summary>
/// Pure ordering helper shared by the app picker surfaces. This floats pinned identifiers to
/// the top of the candidate list while preserving the relative order of the rest
/// (<see cref="Enumerable.OrderByDescending{TSource,TKey}(IEnumerable{TSource},System.Func{TSource,TKey})"/>
/// is a stable sort).
/// </summary>
public static class AppPickerOrdering
{
    /// <summary>
    /// Returns <paramref name="items"/> reordered so every item whose identifier is in
    /// <paramref name="pinnedIdentifiers"/> comes first, otherwise keeping the input order.
    /// </summary>
    /// <typeparam name="T">Item type (e.g. <c>(DisplayName, BundleIdentifier)</c> tuple).</typeparam>
    /// <param name="items">Input ordering.</param>
    /// <param name="pinnedIdentifiers">Bundle / ProgID identifiers the user pinned.</param>
    /// <param name="identifierOf">Function that extracts the comparison key from an item.</param>
    /// <remarks>
    /// When <paramref name="pinnedIdentifiers"/> is not already a set, comparison is
    /// ordinal-case-insensitive.
    /// </remarks>
    public static IReadOnlyList<T> PinnedFirst<T>(
        IReadOnlyList<T> items,
        IReadOnlyCollection<string> pinnedIdentifiers,
        Func<T, string> identifierOf)
    {
        // Returns the caller's own list unchanged, not a copy, when there is nothing to reorder.
        if (items.Count == 0 || pinnedIdentifiers.Count == 0)
            return items;

        // A caller-supplied set keeps its own comparer, which may be case-sensitive. Only other
        // collections get the case-insensitive HashSet.
        var pinned = pinnedIdentifiers as ISet<string>
            ?? new HashSet<string>(pinnedIdentifiers, StringComparer.OrdinalIgnoreCase);
        // True sorts before false. The sort is stable, so pinned items keep their input order
        // among themselves, and so do unpinned ones.
        return items.OrderByDescending(item => pinned.Contains(identifierOf(item))).ToList();
    }
}
