/*
 * Builds the item templates the general settings view exposes as static fields: text blocks bound
 * either to the item itself or to its DisplayName, and a language row. Each template call creates
 * fresh controls whose bindings resolve against the list item they display. The language row shows
 * the name and two icon buttons. The buttons take their commands from the DataContext of the
 * nearest ItemsControl ancestor and pass the row's item as the parameter, so the list's view model
 * handles set-default and remove for that language.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings;

public partial class GeneralSettingsView : UserControl
{
    /// <summary>
    /// An empty Binding targets the item's DataContext itself, so the text block binds to the item
    /// rather than to one of its properties.
    /// </summary>
    public static readonly IDataTemplate ValueItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock(new Binding()));

    public static readonly IDataTemplate AlternateValueItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock(new Binding()));

    public static readonly IDataTemplate DisplayNameItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock(new Binding("DisplayName")));

    public static readonly IDataTemplate AlternateDisplayNameItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock(new Binding("DisplayName")));

    public static readonly IDataTemplate LanguageRowTemplate =
        new FuncDataTemplate<object>((_, _) => CreateLanguageRow());

    public static readonly IDataTemplate ReflectedDisplayNameItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock(new Binding("DisplayName")));

    public GeneralSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A new control and binding are made on every call, so each template instance binds
    /// independently to its own item.
    /// </summary>
    private static Control CreateBoundTextBlock(BindingBase binding)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, binding);
        return textBlock;
    }

    // One row of the language list: name, "set as default" star and remove button.
    private static Control CreateLanguageRow()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
        };
        // The brush comes from a resource observable, so it follows the resource if it changes
        // instead of being copied once.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BrasaVikSubtleBorderBrush"));

        // The name takes the remaining width, and the two Auto columns hold the buttons, matching
        // the column numbers 1 and 2 passed below.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        border.Child = grid;

        var name = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(name);

        var setDefaultButton = CreateLanguageActionButton(
            1, "SetDefaultLanguageCommand", "settings.general.setDefault.tooltip");
        setDefaultButton.Margin = new Thickness(4, 0, 4, 0);
        var starPath = CreateIconPath("icon-fill", "IconStar");
        // IsDefault toggles the "fav" class on the star, so styles can mark the current default
        // language.
        starPath.BindClass("fav", new Binding("IsDefault"), null!);
        setDefaultButton.Content = CreateIcon(15, starPath);
        grid.Children.Add(setDefaultButton);

        var removeButton = CreateLanguageActionButton(
            2, "RemoveLanguageCommand", "settings.general.removeLanguage.tooltip");
        removeButton.Classes.Add("danger");
        removeButton.Content = CreateIcon(14, CreateIconPath("icon-danger", "IconClose"));
        grid.Children.Add(removeButton);

        return border;
    }

    private static Button CreateLanguageActionButton(int column, string commandName, string tooltipKey)
    {
        var button = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(button, column);
        button.Classes.Add("btn-icon");
        button.Classes.Add("lang-action");
        // The row's DataContext is the language item, so the command is looked up on the
        // ItemsControl's DataContext. For example, "SetDefaultLanguageCommand" becomes the path
        // "DataContext.SetDefaultLanguageCommand" on that ancestor.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // Passes the row's own item, so the shared command knows which language to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Calls the translation markup extension directly in code to get the tooltip for the key.
        ToolTip.SetTip(button, new TranslateExtension { Key = tooltipKey }.ProvideValue(null!));
        return button;
    }

    private static Viewbox CreateIcon(double size, Path path)
    {
        // Icon geometries are drawn on a 24×24 canvas, and the Viewbox scales it to the requested
        // size, e.g. 15 gives a 15×15 star and 14 a 14×14 close icon.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = canvas,
        };
    }

    private static Path CreateIconPath(string className, string geometryKey)
    {
        var path = new Path { Width = 24, Height = 24 };
        path.Classes.Add(className);
        // The geometry is looked up by resource key through an observable, so it resolves from the
        // path's resource scope.
        path.Bind(Path.DataProperty, path.GetResourceObservable(geometryKey));
        return path;
    }
}
