/*
 * Keeps a fixed table of path-markup strings for 24x24 stroke glyphs, keyed by short names, and
 * turns one into an Avalonia Geometry on request. The table is private, so Get is the only way in,
 * and Get parses the string on every call instead of caching a result. The keys inject and
 * sendkeys hold identical paths, so they draw the same glyph.
 */
using System.Collections.Generic;
using Avalonia.Media;

namespace BrasaVik.UI.Tray;

/// <summary>
/// Path data for the tray/desktop menu row icons — 24x24 stroke glyphs. Each row's
/// icon is a small Path whose Data is parsed from this table.
/// </summary>
public static class TrayMenuIcons
{
    /// <summary>
    /// Keys use the dictionary's default case-sensitive comparison, so "Stop" misses where "stop"
    /// hits. One value can hold several subpaths, each starting at its own M. Lowercase commands
    /// are relative to the current point, and z closes the shape.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["record"] = "M12 2a3 3 0 0 0-3 3v6a3 3 0 0 0 6 0V5a3 3 0 0 0-3-3z M5 11a7 7 0 0 0 14 0 M12 18v3",
        ["stop"] = "M6 6h12v12H6z",
        ["meeting"] = "M16 11a4 4 0 1 0-4-4 M3 21v-1a5 5 0 0 1 5-5h2a5 5 0 0 1 5 5v1 M17 14a5 5 0 0 1 4 5v1",
        ["transcribe"] = "M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z M14 3v5h5 M9 13h6 M9 17h4",
        ["history"] = "M3 12a9 9 0 1 0 3-6.7L3 8 M3 4v4h4 M12 8v4l3 2",
        ["settings"] = "M12 9a3 3 0 1 0 0 6 3 3 0 0 0 0-6z M19 12a7 7 0 0 0-.1-1.3l2-1.5-2-3.4-2.3 1a7 7 0 0 0-2.3-1.3l-.3-2.5H10l-.3 2.5a7 7 0 0 0-2.3 1.3l-2.3-1-2 3.4 2 1.5a7 7 0 0 0 0 2.6l-2 1.5 2 3.4 2.3-1a7 7 0 0 0 2.3 1.3l.3 2.5h3.4l.3-2.5a7 7 0 0 0 2.3-1.3l2.3 1 2-3.4-2-1.5A7 7 0 0 0 19 12z",
        ["whisper"] = "M3 12h2 M19 12h2 M7 8v8 M11 4v16 M15 7v10",
        ["smart"] = "M12 3l1.6 4.4L18 9l-4.4 1.6L12 15l-1.6-4.4L6 9l4.4-1.6z M19 15l.8 2.2L22 18l-2.2.8L19 21l-.8-2.2L16 18l2.2-.8z",
        ["ai"] = "M15 4l4 4-9 9-4 1 1-4z M14 5l4 4 M5 3l.8 2.2L8 6l-2.2.8L5 9l-.8-2.2L2 6l2.2-.8z",
        ["handsfree"] = "M9 11V6a1.5 1.5 0 0 1 3 0v4 M12 10V5a1.5 1.5 0 0 1 3 0v5 M15 10V7a1.5 1.5 0 0 1 3 0v6a6 6 0 0 1-6 6h-1a6 6 0 0 1-5-2.7L4 13a1.5 1.5 0 0 1 2.6-1.5L8 13",
        ["commands"] = "M4 17l6-6-6-6 M12 19h8",
        ["inject"] = "M3 6h18v12H3z M7 10h.01 M11 10h.01 M15 10h.01 M7 14h10",
        ["auto"] = "M5 3l.8 2.2L8 6l-2.2.8L5 9l-.8-2.2L2 6l2.2-.8z M15 5l4 4-8 8H7v-4z",
        ["clipboard"] = "M9 4h6a1 1 0 0 1 1 1v1H8V5a1 1 0 0 1 1-1z M8 6H6a2 2 0 0 0-2 2v11a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-2",
        ["sendkeys"] = "M3 6h18v12H3z M7 10h.01 M11 10h.01 M15 10h.01 M7 14h10",
        ["device"] = "M12 2a3 3 0 0 0-3 3v6a3 3 0 0 0 6 0V5a3 3 0 0 0-3-3z M5 11a7 7 0 0 0 14 0 M12 18v3 M8 21h8",
        ["shield"] = "M12 3l7 3v5c0 4.4-3 7.6-7 9-4-1.4-7-4.6-7-9V6z M9 12l2 2 4-4",
        ["quit"] = "M12 4v8 M7 6a8 8 0 1 0 10 0",
    };

    /// <summary>Parsed geometry for a menu-row icon key; null for unknown/empty keys.</summary>
    public static Geometry? Get(string? key)
    {
        // The null check must come first because TryGetValue throws on a null key. For example,
        // Get("stop") parses a 12x12 square from (6,6) to (18,18), centred in the 24x24 box, while
        // Get("unknown") returns null.
        return key is not null && Paths.TryGetValue(key, out var data) ? Geometry.Parse(data) : null;
    }
}
