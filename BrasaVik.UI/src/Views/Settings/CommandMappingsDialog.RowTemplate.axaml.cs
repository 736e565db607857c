/*
 * Builds each command mapping row of the dialog in code: a bordered grid holding the trigger
 * phrase, an arrow, a pill with the action icon and type, the action content, an enable switch and
 * edit, duplicate and delete buttons. Text bindings resolve against the row's
 * CommandMappingRowViewModel, while the switch and buttons reach commands on the window's
 * DataContext through an ancestor binding and pass the row model as their parameter. Brushes,
 * corner radius and icons are looked up by resource key. Tapping the action content copies it to
 * the main window's clipboard.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Windows;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings;

public partial class CommandMappingsDialog : Window
{
    public CommandMappingsDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        OverlayWindowNativeHost.TryAdopt(this, Width, Height);
    }

    private void OnCopyActionContent(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // The tap is only handled when the sender carries a row model and a desktop main window
        // with a clipboard exists; otherwise it is left to keep routing.
        if (sender is TextBlock { DataContext: CommandMappingRowViewModel row }
            && Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { Clipboard: {} clipboard } })
        {
            // The returned task is discarded, so the handler returns without waiting for the
            // clipboard write.
            _ = clipboard.SetTextAsync(row.ActionContent);
            e.Handled = true;
        }
    }

    private FuncDataTemplate<CommandMappingRowViewModel> CreateMappingRowTemplate()
    {
        // Both template arguments are ignored; each call builds a fresh row, and the host sets the
        // item as DataContext so the bindings inside resolve against it.
        return new FuncDataTemplate<CommandMappingRowViewModel>((_, _) => BuildMappingRow());
    }

    private Border BuildMappingRow()
    {
        // The negative horizontal margin is matched by equal padding, so the row background
        // reaches 6 px past the list's edges while its content stays aligned.
        var row = new Border
        {
            Margin = new Thickness(-6, 1, -6, 1),
            Padding = new Thickness(6, 2, 6, 2),
        };
        row.Classes.Add("cmd-row");
        // Lets the view model hide a row while the item stays in the collection.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,3*,Auto,Auto,Auto,Auto"),
        };
        row.Child = grid;

        var phrase = new TextBlock
        {
            FontSize = 13,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(phrase, 0);
        phrase.Bind(TextBlock.TextProperty, new Binding("Phrase"));
        BindResource(phrase, TextBlock.ForegroundProperty, "Ink");
        phrase.Bind(ToolTip.TipProperty, new Binding("Phrase"));
        grid.Children.Add(phrase);

        var arrow = new TextBlock
        {
            Text = "→",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(arrow, 1);
        BindResource(arrow, TextBlock.ForegroundProperty, "InkFaint");
        grid.Children.Add(arrow);

        var pill = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(pill, 2);
        BindResource(pill, Border.BackgroundProperty, "AccentSoft");
        BindResource(pill, Border.BorderBrushProperty, "AccentLine");
        BindResource(pill, Border.CornerRadiusProperty, "RPill");

        var pillContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
        };
        pillContent.Children.Add(CreatePillText("ActionIcon"));
        pillContent.Children.Add(CreatePillText("ActionTypeLabel"));
        pill.Child = pillContent;
        grid.Children.Add(pill);

        var actionContent = new TextBlock
        {
            Background = Brushes.Transparent,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(actionContent, 3);
        actionContent.AddHandler(InputElement.TappedEvent, OnCopyActionContent, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Only the cursor depends on CanCopy; the tap handler copies regardless.
        actionContent.Bind(InputElement.CursorProperty, new Binding("CanCopy") { Converter = CanCopyToCursor });
        actionContent.Bind(TextBlock.TextProperty, new Binding("ActionContent"));
        BindResource(actionContent, TextBlock.ForegroundProperty, "InkMute");
        actionContent.Bind(ToolTip.TipProperty, new Binding("ActionTooltip"));
        grid.Children.Add(actionContent);

        var enabledSwitch = new ToggleSwitch
        {
            Width = 46,
            OnContent = "",
            OffContent = "",
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(enabledSwitch, 4);
        // One-way, so the switch never writes IsEnabled back; the change goes through the command
        // and shows once the view model updates IsEnabled.
        enabledSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
        enabledSwitch.Bind(Button.CommandProperty, DialogCommand("ToggleMappingCommand"));
        // An empty binding passes the current DataContext, the row model, so the command knows
        // which mapping to act on.
        enabledSwitch.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(enabledSwitch);

        var editButton = CreateRowIconButton(5, "settings.commandMappings.editMappingTooltip", "EditMappingCommand", "IconEdit", "icon");
        editButton.Margin = new Thickness(2, 0, 2, 0);
        grid.Children.Add(editButton);

        var duplicateButton = CreateRowIconButton(6, "settings.commandMappings.duplicateMappingTooltip", "DuplicateMappingCommand", "IconCopy", "icon");
        duplicateButton.Margin = new Thickness(2, 0, 2, 0);
        grid.Children.Add(duplicateButton);

        // Unlike edit and duplicate, this button keeps its default margin and uses the danger icon
        // class.
        var deleteButton = CreateRowIconButton(7, "settings.commandMappings.deleteMappingTooltip", "DeleteMappingCommand", "IconTrash", "icon-danger");
        grid.Children.Add(deleteButton);

        return row;
    }

    private static TextBlock CreatePillText(string propertyName)
    {
        var text = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Bind(TextBlock.TextProperty, new Binding(propertyName));
        BindResource(text, TextBlock.ForegroundProperty, "Ink");
        return text;
    }

    private Button CreateRowIconButton(int column, string tooltipKey, string commandName, string iconKey, string iconClass)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add("row-icon");
        SetTranslatedTip(button, tooltipKey);
        button.Bind(Button.CommandProperty, DialogCommand(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new Path
        {
            Data = this.FindResource(iconKey) as Geometry,
        };
        icon.Classes.Add(iconClass);

        // The 24×24 canvas is the icon geometry's coordinate space; the Viewbox scales it to
        // 13×13, about 0.54×.
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24,
        };
        canvas.Children.Add(icon);

        button.Content = new Viewbox
        {
            Width = 13,
            Height = 13,
            Child = canvas,
        };
        return button;
    }

    private static Binding DialogCommand(string commandName)
    {
        // The DataContext prefix reads the command from the ancestor window's view model instead
        // of the row model.
        return new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        };
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The resource observable pushes new values when the resource changes, so the property
        // follows updates instead of keeping the first value.
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static void SetTranslatedTip(Control control, string key)
    {
        // Called without a service provider; the result is either a binding, attached through the
        // indexer so the tip follows it, or a plain value set directly.
        var value = new TranslateExtension { Key = key }.ProvideValue(null!);
        if (value is IBinding binding)
        {
            control[!ToolTip.TipProperty] = binding;
        }
        else
        {
            ToolTip.SetTip(control, value);
        }
    }
}
