/*
 * Builds, in code, the visual tree for one row of the dialog's mapping list, given the service
 * provider of the markup that loads it. Each row is a Border around an eight-column Grid: spoken
 * phrase, arrow, action-type pill, action preview, enabled switch, and edit, duplicate and delete
 * buttons. Text and state bind to the row's own data context. The switch and buttons take their
 * commands from the enclosing Window's data context and receive the row item as parameter.
 * Brushes, corner radius and icon geometry come from named resources, and button tooltips come
 * from TranslateExtension.
 */
#pragma warning disable 1591
#pragma warning disable CS0618
#pragma warning disable CS8618
#pragma warning disable CS8669
#nullable enable
namespace BrasaVik.UI.Views.Settings{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using BrasaVik.UI.Localization;
    
    
    /// <summary>
    /// Modal that lists the active profile's Command mappings and lets the user
    /// toggle, edit, duplicate or delete each one.
    /// </summary>
    public partial class CommandMappingsDialog : Window
    {
        private partial class MappingRowTemplate
        {
            public static global::System.Object BuildMappingListRow(global::System.IServiceProvider serviceProvider)
            {
                // The root object is the dialog whose markup is being loaded; the tap handler
                // below is attached to that instance. If the root is not a CommandMappingsDialog,
                // the cast throws.
                var rootProvider = (IRootObjectProvider?)serviceProvider.GetService(typeof(IRootObjectProvider));
                var dialog = (CommandMappingsDialog)rootProvider!.RootObject;

                // The negative horizontal margin and the equal padding cancel out for the content:
                // the row's background reaches 6 units past each side of its slot, while the text
                // stays where it would sit with no margin or padding.
                var row = new Border
                {
                    Margin = new Thickness(-6, 1, -6, 1),
                    Padding = new Thickness(6, 2, 6, 2),
                };
                row.Classes.Add("cmd-row");
                // The row stays in the visual tree and only hides, so filtering by search never
                // rebuilds rows.
                row.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleInSearch"));

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,3*,Auto,Auto,Auto,Auto"),
                };
                row.Child = grid;

                var trigger = new TextBlock
                {
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                grid.Children.Add(trigger);
                Grid.SetColumn(trigger, 0);
                trigger.Bind(TextBlock.TextProperty, new Binding("SpokenPhrase"));
                BindResource(trigger, TextBlock.ForegroundProperty, "Ink");
                // The tooltip repeats the phrase so that text cut off by the ellipsis can still be
                // read in full.
                trigger.Bind(ToolTip.TipProperty, new Binding("SpokenPhrase"));

                var arrow = new TextBlock
                {
                    Text = "→",
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0),
                };
                grid.Children.Add(arrow);
                Grid.SetColumn(arrow, 1);
                BindResource(arrow, TextBlock.ForegroundProperty, "InkFaint");

                var kindPill = new Border
                {
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                };
                grid.Children.Add(kindPill);
                Grid.SetColumn(kindPill, 2);
                BindResource(kindPill, Border.BackgroundProperty, "AccentSoft");
                BindResource(kindPill, Border.BorderBrushProperty, "AccentLine");
                BindResource(kindPill, Border.CornerRadiusProperty, "RPill");

                var kindPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                };
                kindPill.Child = kindPanel;

                var kindIcon = new TextBlock
                {
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                kindPanel.Children.Add(kindIcon);
                kindIcon.Bind(TextBlock.TextProperty, new Binding("ActionTypeIcon"));
                BindResource(kindIcon, TextBlock.ForegroundProperty, "Ink");

                var kindLabel = new TextBlock
                {
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                kindPanel.Children.Add(kindLabel);
                kindLabel.Bind(TextBlock.TextProperty, new Binding("ActionTypeLabel"));
                BindResource(kindLabel, TextBlock.ForegroundProperty, "Ink");

                var actionContent = new TextBlock
                {
                    Background = Brushes.Transparent,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                grid.Children.Add(actionContent);
                Grid.SetColumn(actionContent, 3);
                // Handling Bubble as well as Direct means taps raised on the block itself and taps
                // bubbling up from inside it both reach the dialog's copy handler.
                actionContent.AddHandler(InputElement.TappedEvent, dialog.OnCopyActionContent, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                // The cursor follows the item's CanCopyContent through the CanCopyToCursor
                // converter.
                actionContent.Bind(InputElement.CursorProperty, new Binding("CanCopyContent") { Converter = CanCopyToCursor });
                actionContent.Bind(TextBlock.TextProperty, new Binding("ActionPreview"));
                BindResource(actionContent, TextBlock.ForegroundProperty, "InkMute");
                actionContent.Bind(ToolTip.TipProperty, new Binding("ActionTooltip"));

                var enabledSwitch = new ToggleSwitch
                {
                    Width = 46,
                    OnContent = "",
                    OffContent = "",
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                grid.Children.Add(enabledSwitch);
                Grid.SetColumn(enabledSwitch, 4);
                // OneWay means the switch never writes to IsEnabled itself. Changing a mapping's
                // state goes only through ToggleMappingEnabledCommand, which is passed the row
                // item.
                enabledSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
                BindDialogCommand(enabledSwitch, "ToggleMappingEnabledCommand");

                var editButton = CreateRowIconButton(5, "settings.commandMappings.editMappingTooltip", "StartEditMappingCommand", "IconEdit", "icon", serviceProvider);
                editButton.Margin = new Thickness(2, 0, 2, 0);
                grid.Children.Add(editButton);

                var duplicateButton = CreateRowIconButton(6, "settings.commandMappings.duplicateMappingTooltip", "CloneMappingCommand", "IconCopy", "icon", serviceProvider);
                duplicateButton.Margin = new Thickness(2, 0, 2, 0);
                grid.Children.Add(duplicateButton);

                // The delete button keeps its default margin and uses the icon-danger class
                // instead of icon.
                var deleteButton = CreateRowIconButton(7, "settings.commandMappings.deleteMappingTooltip", "DeleteMappingCommand", "IconTrash", "icon-danger", serviceProvider);
                grid.Children.Add(deleteButton);

                return row;
            }

            /// <summary>
            /// The column must match the ColumnDefinitions built in BuildMappingListRow. An index past the last
            /// column is clamped by Grid into the last column, where it would overlap the delete
            /// button.
            /// </summary>
            private static Button CreateRowIconButton(int column, string tooltipKey, string commandName, string iconKey, string iconClass, IServiceProvider serviceProvider)
            {
                var button = new Button();
                Grid.SetColumn(button, column);
                button.Classes.Add("row-icon");

                // TranslateExtension may hand back either a binding or a plain value. A binding is
                // attached so that the tooltip follows its source, and anything else is set once.
                var tip = new TranslateExtension { Key = tooltipKey }.ProvideValue(serviceProvider);
                if (tip is BindingBase tipBinding)
                    button.Bind(ToolTip.TipProperty, tipBinding);
                else
                    ToolTip.SetTip(button, tip);

                BindDialogCommand(button, commandName);

                var icon = new Path();
                icon.Classes.Add(iconClass);
                BindResource(icon, Path.DataProperty, iconKey);

                // Icon geometry is drawn on a 24 by 24 canvas, which the Viewbox scales to 13 by
                // 13, about 0.54 of its size.
                var canvas = new Canvas { Width = 24, Height = 24 };
                canvas.Children.Add(icon);

                button.Content = new Viewbox
                {
                    Width = 13,
                    Height = 13,
                    Child = canvas,
                };

                return button;
            }

            private static void BindDialogCommand(Button button, string commandName)
            {
                // The path starts at the nearest ancestor Window's DataContext, so the command
                // comes from the dialog's model, not from the row item, which has no such command.
                button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                });
                // An empty Binding passes the row's own DataContext, the mapping shown in this
                // row, as the command parameter, so one dialog-level command can act on any row.
                button.Bind(Button.CommandParameterProperty, new Binding());
            }

            private static void BindResource(Control control, AvaloniaProperty property, string key)
            {
                // The resource is looked up from this control's place in the tree, and later
                // changes to that resource reach the property through the observable.
                control.Bind(property, control.GetResourceObservable(key));
            }
        }
    }
}
