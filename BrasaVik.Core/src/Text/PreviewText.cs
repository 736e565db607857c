namespace BrasaVik.Core.Text;

/// <summary>
/// Length caps for text shown in list cells and tooltips.
/// </summary>
public static class PreviewText
{
    /// <summary>One line: line breaks and runs of spaces collapse, then the text is capped.</summary>
    public static string Shorten(string? text, int maxLength) =>
        Cap(string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), maxLength);

    /// <summary>Text longer than <paramref name="maxLength"/> ends with an ellipsis.</summary>
    public static string Cap(string? text, int maxLength)
    {
        text ??= string.Empty;
        return text.Length <= maxLength ? text : text[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }
}
