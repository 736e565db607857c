using Avalonia;
using Avalonia.Controls;

namespace BrasaVik.UI.Controls;

/// <summary>
/// A settings row: title (with optional info-icon tooltip) on the left,
/// an optional description, and the arbitrary editor content on the right.
/// </summary>
public class SettingsRow : ContentControl
{
    public static readonly StyledProperty<string?> HeaderProperty =
        AvaloniaProperty.Register<SettingsRow, string?>(nameof(Header));

    /// <summary>
    /// Object rather than string so the tooltip can hold any content, not only text.
    /// </summary>
    public static readonly StyledProperty<object?> InfoTipProperty =
        AvaloniaProperty.Register<SettingsRow, object?>(nameof(InfoTip));

    /// <summary>
    /// Object-typed so any element or value can serve as the badge.
    /// </summary>
    public static readonly StyledProperty<object?> HeaderBadgeProperty =
        AvaloniaProperty.Register<SettingsRow, object?>(nameof(HeaderBadge));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<SettingsRow, string?>(nameof(Description));

    /// <summary>
    /// Defaults to false, leaving the editor at its natural width unless a row opts in.
    /// </summary>
    public static readonly StyledProperty<bool> StretchContentProperty =
        AvaloniaProperty.Register<SettingsRow, bool>(nameof(StretchContent));

    /// <summary>
    /// Plain title text; null leaves the title empty.
    /// </summary>
    public string? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? InfoTip
    {
        get => GetValue(InfoTipProperty);
        set => SetValue(InfoTipProperty, value);
    }

    /// <summary>Optional element shown after the header title (e.g. a "New"/"DEMO" pill).</summary>
    public object? HeaderBadge
    {
        get => GetValue(HeaderBadgeProperty);
        set => SetValue(HeaderBadgeProperty, value);
    }

    /// <summary>
    /// Optional text; null means no description is set.
    /// </summary>
    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>When true, the content cell stretches to fill (for TextBox/wide-control rows).</summary>
    public bool StretchContent
    {
        get => GetValue(StretchContentProperty);
        set => SetValue(StretchContentProperty, value);
    }
}
