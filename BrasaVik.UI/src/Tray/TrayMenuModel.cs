using System;
using System.Collections.Generic;

namespace BrasaVik.UI.Tray;

/// <summary>
/// One row of the tray/desktop menu — a separator, an item, or a submenu grouping related items.
/// Rows are pure data, independent of any live UI.
/// </summary>
public sealed class TrayMenuRow
{
    /// <summary>
    /// Required, so every row has to state whether it is an item, a separator or a submenu.
    /// </summary>
    public required TrayRowKind Kind { get; init; }

    /// <summary>Stable identifier used to locate a row; not shown to the user.</summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Empty by default, which is how separator rows are left.
    /// </summary>
    public string Label { get; init; } = "";

    /// <summary>One-line hint for the row.</summary>
    public string? Tooltip { get; init; }

    /// <summary>Display-only shortcut hint (e.g. "Ctrl+Shift+Space").</summary>
    public string? Shortcut { get; init; }

    /// <summary>Small icon drawn at the row's left edge (item / submenu rows); null shows none.</summary>
    public string? IconKey { get; init; }

    /// <summary>
    /// Rows default to enabled; only an explicit false disables one.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>True for a toggle row that is currently on.</summary>
    public bool IsChecked { get; init; }

    /// <summary>Static child rows of a submenu row.</summary>
    public IReadOnlyList<TrayMenuRow>? Children { get; init; }

    /// <summary>
    /// Produces a submenu's child rows on demand. Takes precedence over <see cref="Children"/> when it returns a list.
    /// </summary>
    public Func<IReadOnlyList<TrayMenuRow>>? ChildrenProvider { get; init; }

    /// <summary>True when this row opens a submenu — either static <see cref="Children"/> or a <see cref="ChildrenProvider"/>.</summary>
    public bool HasChildren => ChildrenProvider is not null || (Children?.Count ?? 0) > 0;

    /// <summary>Resolved child rows of a submenu row (provider wins over the static list); never null.</summary>
    public IReadOnlyList<TrayMenuRow> ResolveChildren()
    {
        // The provider runs on each call. If it returns null, this falls back to the static
        // Children, then to an empty array.
        return ChildrenProvider?.Invoke() ?? Children ?? Array.Empty<TrayMenuRow>();
    }

    /// <summary>Single-activation action for item rows.</summary>
    public Action? OnActivate { get; init; }

    /// <summary>
    /// A separator carries only its Kind; Id, Label and the other members keep their defaults.
    /// </summary>
    public static TrayMenuRow Separator() => new() { Kind = TrayRowKind.Separator };
}

public enum TrayRowKind
{
    Header,
    Action,
    Check,
    Radio,
    Separator,
    Submenu,
}

/// <summary>Immutable arranged tray/desktop menu.</summary>
public sealed class TrayMenuModel
{
    /// <summary>Top-level rows of the menu (already ordered/grouped).</summary>
    public required IReadOnlyList<TrayMenuRow> Rows { get; init; }
}
