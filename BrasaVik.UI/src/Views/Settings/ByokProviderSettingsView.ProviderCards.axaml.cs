/*
 * Builds, in code, the visual tree for one provider entry in the BYOK settings list: a read-only
 * summary card and an edit form stacked in one panel, with data bindings deciding which card
 * shows. All bindings are relative paths, so they resolve against the DataContext of the entry
 * that hosts the tree. The service provider passed to BuildProviderEntry is handed down through
 * every helper. It is used to resolve icon resources and translation keys. The helpers at the
 * bottom do the shared wiring: commands, style classes, translated text and data templates. The
 * section builders call them repeatedly to keep every field, button and column header styled
 * alike.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings
{
    public partial class ByokProviderSettingsView : Avalonia.Controls.UserControl
    {
        private partial class ProviderTemplates
        {
            /// <summary>
            /// Both cards go into a plain Panel, so they occupy the same cell and overlap. Their
            /// opposing IsEditing bindings make exactly one of them visible, which switches the
            /// entry between display and edit mode in place. The service provider is forwarded
            /// unchanged to both builders.
            /// </summary>
            public static object BuildProviderEntry(IServiceProvider a)
            {
                // The bottom margin of 8 is the gap between consecutive provider entries in the
                // list.
                var root = new Panel { Margin = new Thickness(0, 0, 0, 8) };
                root.Children.Add(BuildSummaryCard(a));
                root.Children.Add(BuildEditorCard(a));
                return root;
            }

            private static Border BuildSummaryCard(IServiceProvider services)
            {
                var card = new Border { Padding = new Thickness(16, 14, 16, 14) };
                card.Classes.Add("card-v2");
                // The "!" prefix negates IsEditing, so this card shows only outside edit mode; the
                // editor card uses the non-negated binding.
                card.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));

                // The star column lets the name and URL take the remaining width, while the Auto
                // column keeps the action buttons at their natural size on the right.
                var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

                var info = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };

                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

                var title = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Ink"));
                header.Children.Add(title);

                var chip = new Border();
                chip.Classes.Add("chip");
                var countText = new TextBlock();
                var countRun = new Run();
                // The Run binds to the Count of the Models collection, so the chip shows how many
                // models the provider currently lists.
                countRun.Bind(Run.TextProperty, new Binding("Models.Count"));
                countText.Inlines!.Add(countRun);
                countText.Inlines.Add(" ");
                countText.Inlines.Add(new Run(" model(s)"));
                chip.Child = countText;
                header.Children.Add(chip);

                info.Children.Add(header);

                var baseUrl = new TextBlock { FontSize = 12 };
                baseUrl.Bind(TextBlock.TextProperty, new Binding("ApiBaseUrl"));
                baseUrl.Classes.Add("mono");
                baseUrl.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkMute"));
                info.Children.Add(baseUrl);

                layout.Children.Add(info);

                // The actions are top-aligned so the buttons sit level with the title row instead
                // of centering against the two-line info block.
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
                Grid.SetColumn(actions, 1);
                actions.Children.Add(CreateIconButton("EditCommand", "settings.provider.edit", "icon-action", "IconEdit", false, services));
                // Passing true for danger adds the "danger" class, which styles the delete button
                // apart from the edit button.
                actions.Children.Add(CreateIconButton("DeleteCommand", "common.delete", "icon-danger", "IconTrash", true, services));
                layout.Children.Add(actions);

                card.Child = layout;
                return card;
            }

            private static Border BuildEditorCard(IServiceProvider services)
            {
                var card = new Border { Padding = new Thickness(16, 14, 16, 14) };
                card.Classes.Add("card-v2");
                // This card is shown only while IsEditing is true, the counterpart of the summary
                // card's binding.
                card.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));

                var form = new StackPanel { Spacing = 12 };

                var quickSetup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var quickSetupLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
                SetTranslated(quickSetupLabel, TextBlock.TextProperty, "settings.provider.quickSetup", services);
                quickSetupLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Ink"));
                quickSetup.Children.Add(quickSetupLabel);

                // The preset picker binds its items and selection to the entry, and both of its
                // templates are typed to string, so the preset options are expected to be strings.
                var presetPicker = new FlyoutPicker();
                presetPicker.Bind(FlyoutPicker.ItemsSourceProperty, new Binding("PresetOptions"));
                presetPicker.Bind(FlyoutPicker.SelectedItemProperty, new Binding("SelectedPreset"));
                presetPicker.ItemTemplate = CreateTemplate(typeof(string), BuildPresetItem, services);
                presetPicker.SelectedItemTemplate = CreateTemplate(typeof(string), BuildSelectedPreset, services);
                quickSetup.Children.Add(presetPicker);

                // Selecting a preset does not change the form by itself; ApplyPresetCommand is
                // bound to a separate button.
                quickSetup.Children.Add(CreateTextButton("common.apply", "btn-ghost", "ApplyPresetCommand", services));
                form.Children.Add(quickSetup);

                var nameBox = CreateFieldTextBox("Name", "settings.byok.namePlaceholder", services);
                form.Children.Add(CreateField("settings.provider.name", nameBox, services));

                var baseUrlBox = CreateFieldTextBox("ApiBaseUrl", "settings.byok.apiBaseUrlPlaceholder", services);
                form.Children.Add(CreateField("settings.provider.apiBaseUrl", baseUrlBox, services));

                var apiKeyBox = CreateFieldTextBox("ApiKey", "settings.byok.apiKeyPlaceholder", services);
                // The key is masked with bullet characters and reveal is turned off, so the bound
                // ApiKey never appears as plain text in the box.
                apiKeyBox.PasswordChar = '•';
                apiKeyBox.RevealPassword = false;
                form.Children.Add(CreateField("settings.provider.apiKey", apiKeyBox, services));

                // The timeout spinner only allows 5 to 120 seconds in steps of 5; for example, a
                // value of 30 steps to 35 or 25.
                var timeout = new NumericUpDown
                {
                    Minimum = 5m,
                    Maximum = 120m,
                    Increment = 5m,
                    MinWidth = 120,
                    MaxWidth = 120,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                timeout.Bind(NumericUpDown.ValueProperty, new Binding("TimeoutSeconds"));
                form.Children.Add(CreateField("settings.provider.timeout", timeout, services));

                var temperature = new StackPanel { Spacing = 5 };
                var temperatureHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var temperatureLabel = CreateFieldLabel("settings.provider.temperature", services);
                temperatureLabel.VerticalAlignment = VerticalAlignment.Center;
                temperatureHeader.Children.Add(temperatureLabel);
                var temperatureHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                temperatureHint.Classes.Add("info-hint");
                // The hint text goes into the tooltip rather than the TextBlock's own text, so the
                // "info-hint" styled element shows the explanation on hover.
                SetTranslated(temperatureHint, ToolTip.TipProperty, "settings.provider.temperatureHint", services);
                temperatureHeader.Children.Add(temperatureHint);
                temperature.Children.Add(temperatureHeader);
                // Temperature is entered as free text in a fixed 120-wide box, so the bound
                // TemperatureText property receives the raw string as typed.
                var temperatureBox = CreateFieldTextBox("TemperatureText", "settings.provider.temperaturePlaceholder", services);
                temperatureBox.MinWidth = 120;
                temperatureBox.MaxWidth = 120;
                temperatureBox.HorizontalAlignment = HorizontalAlignment.Left;
                temperature.Children.Add(temperatureBox);
                form.Children.Add(temperature);

                form.Children.Add(BuildModelsSection(services));

                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
                var testButton = CreateTextButton("settings.provider.testConnection", "btn-ghost", "TestConnectionCommand", services);
                // The test button is disabled while IsTesting is true, which blocks a second test
                // from starting while one is running.
                testButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsTesting"));
                buttons.Children.Add(testButton);
                buttons.Children.Add(CreateTextButton("common.save", "btn-primary", "SaveCommand", services));
                buttons.Children.Add(CreateTextButton("common.cancel", "btn-ghost", "CancelCommand", services));
                form.Children.Add(buttons);

                var testResult = new TextBlock();
                testResult.Bind(TextBlock.TextProperty, new Binding("TestResult"));
                // The result line is hidden while TestResult is null or empty and appears once a
                // test has written a message.
                testResult.Bind(Visual.IsVisibleProperty, new Binding("TestResult") { Converter = StringConverters.IsNotNullOrEmpty });
                testResult.Classes.Add("test-result");
                // BindClass toggles the "success" class from TestSuccess, so the same TextBlock
                // can be styled as a pass or a failure.
                testResult.BindClass("success", new Binding("TestSuccess"), null);
                form.Children.Add(testResult);

                card.Child = form;
                return card;
            }

            private static StackPanel BuildModelsSection(IServiceProvider services)
            {
                var section = new StackPanel { Spacing = 6 };

                var title = new TextBlock { FontWeight = FontWeight.SemiBold };
                SetTranslated(title, TextBlock.TextProperty, "settings.provider.models", services);
                title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Ink"));
                section.Children.Add(title);

                // These header widths must match the new-model row below so labels sit over their
                // inputs. The fifth column, 32 wide, has no header.
                var columns = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,90,156,80,32"),
                    Margin = new Thickness(0, 0, 0, 2)
                };
                columns.Children.Add(CreateColumnHeader("settings.provider.columnModel", 0, services));
                columns.Children.Add(CreateColumnHeader("settings.aiModels.modelType", 1, services));
                columns.Children.Add(CreateColumnHeader("settings.byok.columnTokenLimit", 2, services));
                columns.Children.Add(CreateColumnHeader("settings.provider.columnTemperature", 3, services));
                section.Children.Add(columns);

                var models = new ItemsControl();
                models.Bind(ItemsControl.ItemsSourceProperty, new Binding("Models"));
                // Each model line is built by BuildModelRow from a ProviderModelLineItem template,
                // with one row for each item in Models.
                models.ItemTemplate = CreateTemplate(typeof(ProviderModelLineItem), BuildModelRow, services);
                section.Children.Add(models);

                // The first four column widths repeat the header grid; the last is Auto here so
                // the add button can take its natural width.
                var newModel = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,90,156,80,Auto"),
                    Margin = new Thickness(0, 6, 0, 0)
                };

                var modelName = CreateFieldTextBox("NewModelId", "settings.provider.modelPlaceholder", services);
                Grid.SetColumn(modelName, 0);
                newModel.Children.Add(modelName);

                var modelType = new FlyoutPicker { Margin = new Thickness(4, 0, 4, 0) };
                Grid.SetColumn(modelType, 1);
                // The options are assigned directly from the static
                // CustomProviderItemViewModel.ModelTypeOptions rather than bound, so every entry
                // offers the same list.
                modelType.ItemsSource = CustomProviderItemViewModel.ModelTypeOptions;
                modelType.Bind(FlyoutPicker.SelectedItemProperty, new Binding("NewModelType"));
                SetTranslated(modelType, FlyoutPicker.WatermarkProperty, "common.selectPlaceholder", services);
                modelType.ItemTemplate = CreateTemplate(typeof(string), BuildNewModelTypeItem, services);
                modelType.SelectedItemTemplate = CreateTemplate(typeof(string), BuildSelectedNewModelType, services);
                newModel.Children.Add(modelType);

                // Context limits range from 50,000 to 1,000,000 in steps of 5,000, shown with
                // group separators by "N0". For example, 128000 displays as "128,000" under an
                // English culture. Its width of 148 plus left and right margins of 4 fills the 156
                // column exactly.
                var tokenLimit = new NumericUpDown
                {
                    Minimum = 50000m,
                    Maximum = 1000000m,
                    Increment = 5000m,
                    FormatString = "N0",
                    MinWidth = 148,
                    MaxWidth = 148,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(tokenLimit, 2);
                tokenLimit.Bind(NumericUpDown.ValueProperty, new Binding("NewModelMaxContextTokens"));
                newModel.Children.Add(tokenLimit);

                // The new model's temperature is free text like the provider-level field, bound to
                // NewModelTemperatureText.
                var modelTemperature = CreateFieldTextBox("NewModelTemperatureText", "settings.provider.temperaturePlaceholder", services);
                Grid.SetColumn(modelTemperature, 3);
                modelTemperature.Margin = new Thickness(4, 0, 4, 0);
                newModel.Children.Add(modelTemperature);

                var addModel = CreateTextButton("settings.provider.addModel", "btn-ghost", "AddModelCommand", services);
                Grid.SetColumn(addModel, 4);
                addModel.Margin = new Thickness(6, 0, 0, 0);
                newModel.Children.Add(addModel);

                section.Children.Add(newModel);
                return section;
            }

            /// <summary>
            /// Builds a small command button whose tooltip is a translated key and whose content is
            /// a vector icon looked up by resource key.
            /// </summary>
            private static Button CreateIconButton(string commandPath, string tipKey, string iconClass, string iconKey, bool danger, IServiceProvider services)
            {
                var button = new Button();
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                button.Classes.Add("btn-icon");
                button.Classes.Add("row-action");
                if (danger)
                {
                    button.Classes.Add("danger");
                }
                SetTranslated(button, ToolTip.TipProperty, tipKey, services);

                var icon = new Path { Width = 24, Height = 24 };
                icon.Classes.Add(iconClass);
                // The "as" cast leaves Data null if the resource is not a Geometry, which yields
                // an empty icon instead of an exception.
                icon.Data = new StaticResourceExtension(iconKey).ProvideValue(services) as Geometry;

                var canvas = new Canvas { Width = 24, Height = 24 };
                canvas.Children.Add(icon);

                // The icon is drawn on a 24×24 canvas and the Viewbox scales it to 16×16, a factor
                // of 16/24, about 0.67.
                button.Content = new Viewbox { Width = 16, Height = 16, Child = canvas };
                return button;
            }

            /// <summary>
            /// Every text button gets the base "btn" and "btn-sm" classes plus one variant class,
            /// such as "btn-ghost" or "btn-primary".
            /// </summary>
            private static Button CreateTextButton(string contentKey, string styleClass, string commandPath, IServiceProvider services)
            {
                var button = new Button();
                SetTranslated(button, ContentControl.ContentProperty, contentKey, services);
                button.Classes.Add("btn");
                button.Classes.Add(styleClass);
                button.Classes.Add("btn-sm");
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                return button;
            }

            /// <summary>
            /// A field is a label above its input with 5 units of spacing. Any control can be the
            /// input, which is how the timeout spinner reuses it.
            /// </summary>
            private static StackPanel CreateField(string labelKey, Control input, IServiceProvider services)
            {
                var field = new StackPanel { Spacing = 5 };
                field.Children.Add(CreateFieldLabel(labelKey, services));
                field.Children.Add(input);
                return field;
            }

            private static TextBlock CreateFieldLabel(string key, IServiceProvider services)
            {
                var label = new TextBlock();
                SetTranslated(label, TextBlock.TextProperty, key, services);
                label.Classes.Add("field-label");
                return label;
            }

            /// <summary>
            /// Text boxes bind two-way to the given path, as Avalonia's TextBox.Text does by
            /// default, and take a translated placeholder.
            /// </summary>
            private static TextBox CreateFieldTextBox(string textPath, string placeholderKey, IServiceProvider services)
            {
                var textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding(textPath));
                textBox.Classes.Add("field");
                SetTranslated(textBox, TextBox.PlaceholderTextProperty, placeholderKey, services);
                return textBox;
            }

            private static TextBlock CreateColumnHeader(string key, int column, IServiceProvider services)
            {
                var header = new TextBlock();
                Grid.SetColumn(header, column);
                SetTranslated(header, TextBlock.TextProperty, key, services);
                header.Classes.Add("mono-label");
                // Only columns after the first get 4-unit side margins, matching the margins on
                // the inputs in the new-model row so the headers line up.
                if (column > 0)
                {
                    header.Margin = new Thickness(4, 0, 4, 0);
                }
                return header;
            }

            /// <summary>
            /// Wraps a builder delegate as a DataTemplate for the given data type. The Func-based
            /// Content is invoked once for each templated item.
            /// </summary>
            private static DataTemplate CreateTemplate(Type dataType, Func<IServiceProvider, object> build, IServiceProvider services)
            {
                return new DataTemplate
                {
                    DataType = dataType,
                    Content = new Func<IServiceProvider, object>(_ => new TemplateResult<Control>((Control)build(services), new NameScope()))
                };
            }

            /// <summary>
            /// Resolves a translation key through TranslateExtension.
            /// </summary>
            private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
            {
                object value = new TranslateExtension { Key = key }.ProvideValue(services);
                // A binding result is attached so the property follows it over time; any other
                // value is written once as a fixed value.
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
