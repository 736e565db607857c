/*
 * Builds in code the item panels and item templates used by the wizard's lists: trigger tags show
 * as removable chips in a wrapping row, while purpose and domain options show as clickable cards
 * in two- and three-column grids. The templates are static and shared, and each factory method
 * builds a new control from one of them. Item controls reach the dialog's commands through a
 * binding that climbs to the nearest ItemsControl and reads a command from its DataContext. The
 * item itself is passed as the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views;

public partial class WorkspaceWizardDialog : Window
{
    private static readonly FuncTemplate<Panel?> WrapItemsPanelTemplate = new(() =>
    {
        var panel = new WrapPanel();
        // Template priority lets a style or a local value on the panel override this orientation.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });

    private static readonly FuncDataTemplate<object> ChipItemTemplate = new((_, _) =>
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 4, 4),
            Background = new ImmutableSolidColorBrush(0x1A6FCF8E)
        };
        // The border brush comes from the resource keyed "Green", looked up from wherever the chip
        // sits in the tree, so it only resolves once the chip is attached.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Green"));
        border.BorderThickness = new Thickness(1);

        var label = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // An empty Binding targets the DataContext itself, so the tag item is shown as the text.
        label.Bind(TextBlock.TextProperty, new Binding());

        var remove = new Button
        {
            Content = "×",
            Padding = new Thickness(2, 0, 2, 0),
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 11,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The chip's DataContext is the tag, so the command has to come from the enclosing list's
        // DataContext; passing the tag as the parameter tells the command which tag to remove.
        remove.Bind(Button.CommandProperty, ItemsControlBinding("RemoveTagCommand"));
        remove.Bind(Button.CommandParameterProperty, new Binding());

        border.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { label, remove }
        };
        return border;
    });

    private static readonly FuncTemplate<Panel?> TwoColumnItemsPanelTemplate = new(() =>
    {
        var grid = new UniformGrid();
        // With two columns the grid fills each row left to right, so five options take three rows.
        grid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
        return grid;
    });

    private static readonly FuncDataTemplate<object> OptionCardTemplate = new((_, _) =>
    {
        var button = new Button();
        // This is a placeholder command; CreateOptionCard binds the same property again, and the
        // later binding replaces this one.
        button.Bind(Button.CommandProperty, ItemsControlBinding("SelectOptionCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(0, 0, 8, 8);
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var card = new Border();
        card.Classes.Add("wizard-card");
        // The "selected" class is on while the item's IsSelected is true, which lets styles for
        // "wizard-card" mark the chosen option.
        card.BindClass("selected", new Binding("IsSelected"), null!);
        card.Padding = new Thickness(12);
        card.CornerRadius = new CornerRadius(8);
        card.MinHeight = 52;

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 13;

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.FontSize = 11;
        description.Opacity = 0.5;
        // The description line is hidden when the text is null or empty, leaving only the title in
        // the card.
        description.Bind(Visual.IsVisibleProperty, new Binding("Description")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        card.Child = new StackPanel
        {
            Spacing = 2,
            Children = { title, description }
        };
        button.Content = card;
        return button;
    });

    private static readonly FuncTemplate<Panel?> ThreeColumnItemsPanelTemplate = new(() =>
    {
        var grid = new UniformGrid();
        grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        return grid;
    });

    private static Panel? CreateTriggerItemsPanel() => WrapItemsPanelTemplate.Build();
    private static Control? CreateTriggerItem(object? item) => ChipItemTemplate.Build(item);
    private static Panel? CreatePurposeItemsPanel() => TwoColumnItemsPanelTemplate.Build();
    private static Panel? CreateDomainItemsPanel() => ThreeColumnItemsPanelTemplate.Build();
    private static Control? CreatePurposeItem(object? item) => CreateOptionCard(item, "SelectPurposeCommand");
    private static Control? CreateDomainItem(object? item) => CreateOptionCard(item, "SelectDomainCommand");

    // The shared card template binds a placeholder command; each list points it at its own select command.
    private static Control? CreateOptionCard(object? item, string command)
    {
        // Build can return null, so the command is rebound only when a card was made.
        var card = OptionCardTemplate.Build(item);
        card?.Bind(Button.CommandProperty, ItemsControlBinding(command));
        return card;
    }

    /// <summary>
    /// For "RemoveTagCommand" the path becomes "DataContext.RemoveTagCommand", read from the
    /// nearest ItemsControl ancestor; outside an ItemsControl no source is found and the button has
    /// no command.
    /// </summary>
    private static Binding ItemsControlBinding(string commandName) => new("DataContext." + commandName)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };
}
