/*
 * Builds the visual trees for several item templates in code: each static method takes an
 * IServiceProvider and returns a new control whose content comes from bindings against whatever
 * data context that control receives. The reflection bindings look up paths such as
 * Mapping.SpokenPhrase by name at runtime, so a renamed property shows no value instead of failing
 * the build. Colours, border brush and corner radius are bound to resource observables, so they
 * follow later changes to resources like BgSunk, Line or Blue. The methods share no state, and
 * only BuildOptionRow and BuildItemText use the service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace BrasaVik.UI.Views.Settings {
    
    
    /// <summary>
    /// HandsFreeSettingsView
    /// </summary>
    public partial class HandsFreeSettingsView : global::Avalonia.Controls.UserControl {
        
        private partial class MappingTemplates {
            
            /// <summary>
            /// Produces a bordered card laid out as a three-column grid: an icon, then the quoted
            /// phrase stacked above a one-line preview, then a type label.
            /// </summary>
            public static object BuildMappingCard(IServiceProvider param) {
                var border = new Border {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 4),
                };
                // Each resource is looked up from the border's own position, so the brush and
                // radius it shows depend on the resources in scope where the card is placed.
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("BgSunk"));
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));
                border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("RField"));
                // The tooltip path has no Mapping prefix, so it reads FullSentenceTooltip from the
                // data context itself, while every text inside the card reads from its Mapping
                // property.
                border.Bind(ToolTip.TipProperty, new ReflectionBinding("FullSentenceTooltip"));

                // "26,*,Auto" gives the icon a fixed 26-pixel column and the label only the width
                // it needs, so the middle column absorbs any shortfall in width.
                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("26,*,Auto"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                border.Child = grid;

                var icon = new TextBlock {
                    FontSize = 17,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(icon, 0);
                icon.Bind(TextBlock.TextProperty, new ReflectionBinding("Mapping.ActionTypeIcon"));
                grid.Children.Add(icon);

                var textStack = new StackPanel {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(textStack, 1);
                grid.Children.Add(textStack);

                var phrase = new TextBlock {
                    FontSize = 15,
                };
                textStack.Children.Add(phrase);

                // The phrase is five inlines: quote, space, bound phrase, space, quote; a phrase
                // of lights on therefore renders as " lights on " with both quote marks in the
                // Blue resource colour.
                var openQuote = new Run { Text = "\"" };
                openQuote.Bind(TextElement.ForegroundProperty, openQuote.GetResourceObservable("Blue"));
                phrase.Inlines.Add(openQuote);
                // The plain space strings have no Blue binding, so they keep the TextBlock's own
                // foreground.
                phrase.Inlines.Add(" ");

                var spokenPhrase = new Run { FontWeight = FontWeight.SemiBold };
                spokenPhrase.Bind(Run.TextProperty, new ReflectionBinding("Mapping.SpokenPhrase"));
                spokenPhrase.Bind(TextElement.ForegroundProperty, spokenPhrase.GetResourceObservable("Blue"));
                phrase.Inlines.Add(spokenPhrase);
                phrase.Inlines.Add(" ");

                var closeQuote = new Run { Text = "\"" };
                closeQuote.Bind(TextElement.ForegroundProperty, closeQuote.GetResourceObservable("Blue"));
                phrase.Inlines.Add(closeQuote);

                // Because the middle column is star-sized, a long preview is cut with an ellipsis
                // rather than pushing the type label out of view.
                var preview = new TextBlock {
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                preview.Bind(TextBlock.TextProperty, new ReflectionBinding("Mapping.ActionPreview"));
                preview.Bind(TextBlock.ForegroundProperty, preview.GetResourceObservable("InkMute"));
                textStack.Children.Add(preview);

                var typeLabel = new TextBlock {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                Grid.SetColumn(typeLabel, 2);
                typeLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("Mapping.ActionTypeLabel"));
                typeLabel.Bind(TextBlock.ForegroundProperty, typeLabel.GetResourceObservable("InkFaint"));
                grid.Children.Add(typeLabel);

                return border;
            }
            
            /// <summary>
            /// Produces a horizontal row with the item's text and a PRO badge whose visibility
            /// depends on the item.
            /// </summary>
            public static object BuildOptionRow(IServiceProvider param) {
                var panel = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                };

                var name = new TextBlock {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A ReflectionBinding with no path binds to the data context object itself, so the
                // row shows that object's text form.
                name.Bind(TextBlock.TextProperty, new ReflectionBinding());
                panel.Children.Add(name);

                var badge = new Border {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                badge.Classes.Add("v2-pro");
                panel.Children.Add(badge);
                // The converter is fetched once per row through the service provider and cast to
                // IValueConverter; a resource under IsCustomOption that is not a converter makes
                // this cast throw.
                var visibility = new ReflectionBinding {
                    Converter = (IValueConverter)new StaticResourceExtension("IsCustomOption").ProvideValue(param),
                };
                badge.Bind(Visual.IsVisibleProperty, visibility);
                badge.Child = new TextBlock { Text = "PRO" };

                return panel;
            }
            
            /// <summary>
            /// The compiled binding has no path and is resolved through the service provider, so
            /// the text shows the bound item itself.
            /// </summary>
            public static object BuildItemText(IServiceProvider param) {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new CompiledBindingExtension().ProvideValue(param));
                return text;
            }
            
            /// <summary>
            /// This builder and the two after it are identical: each returns a TextBlock showing
            /// the DisplayName of its data context.
            /// </summary>
            public static object BuildDisplayNameItem1(IServiceProvider param) {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
                return text;
            }
            
            public static object BuildDisplayNameItem2(IServiceProvider param) {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
                return text;
            }
            
            public static object BuildDisplayNameItem3(IServiceProvider param) {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
                return text;
            }
        }
    }
}
