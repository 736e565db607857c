/*
 * Builds in code the controls behind the BYOK provider settings view's data templates: plain text
 * for preset entries, one editable row per model, and localized labels for model types.
 * BuildModelRow lays out a five-column grid holding the model id, a type picker, a context-token
 * spinner, a temperature box and a remove button. The type picker's item and selected-item
 * templates call the model-type builders below. Each builder returns a new control tree per call,
 * and that tree takes its binding source from whatever DataContext the template host assigns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;
#nullable disable
namespace BrasaVik.UI.Views.Settings
{
    public partial class ByokProviderSettingsView : UserControl
    {
        private partial class ProviderTemplates
        {
            public static object BuildPresetItem(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // An empty Binding targets the DataContext itself, so the preset item is shown as
                // is.
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static object BuildSelectedPreset(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // Same markup as the list entry; this is what the closed picker shows for the
                // chosen preset.
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static object BuildModelRow(IServiceProvider serviceProvider)
            {
                // The outer panel holds only the grid; its spacing and two-pixel vertical margin
                // separate consecutive rows.
                var stackPanel = new StackPanel();
                stackPanel.Spacing = 2;
                stackPanel.Margin = new Thickness(0, 2, 0, 2);

                var grid = new Grid();
                stackPanel.Children.Add(grid);
                // The name column takes all leftover width, while the other four stay fixed at 90,
                // 156, 80 and 32 pixels (358 in total), so columns line up from row to row.
                var columnDefinitions = new ColumnDefinitions();
                columnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                columnDefinitions.Add(new ColumnDefinition(90, GridUnitType.Pixel));
                columnDefinitions.Add(new ColumnDefinition(156, GridUnitType.Pixel));
                columnDefinitions.Add(new ColumnDefinition(80, GridUnitType.Pixel));
                columnDefinitions.Add(new ColumnDefinition(32, GridUnitType.Pixel));
                grid.ColumnDefinitions = columnDefinitions;

                var nameText = new TextBlock();
                grid.Children.Add(nameText);
                Grid.SetColumn(nameText, 0);
                nameText.Bind(TextBlock.TextProperty, new Binding("ModelId"));
                // A resource observable, rather than a one-time lookup, lets the text colour
                // follow later changes to the "Ink" resource.
                nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Ink"));
                nameText.VerticalAlignment = VerticalAlignment.Center;

                var typePicker = new FlyoutPicker();
                grid.Children.Add(typePicker);
                Grid.SetColumn(typePicker, 1);
                // Every row shares the same static option list, so the set of model types is
                // identical across rows.
                typePicker.ItemsSource = CustomProviderItemViewModel.ModelTypeOptions;
                typePicker.Bind(FlyoutPicker.SelectedItemProperty, new Binding("ModelType"));
                typePicker.Margin = new Thickness(4, 0, 4, 0);
                // Items are strings, and each one gets a new label built by the converter-backed
                // builders below.
                typePicker.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)BuildModelTypeItem(serviceProvider));
                typePicker.SelectedItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)BuildSelectedModelType(serviceProvider));

                var contextWindowInput = new NumericUpDown();
                grid.Children.Add(contextWindowInput);
                Grid.SetColumn(contextWindowInput, 2);
                contextWindowInput.Bind(NumericUpDown.ValueProperty, new Binding("MaxContextTokens"));
                // Values run from 50,000 to 1,000,000 in steps of 5,000; "N0" adds group
                // separators and drops decimals, so 128000 reads as 128,000 in an English culture.
                contextWindowInput.Minimum = 50000m;
                contextWindowInput.Maximum = 1000000m;
                contextWindowInput.Increment = 5000m;
                contextWindowInput.FormatString = "N0";
                // Pinning the width to 148 plus 4 pixels of margin on each side fills the
                // 156-pixel column exactly.
                contextWindowInput.MinWidth = 148;
                contextWindowInput.MaxWidth = 148;
                contextWindowInput.HorizontalAlignment = HorizontalAlignment.Left;
                contextWindowInput.Margin = new Thickness(4, 0, 4, 0);

                var temperatureBox = new TextBox();
                grid.Children.Add(temperatureBox);
                Grid.SetColumn(temperatureBox, 3);
                temperatureBox.Bind(TextBox.TextProperty, new Binding("TemperatureText"));
                temperatureBox.Classes.Add("field");
                var translateExtension = new TranslateExtension();
                translateExtension.Key = "settings.provider.temperaturePlaceholder";
                // The extension may yield a binding, which keeps the placeholder in step with
                // language changes, or a plain string; a value that is neither leaves the
                // placeholder null.
                object placeholder = translateExtension.ProvideValue(serviceProvider);
                if (placeholder is BindingBase placeholderBinding)
                {
                    temperatureBox.Bind(TextBox.PlaceholderTextProperty, placeholderBinding);
                }
                else
                {
                    temperatureBox.PlaceholderText = placeholder as string;
                }
                temperatureBox.Margin = new Thickness(4, 0, 4, 0);

                var removeButton = new Button();
                grid.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 4);
                // The row's DataContext is the model item itself, so the command is looked up on
                // the DataContext of the nearest ItemsControl ancestor. The empty parameter
                // binding then passes the row's own item, telling the command which model to
                // remove.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveModelCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                removeButton.Classes.Add("btn-icon");
                removeButton.Classes.Add("danger");
                removeButton.Width = 28;
                removeButton.Height = 28;
                removeButton.HorizontalAlignment = HorizontalAlignment.Center;
                removeButton.VerticalAlignment = VerticalAlignment.Center;

                // The icon geometry is drawn in 24-unit canvas space, and the Viewbox scales it
                // down to 14 pixels inside the 28-pixel button.
                var viewbox = new Viewbox();
                removeButton.Content = viewbox;
                viewbox.Width = 14;
                viewbox.Height = 14;

                var canvas = new Canvas();
                viewbox.Child = canvas;
                canvas.Width = 24;
                canvas.Height = 24;

                var path = new Path();
                canvas.Children.Add(path);
                path.Classes.Add("icon-danger");
                path.Width = 24;
                path.Height = 24;
                // If the resource is not a Geometry, the cast gives null and the button shows no
                // glyph.
                path.Data = new StaticResourceExtension("IconClose").ProvideValue(serviceProvider) as Geometry;

                return stackPanel;
            }

            public static object BuildModelTypeItem(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // The converter turns the raw model-type string into its localized label.
                textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = ModelTypeToLocalizedConverter.Instance });
                return textBlock;
            }

            public static object BuildSelectedModelType(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = ModelTypeToLocalizedConverter.Instance });
                // The selected value is drawn at size 12, unlike list entries, which keep the
                // inherited size.
                textBlock.FontSize = 12;
                return textBlock;
            }

            /// <summary>
            /// The new-model picker reuses the row picker's selected-item look, so both render
            /// identically.
            /// </summary>
            public static object BuildSelectedNewModelType(IServiceProvider serviceProvider) => BuildSelectedModelType(serviceProvider);

            public static object BuildNewModelTypeItem(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // Same converter-backed label as BuildModelTypeItem, kept as a separate entry
                // point for the new-model picker's list.
                textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = ModelTypeToLocalizedConverter.Instance });
                return textBlock;
            }
        }
    }
}
