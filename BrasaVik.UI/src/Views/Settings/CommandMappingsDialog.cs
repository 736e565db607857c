/*
 * Builds in code the visual tree of a dialog that lists command mappings in expandable group
 * cards, and handles Escape for the dialog and its search box. BuildGroupCard makes one card whose
 * parts bind to properties of the group item in its DataContext (Name, Count, IsExpanded,
 * IsRenaming, IsEnabled, Mappings). Every action button instead binds, through WindowCommand, to a
 * command on the window's own DataContext, and passes the group as the parameter. Mapping rows
 * come from MappingRowTemplate, which gets a DialogRoot so it can reach this window as its root
 * object.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BrasaVik.UI.Localization;
using BrasaVik.UI.Services;
using BrasaVik.UI.ViewModels.Settings;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// Lists registered custom command mappings, grouped into expandable cards.
/// </summary>
public partial class CommandMappingsDialog : Window
{
    /// <summary>Mapping row template (MappingRowTemplate.BuildMappingListRow), which finds this dialog as its root object.</summary>
    private Control BuildMappingItem() => (Control)MappingRowTemplate.BuildMappingListRow(new DialogRoot(this));

    // Escape leaves the edit form first, and closes the dialog only when no edit is open.
    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Escape is acted on; any other key is left unhandled for other handlers.
        if (e.Key != Key.Escape) return;
        // An open edit is cancelled and the window stays open; otherwise the window closes,
        // including when DataContext is not a CommandMappingsViewModel.
        if (DataContext is CommandMappingsViewModel { IsEditing: true } vm) vm.CancelEditCommand.Execute(null);
        else Close();
        // Marking the event handled means handlers that skip handled events will not act on this
        // Escape again.
        e.Handled = true;
    }

    // Escape in the search box clears the search instead of closing the dialog.
    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // With an empty query, or for any key but Escape, the event is left unhandled, so other
        // Escape handling still applies.
        if (e.Key != Key.Escape || DataContext is not CommandMappingsViewModel { HasSearchQuery: true } vm) return;
        // Marking the event handled after clearing keeps handlers that skip handled events from
        // also acting on this Escape.
        vm.SearchQuery = "";
        e.Handled = true;
    }

    /// <summary>
    /// Forwards to PromptForTextAsync with the arguments reordered: placeholder first, then title,
    /// then owner.
    /// </summary>
    private static Task<string?> ShowTextPromptAsync(Window owner, string title, string placeholder) =>
        PromptForTextAsync(placeholder, title, owner);

    /// <summary>
    /// GetService answers only for IRootObjectProvider, returning itself, and yields null for any
    /// other type; both root properties report this dialog.
    /// </summary>
    private sealed class DialogRoot(CommandMappingsDialog dialog) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => dialog;
        public object IntermediateRootObject => dialog;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    /// <summary>
    /// Builds the card for one mapping group: a header row with its actions and the list of its mappings.
    /// </summary>
    private Control BuildGroupCard()
    {
        // The 6-unit bottom margin spaces stacked cards, and the whole card hides when the group's
        // IsVisible is false.
        var card = new Border { Margin = new Thickness(0, 0, 0, 6) };
        card.Classes.Add("card-v2");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        // Columns: 0 expand, 1 name (the star column takes the spare width), 2 count badge, 3 up,
        // 4 down, 5 enabled switch, 6 add, 7 rename, 8 delete.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(10, 8, 10, 8)
        };

        // Both chevrons share one Panel and bind to IsExpanded and its negation, so only one
        // shows: down when expanded, right when collapsed.
        var expandedIcon = CreateIcon("IconChevD", "icon");
        expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        var collapsedIcon = CreateIcon("IconChevR", "icon");
        collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        var expandButton = CreateRowButton(0, "settings.commandMappings.toggleExpandTooltip", "ToggleGroupCommand",
            new Thickness(0, 0, 4, 0), new Panel { Children = { expandedIcon, collapsedIcon } });
        expandButton.Width = 22;
        expandButton.Height = 22;
        expandButton.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(expandButton);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // nameText and renameBox share one Panel cell with opposite IsRenaming bindings, so the
        // read-only name and the EditName box swap in place.
        nameText.Bind(Visual.IsVisibleProperty, new Binding("!IsRenaming"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Ink"));

        var renameBox = new TextBox
        {
            FontSize = 12,
            Padding = new Thickness(4, 2, 4, 2),
            MinWidth = 120
        };
        renameBox.Classes.Add("field");
        renameBox.Bind(TextBox.TextProperty, new Binding("EditName"));
        renameBox.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));

        var namePanel = new Panel { Children = { nameText, renameBox } };
        Grid.SetColumn(namePanel, 1);
        header.Children.Add(namePanel);

        var countText = new TextBlock { FontSize = 10 };
        countText.Bind(TextBlock.TextProperty, new Binding("Count"));
        countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("InkMute"));

        var countBadge = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Child = countText
        };
        countBadge.Bind(Border.BackgroundProperty, countBadge.GetResourceObservable("BgSunk"));
        countBadge.Bind(Border.BorderBrushProperty, countBadge.GetResourceObservable("Line"));
        countBadge.Bind(Border.CornerRadiusProperty, countBadge.GetResourceObservable("RPill"));
        Grid.SetColumn(countBadge, 2);
        header.Children.Add(countBadge);

        header.Children.Add(CreateRowButton(3, "settings.commandMappings.moveGroupUpTooltip", "MoveGroupUpCommand",
            new Thickness(4, 0, 0, 0), CreateIcon("IconChevU", "icon")));
        header.Children.Add(CreateRowButton(4, "settings.commandMappings.moveGroupDownTooltip", "MoveGroupDownCommand",
            new Thickness(2, 0, 0, 0), CreateIcon("IconChevD", "icon")));

        var enabledSwitch = new ToggleSwitch
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            OnContent = "",
            OffContent = "",
            Width = 46
        };
        Grid.SetColumn(enabledSwitch, 5);
        // OneWay means the switch shows IsEnabled but never writes it back; a click runs
        // ToggleGroupEnabledCommand with the group, and the view model decides the new state.
        enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
        enabledSwitch.Bind(Button.CommandProperty, WindowCommand("ToggleGroupEnabledCommand"));
        enabledSwitch.Bind(Button.CommandParameterProperty, new Binding());
        header.Children.Add(enabledSwitch);

        header.Children.Add(CreateRowButton(6, "settings.commandMappings.addMappingToGroupTooltip", "AddMappingToGroupCommand",
            new Thickness(4, 0, 0, 0), CreateIcon("IconPlus", "icon")));
        header.Children.Add(CreateRowButton(7, "settings.commandMappings.renameGroupTooltip", "RenameGroupCommand",
            new Thickness(2, 0, 0, 0), CreateIcon("IconEdit", "icon")));
        header.Children.Add(CreateRowButton(8, "settings.commandMappings.deleteGroupTooltip", "DeleteGroupCommand",
            new Thickness(2, 0, 0, 0), CreateIcon("IconTrash", "icon-danger")));

        var separator = new Border { Height = 1 };
        separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("Line"));
        separator.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        // The template ignores its arguments and builds a fresh row per mapping; each row reads
        // its mapping from the data context the items control gives its item.
        var mappingList = new ItemsControl
        {
            Margin = new Thickness(10, 4, 10, 8),
            ItemTemplate = new FuncDataTemplate<CommandMappingItemViewModel>((_, _) => BuildMappingItem())
        };
        // The list and the separator above it both bind to IsExpanded, so collapsing a group hides
        // its whole body.
        mappingList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Mappings"));
        mappingList.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        card.Child = new StackPanel { Children = { header, separator, mappingList } };
        return card;
    }

    /// <summary>
    /// The empty Binding on CommandParameter passes the button's own DataContext, the group item,
    /// to the window-level command.
    /// </summary>
    private Button CreateRowButton(int column, string tooltipKey, string commandName, Thickness margin, object content)
    {
        var button = new Button { Margin = margin, Content = content };
        button.Classes.Add("row-icon");
        Grid.SetColumn(button, column);
        SetTranslated(button, ToolTip.TipProperty, tooltipKey);
        button.Bind(Button.CommandProperty, WindowCommand(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private Viewbox CreateIcon(string geometryKey, string pathClass)
    {
        // If the key is missing or not a Geometry, Data is null and the icon draws nothing; the
        // Viewbox scales the 24×24 canvas down to 13×13.
        var path = new Avalonia.Controls.Shapes.Path { Data = this.FindResource(geometryKey) as Geometry };
        path.Classes.Add(pathClass);
        return new Viewbox
        {
            Width = 13,
            Height = 13,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } }
        };
    }

    /// <summary>
    /// Inside a card the DataContext is the group, so the path climbs to the nearest Window and
    /// reads its DataContext; for example "DeleteGroupCommand" becomes the path
    /// "DataContext.DeleteGroupCommand".
    /// </summary>
    private static Binding WindowCommand(string commandName) =>
        new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };

    private static void SetTranslated(Control control, AvaloniaProperty property, string key)
    {
        // If the extension returns a binding, the property is bound so it follows that binding;
        // any other value is set once as a fixed value.
        var value = new TranslateExtension { Key = key }.ProvideValue(null!);
        if (value is BindingBase binding)
            control.Bind(property, binding);
        else
            control.SetValue(property, value);
    }
}
