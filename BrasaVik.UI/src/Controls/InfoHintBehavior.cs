/*
 * Turns a TextBlock's ToolTip into a popup that opens on click. Setting the attached IsEnabled
 * property to true stops the hover tooltip from showing and subscribes a pointer-press handler,
 * and setting it to false unsubscribes. Each press reads the tip's text, hides any earlier
 * attached flyout, then builds, attaches and shows a fresh styled Flyout above the TextBlock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BrasaVik.UI.Controls;

/// <summary>
/// Attached behavior that converts ToolTip hints into clickable Flyout popups.
/// Set InfoHintBehavior.IsEnabled="True" on a TextBlock with a ToolTip to make it clickable.
/// </summary>
public static class InfoHintBehavior
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>(
            "IsEnabled",
            typeof(InfoHintBehavior),
            defaultValue: false);

    public static bool GetIsEnabled(TextBlock element) => element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(TextBlock element, bool value) => element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// The class handler runs whenever IsEnabled changes on a TextBlock, so each element needs no
    /// extra wiring.
    /// </summary>
    static InfoHintBehavior()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBlock>(OnIsEnabledChanged);
    }

    private static void OnIsEnabledChanged(TextBlock sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.GetNewValue<bool>())
        {
            // A delay of int.MaxValue means the hover tooltip never opens in practice, so the text
            // only appears through the flyout.
            ToolTip.SetShowDelay(sender, int.MaxValue);
            sender.PointerPressed += OnPointerPressed;
        }
        else
        {
            sender.PointerPressed -= OnPointerPressed;
        }
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TextBlock textBlock) return;

        var tip = ToolTip.GetTip(textBlock);
        if (tip is null) return;

        var tipText = ExtractText(tip);
        if (string.IsNullOrEmpty(tipText)) return;

        // Close any existing flyout
        var existing = FlyoutBase.GetAttachedFlyout(textBlock);
        // Hiding the earlier flyout first stops repeated clicks from stacking popups.
        existing?.Hide();

        var flyout = new Flyout
        {
            Placement = PlacementMode.Top,
            ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
            FlyoutPresenterTheme = CreateFlyoutTheme(),
            Content = new TextBlock
            {
                Text = tipText,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#E8E8F0")),
            }
        };

        // Attaching the flyout is what lets the next press find it and hide it.
        FlyoutBase.SetAttachedFlyout(textBlock, flyout);
        flyout.ShowAt(textBlock);

        // Marking the press handled stops it from bubbling up to ancestors.
        e.Handled = true;
    }

    /// <summary>
    /// Recurses into ContentControl content, so a ToolTip whose Content is a TextBlock yields that
    /// TextBlock's Text. A null result becomes an empty string, and the caller then returns without
    /// showing a popup.
    /// </summary>
    private static string ExtractText(object tip) => tip switch
    {
        string s => s,
        TextBlock tb => tb.Text ?? "",
        ContentControl cc when cc.Content is string s => s,
        ContentControl cc when cc.Content is not null => ExtractText(cc.Content),
        _ => tip.ToString() ?? ""
    };

    /// <summary>
    /// A new theme is built on each press. Padding of 12 on the left and right plus the inner
    /// text's 320 MaxWidth gives 344, which fits inside the presenter's 350 MaxWidth.
    /// </summary>
    private static ControlTheme CreateFlyoutTheme()
    {
        var theme = new ControlTheme(typeof(FlyoutPresenter));
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#2A2A3E"))));
        theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new SolidColorBrush(Color.Parse("#4A4A60"))));
        theme.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        theme.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10)));
        theme.Add(new Setter(Layoutable.MaxWidthProperty, 350.0));
        return theme;
    }
}
