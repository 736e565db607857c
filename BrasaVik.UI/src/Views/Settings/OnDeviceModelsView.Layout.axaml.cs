/*
 * Builds the on-device models settings page in code: a DockPanel with a save/cancel footer docked
 * at the bottom and a scrolling body of banners, GPU acceleration and runtime options, speech and
 * text model lists, and a context-size input. Visibility, enablement, values and commands come
 * from bindings to the DataContext. Colors resolve through dynamic resources and text through
 * translation keys, so theme and language changes apply without rebuilding. Model rows are
 * produced per item by BuildModelRowCard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings
{
    public partial class OnDeviceModelsView : UserControl
    {
        /// <summary>
        /// The amber tint brush is registered in this control's own Resources so the pro banner and
        /// the no-GPU warning can bind to it by key.
        /// </summary>
        private void InitializeComponent()
        {
            Resources.Add("AmberSoftBrush", BuildAmberTintBrush());

            Styles.Add(new Style(x => x.OfType<Button>().Class("btn-icon").Class("row-action"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("btn-icon").Descendant().OfType<Path>().Class("icon"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 16d),
                    new Setter(Layoutable.HeightProperty, 16d),
                },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("in-use-pill"))
            {
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("RPill")),
                    new Setter(Decorator.PaddingProperty, new Thickness(9, 3, 9, 3)),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoft")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentLine")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("in-use-pill").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFont")),
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.LetterSpacingProperty, 0.3d),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Ink")),
                },
            });

            var root = new DockPanel();
            Content = root;

            // Footer with cancel / save
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
                Margin = new Thickness(22, 12, 22, 18),
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var cancelButton = new Button { Classes = { "btn", "btn-ghost", "btn-sm" } };
            Translate(cancelButton, ContentControl.ContentProperty, "common.cancel");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelPageCommand"));
            cancelButton.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));
            footer.Children.Add(cancelButton);

            var saveButton = new Button { Classes = { "btn", "btn-primary", "btn-sm" } };
            Translate(saveButton, ContentControl.ContentProperty, "common.save");
            saveButton.Bind(Button.CommandProperty, new Binding("SavePageCommand"));
            saveButton.Bind(InputElement.IsEnabledProperty, new Binding("IsDirty"));
            footer.Children.Add(saveButton);

            var scrollViewer = new ScrollViewer();
            root.Children.Add(scrollViewer);

            var body = new StackPanel
            {
                Spacing = 12,
                Margin = new Thickness(22, 20, 22, 8),
            };
            scrollViewer.Content = body;

            // Pro requirement banner
            var proBanner = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 10, 13, 10),
            };
            proBanner.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            BindResource(proBanner, Border.BackgroundProperty, "AmberSoftBrush");
            BindResource(proBanner, Border.BorderBrushProperty, "Amber");
            BindResource(proBanner, Border.CornerRadiusProperty, "RField");
            var proBannerText = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
            };
            Translate(proBannerText, TextBlock.TextProperty, "settings.onDeviceModels.proRequiredBanner");
            BindResource(proBannerText, TextBlock.ForegroundProperty, "Ink");
            proBanner.Child = proBannerText;
            body.Children.Add(proBanner);

            // Total storage
            var storageBorder = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 10, 13, 10),
            };
            BindResource(storageBorder, Border.BackgroundProperty, "BgSunk");
            BindResource(storageBorder, Border.BorderBrushProperty, "Line");
            BindResource(storageBorder, Border.CornerRadiusProperty, "RField");
            var storagePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
            };
            storageBorder.Child = storagePanel;

            var storageIcon = CreateIcon(16, "icon", "IconLayers");
            storageIcon.VerticalAlignment = VerticalAlignment.Center;
            storagePanel.Children.Add(storageIcon);

            var storageLabel = new TextBlock
            {
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Translate(storageLabel, TextBlock.TextProperty, "settings.aiModels.totalStorage");
            BindResource(storageLabel, TextBlock.ForegroundProperty, "InkMute");
            storagePanel.Children.Add(storageLabel);

            var storageValue = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            storageValue.Bind(TextBlock.TextProperty, new Binding("TotalStorageDisplay"));
            BindResource(storageValue, TextBlock.ForegroundProperty, "Ink");
            storagePanel.Children.Add(storageValue);
            body.Children.Add(storageBorder);

            // Speech recognition section
            var sttSection = new StackPanel { Spacing = 8 };
            body.Children.Add(sttSection);

            var sttHeader = CreateSectionHeader("IconMic", "settings.aiModels.speechRecognitionModel");
            var refreshButton = new Button
            {
                Classes = { "btn-icon", "row-action" },
                VerticalAlignment = VerticalAlignment.Center,
                Content = CreateIcon(16, "icon-action", "IconSync"),
            };
            refreshButton.Bind(Button.CommandProperty, new Binding("RefreshAllCommand"));
            Translate(refreshButton, ToolTip.TipProperty, "common.refresh");
            sttHeader.Children.Add(refreshButton);
            sttSection.Children.Add(sttHeader);

            // No GPU warning
            var noGpuBorder = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 10, 13, 10),
            };
            noGpuBorder.Bind(Visual.IsVisibleProperty, new Binding("IsGpuAccelerationUnavailable"));
            BindResource(noGpuBorder, Border.BackgroundProperty, "AmberSoftBrush");
            BindResource(noGpuBorder, Border.BorderBrushProperty, "Amber");
            BindResource(noGpuBorder, Border.CornerRadiusProperty, "RField");
            var noGpuPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
            };
            noGpuBorder.Child = noGpuPanel;

            var warningPath = new Path
            {
                StrokeThickness = 2,
                StrokeJoin = PenLineJoin.Round,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M12 3 L2 20 L22 20 Z M12 10 L12 14 M12 16.6 L12 17.1"),
            };
            BindResource(warningPath, Shape.StrokeProperty, "Amber");
            noGpuPanel.Children.Add(new Viewbox
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Child = new Canvas
                {
                    Width = 24,
                    Height = 24,
                    Children = { warningPath },
                },
            });

            var noGpuText = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
            };
            BindResource(noGpuText, TextBlock.ForegroundProperty, "Ink");
            Translate(noGpuText, TextBlock.TextProperty, "settings.onDeviceModels.noGpuWarning");
            noGpuPanel.Children.Add(noGpuText);
            sttSection.Children.Add(noGpuBorder);

            // GPU settings
            var gpuSection = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 0, 0, 4),
            };
            gpuSection.Bind(Visual.IsVisibleProperty, new Binding("IsGpuDictationSupported"));
            sttSection.Children.Add(gpuSection);

            var accelerationCard = new Border
            {
                Classes = { "card-v2" },
                Padding = new Thickness(14, 12, 14, 12),
            };
            var accelerationRow = new SettingsRow();
            Translate(accelerationRow, SettingsRow.HeaderProperty, "settings.onDeviceModels.gpuAcceleration.header");
            Translate(accelerationRow, SettingsRow.DescriptionProperty, "settings.onDeviceModels.gpuAcceleration.description");
            var accelerationToggle = new ToggleSwitch();
            accelerationToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("UseGpuForDictation"));
            accelerationToggle.Bind(InputElement.IsEnabledProperty, new Binding("IsGpuToggleEnabled"));
            Translate(accelerationToggle, ToggleSwitch.OnContentProperty, "common.on");
            Translate(accelerationToggle, ToggleSwitch.OffContentProperty, "common.off");
            accelerationRow.Content = accelerationToggle;
            accelerationCard.Child = accelerationRow;
            gpuSection.Children.Add(accelerationCard);

            var gpuUnavailableHint = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 0),
            };
            gpuUnavailableHint.Bind(Visual.IsVisibleProperty, new Binding("IsGpuAccelerationUnavailable"));
            Translate(gpuUnavailableHint, TextBlock.TextProperty, "settings.onDeviceModels.gpuUnavailableHint");
            BindResource(gpuUnavailableHint, TextBlock.ForegroundProperty, "InkFaint");
            gpuSection.Children.Add(gpuUnavailableHint);

            // GPU runtime download
            var runtimeCard = new Border
            {
                Classes = { "card-v2" },
                Padding = new Thickness(14, 12, 14, 12),
            };
            runtimeCard.Bind(Visual.IsVisibleProperty, new Binding("IsGpuRuntimeDownloadable"));
            var runtimePanel = new StackPanel { Spacing = 10 };
            runtimeCard.Child = runtimePanel;

            var runtimeRow = new SettingsRow();
            Translate(runtimeRow, SettingsRow.HeaderProperty, "settings.onDeviceModels.gpuRuntime.header");
            Translate(runtimeRow, SettingsRow.DescriptionProperty, "settings.onDeviceModels.gpuRuntime.description");
            var runtimeActions = new StackPanel
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            runtimeRow.Content = runtimeActions;

            var downloadButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
            Translate(downloadButton, ContentControl.ContentProperty, "settings.onDeviceModels.gpuRuntime.download");
            downloadButton.Bind(Button.CommandProperty, new Binding("DownloadGpuRuntimeCommand"));
            downloadButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsDownloadingGpuRuntime"));
            runtimeActions.Children.Add(downloadButton);

            var runtimeSizeText = new TextBlock
            {
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            runtimeSizeText.Bind(TextBlock.TextProperty, new Binding("GpuRuntimeSize"));
            BindResource(runtimeSizeText, TextBlock.ForegroundProperty, "InkFaint");
            runtimeActions.Children.Add(runtimeSizeText);
            runtimePanel.Children.Add(runtimeRow);

            var suggestionBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
            };
            suggestionBorder.Bind(Visual.IsVisibleProperty, new Binding("IsGpuRuntimeSuggested"));
            BindResource(suggestionBorder, Border.BackgroundProperty, "AccentSoft");
            var suggestionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            suggestionBorder.Child = suggestionGrid;

            var suggestionText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(suggestionText, 0);
            Translate(suggestionText, TextBlock.TextProperty, "settings.onDeviceModels.gpuRuntime.suggestion");
            suggestionGrid.Children.Add(suggestionText);

            var notNowButton = new Button
            {
                Classes = { "btn", "btn-ghost", "btn-sm" },
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(notNowButton, 1);
            Translate(notNowButton, ContentControl.ContentProperty, "settings.onDeviceModels.gpuRuntime.notNow");
            notNowButton.Bind(Button.CommandProperty, new Binding("DismissGpuRuntimeSuggestionCommand"));
            suggestionGrid.Children.Add(notNowButton);
            runtimePanel.Children.Add(suggestionBorder);
            gpuSection.Children.Add(runtimeCard);

            var downloadingPanel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(2, 0, 0, 0),
            };
            downloadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsDownloadingGpuRuntime"));
            var downloadingText = new TextBlock { FontSize = 11.5 };
            Translate(downloadingText, TextBlock.TextProperty, "settings.onDeviceModels.gpuRuntime.downloading");
            BindResource(downloadingText, TextBlock.ForegroundProperty, "InkFaint");
            downloadingPanel.Children.Add(downloadingText);
            var downloadProgress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 6,
            };
            downloadProgress.Bind(RangeBase.ValueProperty, new Binding("GpuRuntimeProgress"));
            downloadingPanel.Children.Add(downloadProgress);
            gpuSection.Children.Add(downloadingPanel);

            var installedText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 0),
            };
            installedText.Bind(Visual.IsVisibleProperty, new Binding("IsGpuRuntimeInstalled"));
            Translate(installedText, TextBlock.TextProperty, "settings.onDeviceModels.gpuRuntime.installed");
            BindResource(installedText, TextBlock.ForegroundProperty, "InkFaint");
            gpuSection.Children.Add(installedText);

            var restartText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 0),
            };
            restartText.Bind(Visual.IsVisibleProperty, new Binding("IsGpuRestartRequired"));
            Translate(restartText, TextBlock.TextProperty, "settings.onDeviceModels.gpuRuntime.restartRequired");
            BindResource(restartText, TextBlock.ForegroundProperty, "Amber");
            gpuSection.Children.Add(restartText);

            var errorText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 0),
            };
            errorText.Bind(Visual.IsVisibleProperty, new Binding("HasGpuRuntimeError"));
            errorText.Bind(TextBlock.TextProperty, new Binding("GpuRuntimeError"));
            BindResource(errorText, TextBlock.ForegroundProperty, "Amber");
            gpuSection.Children.Add(errorText);

            var sttModelList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<WhisperModelItemViewModel>((_, _) => BuildModelRowCard(new LayoutTarget(this))),
            };
            sttModelList.Bind(ItemsControl.ItemsSourceProperty, new Binding("WhisperModels"));
            sttSection.Children.Add(sttModelList);

            // Text processing section
            var llmSection = new StackPanel { Spacing = 8 };
            body.Children.Add(llmSection);
            llmSection.Children.Add(CreateSectionHeader("IconSpark", "settings.aiModels.textProcessingModel"));

            var llmModelList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<LlmModelItemViewModel>((_, _) => BuildModelRowCard(new LayoutTarget(this), llm: true)),
            };
            llmModelList.Bind(ItemsControl.ItemsSourceProperty, new Binding("LlmModels"));
            llmSection.Children.Add(llmModelList);

            var contextPanel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 4, 0, 0),
            };
            llmSection.Children.Add(contextPanel);

            var contextLabelPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var contextLabel = new TextBlock();
            Translate(contextLabel, TextBlock.TextProperty, "settings.llm.maxContextSize");
            BindResource(contextLabel, TextBlock.ForegroundProperty, "Ink");
            contextLabelPanel.Children.Add(contextLabel);
            var contextHint = new TextBlock { Classes = { "info-hint" } };
            Translate(contextHint, ToolTip.TipProperty, "settings.llm.maxContextSize.tooltip");
            contextLabelPanel.Children.Add(contextHint);
            contextPanel.Children.Add(contextLabelPanel);

            var contextSize = new NumericUpDown
            {
                Minimum = 512m,
                Maximum = 131072m,
                Increment = 1024m,
                MinWidth = 160,
                MaxWidth = 160,
                HorizontalAlignment = HorizontalAlignment.Left,
                FormatString = "N0",
            };
            contextSize.Bind(NumericUpDown.ValueProperty, new Binding("LocalContextSize"));
            contextPanel.Children.Add(contextSize);

            var contextWarning = new TextBlock { FontSize = 11 };
            BindResource(contextWarning, TextBlock.ForegroundProperty, "InkFaint");
            Translate(contextWarning, TextBlock.TextProperty, "settings.llm.contextSizeWarning");
            contextPanel.Children.Add(contextWarning);
        }

        /// <summary>
        /// Callers may append children to the returned row, as the speech section does with its
        /// refresh button.
        /// </summary>
        private StackPanel CreateSectionHeader(string iconKey, string titleKey)
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
            };
            var icon = CreateIcon(17, "icon-heading", iconKey);
            icon.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(icon);

            var title = new TextBlock
            {
                Classes = { "serif" },
                FontSize = 17,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Translate(title, TextBlock.TextProperty, titleKey);
            header.Children.Add(title);
            return header;
        }

        /// <summary>
        /// The icon geometry is laid out on a 24x24 canvas that the Viewbox scales to the requested
        /// size; for example, size 16 gives two-thirds scale.
        /// </summary>
        private Viewbox CreateIcon(double size, string pathClass, string iconKey)
        {
            var path = new Path
            {
                Classes = { pathClass },
                Width = 24,
                Height = 24,
                Data = this.FindResource(iconKey) as Geometry,
            };
            return new Viewbox
            {
                Width = size,
                Height = size,
                Child = new Canvas
                {
                    Width = 24,
                    Height = 24,
                    Children = { path },
                },
            };
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }

        private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // The extension's result is either a binding, attached so the text can follow language
            // changes, or a plain value that is set once.
            var value = new TranslateExtension { Key = key }.ProvideValue(null!);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
