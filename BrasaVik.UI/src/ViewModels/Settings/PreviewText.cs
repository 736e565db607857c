namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>Length caps for text shown in table cells and tooltips.</summary>
public static class PreviewText
{
    /// <summary>One line (line breaks become spaces), cut to <paramref name="max"/> characters with an ellipsis.</summary>
    public static string Shorten(string? text, int max) =>
        Cap(string.Join(' ', (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim(), max);

    /// <summary>The text cut to <paramref name="max"/> characters with an ellipsis.</summary>
    public static string Cap(string? text, int max) =>
        text is null ? "" : text.Length <= max ? text : text[..Math.Max(0, max - 1)].TrimEnd() + "…";
}
