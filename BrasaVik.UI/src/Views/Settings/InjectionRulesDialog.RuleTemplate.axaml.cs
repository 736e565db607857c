/*
 * Builds in code the visual tree for one injection-rule card. The card is a bordered grid: the
 * first column stacks the title, a built-in badge, the app identifier and optional window-title
 * text, and the remaining columns hold a mode badge, an enable switch and five icon buttons. Value
 * bindings with no source resolve against the card's DataContext, which is the rule item. Command
 * bindings walk up to the enclosing Window and read commands from its DataContext, passing the
 * rule item as parameter. Localized text comes from TranslateExtension through SetOrBind, and
 * theme values are bound through resource observables.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BrasaVik.UI.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings
{
    public partial class InjectionRulesDialog : Window
    {
        private partial class RuleTemplates
        {
            /// <summary>
            /// Returns the root Border as object. The service provider is used only to evaluate
            /// translation markup extensions, so every localized string on the card depends on it.
            /// </summary>
            public static object BuildRuleCard(IServiceProvider serviceProvider)
            {
                var card = new Border();
                card.Classes.Add("card-v2");
                card.Margin = new Thickness(0, 0, 0, 4);

                // One star column for the text stack, then seven Auto columns: mode badge (1),
                // enable switch (2) and icon buttons (3 to 7). The star column takes whatever
                // width is left, which is why the title and detail texts use ellipsis trimming.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
                    Margin = new Thickness(10, 8, 10, 8)
                };
                card.Child = grid;

                var textStack = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(textStack, 0);
                grid.Children.Add(textStack);

                var titleRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                textStack.Children.Add(titleRow);

                var title = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // A Binding with only a path and no source reads Title from the rule item set as
                // the card's DataContext.
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                BindResource(title, TextBlock.ForegroundProperty, "Ink");
                titleRow.Children.Add(title);

                var builtInBadge = new Border
                {
                    Cursor = new Cursor(StandardCursorType.Help)
                };
                builtInBadge.Classes.Add("v2-badge");
                // The badge is shown only while the rule's IsBuiltIn is true, so user rules carry
                // no badge.
                builtInBadge.Bind(Visual.IsVisibleProperty, new Binding("IsBuiltIn"));
                SetOrBind(builtInBadge, ToolTip.TipProperty, Translate("settings.injectionRules.builtInTooltip", serviceProvider));
                var builtInText = new TextBlock();
                SetOrBind(builtInText, TextBlock.TextProperty, Translate("settings.injectionRules.builtInBadge", serviceProvider));
                builtInBadge.Child = builtInText;
                titleRow.Children.Add(builtInBadge);

                var detailRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                textStack.Children.Add(detailRow);

                var processText = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                processText.Bind(TextBlock.TextProperty, new Binding("AppIdentifier"));
                BindResource(processText, TextBlock.FontFamilyProperty, "MonoFont");
                BindResource(processText, TextBlock.ForegroundProperty, "InkMute");
                detailRow.Children.Add(processText);

                var windowTitleChip = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                SetOrBind(windowTitleChip, TextBlock.TextProperty, Translate("settings.injectionRules.windowTitleChip", serviceProvider));
                // The chip and the window-title text at 107 bind to the same HasWindowTitle flag,
                // so the label and its value appear or vanish together.
                windowTitleChip.Bind(Visual.IsVisibleProperty, new Binding("HasWindowTitle"));
                BindResource(windowTitleChip, TextBlock.ForegroundProperty, "InkFaint");
                detailRow.Children.Add(windowTitleChip);

                var windowTitleText = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                windowTitleText.Bind(TextBlock.TextProperty, new Binding("WindowTitleContains"));
                windowTitleText.Bind(Visual.IsVisibleProperty, new Binding("HasWindowTitle"));
                BindResource(windowTitleText, TextBlock.FontFamilyProperty, "MonoFont");
                BindResource(windowTitleText, TextBlock.ForegroundProperty, "Blue");
                detailRow.Children.Add(windowTitleText);

                var modeBadge = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(8, 2, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                // Column 1 sits right after the star column, so the mode badge stays next to the
                // text however long the title is.
                Grid.SetColumn(modeBadge, 1);
                BindResource(modeBadge, Border.BackgroundProperty, "AccentSoft");
                BindResource(modeBadge, Border.BorderBrushProperty, "AccentLine");
                BindResource(modeBadge, Border.CornerRadiusProperty, "RPill");
                var modeText = new TextBlock
                {
                    FontSize = 10
                };
                modeText.Bind(TextBlock.TextProperty, new Binding("ModeLabel"));
                BindResource(modeText, TextBlock.ForegroundProperty, "Ink");
                modeBadge.Child = modeText;
                grid.Children.Add(modeBadge);

                var enabledSwitch = new ToggleSwitch
                {
                    Width = 46,
                    OnContent = "",
                    OffContent = "",
                    Margin = new Thickness(6, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(enabledSwitch, 2);
                // OneWay keeps a click on the switch from writing IsEnabled back directly. The
                // change is left to the window's toggle command bound below, and the displayed
                // state follows IsEnabled.
                enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
                enabledSwitch.Bind(Button.CommandProperty, WindowCommand("ToggleRuleEnabledCommand"));
                // An empty Binding resolves to the DataContext itself, so the command receives the
                // whole rule item rather than one of its properties.
                enabledSwitch.Bind(Button.CommandParameterProperty, new Binding());
                SetOrBind(enabledSwitch, ToolTip.TipProperty, Translate("settings.injectionRules.enabledTooltip", serviceProvider));
                grid.Children.Add(enabledSwitch);

                // Column indexes 3 to 7 must match the Auto columns declared on the grid. Reusing
                // an index would stack two buttons in the same cell.
                grid.Children.Add(CreateIconButton(3, "settings.injectionRules.moveUpTooltip", "MoveRuleUpCommand", "IconChevU", "icon", new Thickness(2, 0, 2, 0), serviceProvider));
                grid.Children.Add(CreateIconButton(4, "settings.injectionRules.moveDownTooltip", "MoveRuleDownCommand", "IconChevD", "icon", new Thickness(2, 0, 2, 0), serviceProvider));
                grid.Children.Add(CreateIconButton(5, "settings.injectionRules.editTooltip", "StartEditRuleCommand", "IconEdit", "icon", new Thickness(2, 0, 2, 0), serviceProvider));
                grid.Children.Add(CreateIconButton(6, "settings.injectionRules.duplicateTooltip", "DuplicateRuleCommand", "IconCopy", "icon", new Thickness(2, 0, 2, 0), serviceProvider));
                // The delete button passes a null margin, so it keeps the style's default margin,
                // and the icon-danger class lets styles colour it differently from the other
                // icons.
                grid.Children.Add(CreateIconButton(7, "settings.injectionRules.deleteTooltip", "DeleteRuleCommand", "IconTrash", "icon-danger", null, serviceProvider));

                return card;
            }

            /// <summary>
            /// Builds one borderless icon button for a given grid column. The command is looked up
            /// by name on the window's view model, and the icon path data is looked up by resource
            /// key.
            /// </summary>
            private static Button CreateIconButton(int column, string tooltipKey, string commandName, string iconKey, string iconClass, Thickness? margin, IServiceProvider serviceProvider)
            {
                var button = new Button();
                Grid.SetColumn(button, column);
                button.Classes.Add("row-icon");
                // The margin is applied only when given, so a null value leaves whatever the
                // row-icon style sets.
                if (margin.HasValue)
                {
                    button.Margin = margin.Value;
                }
                SetOrBind(button, ToolTip.TipProperty, Translate(tooltipKey, serviceProvider));
                button.Bind(Button.CommandProperty, WindowCommand(commandName));
                button.Bind(Button.CommandParameterProperty, new Binding());

                var icon = new Path();
                icon.Classes.Add(iconClass);
                BindResource(icon, Path.DataProperty, iconKey);

                // The Canvas gives the Path a fixed 24 by 24 box regardless of its geometry
                // bounds. The Viewbox then scales that whole box to 13 by 13, a factor of about
                // 0.54, so every icon keeps the same position and scale.
                var canvas = new Canvas
                {
                    Width = 24,
                    Height = 24
                };
                canvas.Children.Add(icon);

                button.Content = new Viewbox
                {
                    Width = 13,
                    Height = 13,
                    Child = canvas
                };
                return button;
            }

            /// <summary>
            /// The card's own DataContext is the rule, so commands have to come from the nearest
            /// ancestor Window's DataContext. For example, "DeleteRuleCommand" becomes the path
            /// "DataContext.DeleteRuleCommand" on that window.
            /// </summary>
            private static Binding WindowCommand(string commandName)
            {
                return new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window)
                    }
                };
            }

            /// <summary>
            /// Creates the markup extension in code and evaluates it with the supplied provider.
            /// The result is handed to SetOrBind, which accepts either a binding or a plain value.
            /// </summary>
            private static object Translate(string key, IServiceProvider serviceProvider)
            {
                return new TranslateExtension { Key = key }.ProvideValue(serviceProvider);
            }

            /// <summary>
            /// Binds to the resource observable rather than reading the resource once, so the
            /// property takes the new value whenever the resource under that key changes, for
            /// instance when the theme switches.
            /// </summary>
            private static void BindResource(Control control, AvaloniaProperty property, string key)
            {
                control.Bind(property, control.GetResourceObservable(key));
            }

            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value)
            {
                // A binding result is attached so the property can update later; any other value
                // is stored directly.
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
