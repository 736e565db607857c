/*
 * Builds the dialog's list visuals in code rather than in markup. The token templates lay tokens
 * out in a horizontal wrap panel and draw each one as two bordered texts, one styled for
 * parameters and one for literals. The icon-label templates draw a fixed-width icon next to a
 * label. Every binding names a property by string, so it resolves against whatever data context
 * the item gets at runtime. The corner radius, font and muted color come from resource lookups, so
 * they follow the resources in scope.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using BrasaVik.UI.Services;

namespace BrasaVik.UI.Views.Settings;

public partial class CommandMappingsDialog : Window
{
    private static Panel CreateTokenItemsPanel()
    {
        var panel = new WrapPanel();
        // Set at template priority rather than as a local value, so a local value set later still
        // takes precedence.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static Control CreateTokenItem()
    {
        // A plain Panel stacks both borders in the same cell; since their visibility bindings are
        // opposite, only one shows per token.
        var panel = new Panel();

        var paramBorder = new Border
        {
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(1, 1, 1, 1)
        };
        panel.Children.Add(paramBorder);
        // Observing the resource rather than reading it once keeps the radius updated if the
        // "RField" resource changes.
        paramBorder.Bind(Border.CornerRadiusProperty, paramBorder.GetResourceObservable("RField"));
        paramBorder.Background = new ImmutableSolidColorBrush(0x304080FF);
        paramBorder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsParam"));

        var paramText = new TextBlock();
        paramBorder.Child = paramText;
        paramText.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
        paramText.FontSize = 12;
        paramText.Foreground = new ImmutableSolidColorBrush(0xFF80BBFF);
        paramText.Bind(TextBlock.FontFamilyProperty, paramText.GetResourceObservable("MonoFont"));

        var literalBorder = new Border
        {
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(1, 1, 1, 1)
        };
        panel.Children.Add(literalBorder);
        // The "!" prefix negates IsParam, so an item with IsParam false shows this literal border
        // instead.
        literalBorder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsParam"));

        var literalText = new TextBlock();
        literalBorder.Child = literalText;
        literalText.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
        literalText.FontSize = 12;
        literalText.Bind(TextBlock.ForegroundProperty, literalText.GetResourceObservable("InkMute"));
        literalText.Bind(TextBlock.FontFamilyProperty, literalText.GetResourceObservable("MonoFont"));

        return panel;
    }

    private static Control CreateIconLabelItem()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var icon = new TextBlock();
        row.Children.Add(icon);
        icon.Bind(TextBlock.TextProperty, new ReflectionBinding("Icon"));
        // The fixed 16-unit width with centered text keeps labels aligned across rows whose icons
        // differ in width.
        icon.Width = 16;
        icon.TextAlignment = TextAlignment.Center;

        var label = new TextBlock();
        row.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

        return row;
    }

    /// <summary>
    /// Builds the same icon-plus-label row as CreateIconLabelItem, bound to the same Icon and Label
    /// properties.
    /// </summary>
    private static Control CreateIconLabelSelectionItem()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var icon = new TextBlock();
        row.Children.Add(icon);
        icon.Bind(TextBlock.TextProperty, new ReflectionBinding("Icon"));
        icon.Width = 16;
        icon.TextAlignment = TextAlignment.Center;

        var label = new TextBlock();
        row.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

        return row;
    }

}
