/*
 * Builds the custom-provider settings view in code rather than from markup: a header row with an
 * icon, a translated title, a PRO badge and an add button, then a banner shown while locked, then
 * a list of provider entries. Populate first registers view-local styles and a deferred brush. It
 * then constructs the controls and binds them to the DataContext's AddProviderCommand, IsLocked
 * and Providers. All of this sits between BeginInit and EndInit, and an empty name scope is
 * attached afterwards. Translated text and theme resources are resolved through markup extensions
 * that share the caller's service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings
{
    public partial class ByokProviderSettingsView : UserControl
    {
        /// <summary>
        /// The same service provider is used for the local helpers and for each provider entry the
        /// item template builds.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, ByokProviderSettingsView view)
        {
            // Returns a binding that follows the resource key, so a theme change updates every
            // setter and property using it without rebuilding the tree.
            BindingBase Dynamic(string key) => new DynamicResourceExtension(key).ProvideValue(serviceProvider);

            // TranslateExtension may return either a binding or a plain value. A binding is
            // attached so the text can follow changes. Anything else is set once.
            void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var value = new TranslateExtension { Key = key }.ProvideValue(serviceProvider);
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            // Defers initialization notifications until the whole tree, styles and content are in
            // place; EndInit below must run after everything is built.
            view.BeginInit();

            ((ResourceDictionary)view.Resources).AddDeferred("AmberSoftBrush", _ => view.CreateAmberTintBrush());

            // Styles live in the view's own Styles collection, so the pro-badge, field-label,
            // row-action and test-result classes only match controls inside this view.
            var proBadgeStyle = new Style(x => x.OfType<Border>().Class("pro-badge"));
            proBadgeStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, Dynamic("RPill")));
            proBadgeStyle.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(7, 2, 7, 2)));
            proBadgeStyle.Setters.Add(new Setter(Border.BackgroundProperty, Dynamic("AccentSoft")));
            proBadgeStyle.Setters.Add(new Setter(Border.BorderBrushProperty, Dynamic("AccentLine")));
            proBadgeStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            proBadgeStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            view.Styles.Add(proBadgeStyle);

            // Child() matches only a TextBlock that is the badge's direct child, which here is the
            // "PRO" label.
            var proBadgeTextStyle = new Style(x => x.OfType<Border>().Class("pro-badge").Child().OfType<TextBlock>());
            proBadgeTextStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Dynamic("MonoFont")));
            proBadgeTextStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 9d));
            proBadgeTextStyle.Setters.Add(new Setter(TextBlock.LetterSpacingProperty, 0.6));
            proBadgeTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("Ink")));
            view.Styles.Add(proBadgeTextStyle);

            var fieldLabelStyle = new Style(x => x.OfType<TextBlock>().Class("field-label"));
            fieldLabelStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Dynamic("MonoFont")));
            fieldLabelStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 10.5));
            fieldLabelStyle.Setters.Add(new Setter(TextBlock.LetterSpacingProperty, 0.84));
            fieldLabelStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("InkFaint")));
            view.Styles.Add(fieldLabelStyle);

            // A button needs both btn-icon and row-action to be fixed at 30 by 30.
            var rowActionStyle = new Style(x => x.OfType<Button>().Class("btn-icon").Class("row-action"));
            rowActionStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 30d));
            rowActionStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 30d));
            view.Styles.Add(rowActionStyle);

            // Descendant() matches icon paths at any depth inside a btn-icon button, sizing each
            // to 16 by 16.
            var iconButtonIconStyle = new Style(x => x.OfType<Button>().Class("btn-icon").Descendant().OfType<Path>().Class("icon"));
            iconButtonIconStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 16d));
            iconButtonIconStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 16d));
            view.Styles.Add(iconButtonIconStyle);

            var testResultStyle = new Style(x => x.OfType<TextBlock>().Class("test-result"));
            testResultStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("Red")));
            view.Styles.Add(testResultStyle);

            // The rule requiring both classes is added after the plain test-result rule. A
            // TextBlock carrying both classes therefore ends up Green rather than Red.
            var testResultSuccessStyle = new Style(x => x.OfType<TextBlock>().Class("test-result").Class("success"));
            testResultSuccessStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("Green")));
            view.Styles.Add(testResultSuccessStyle);

            // The geometry is looked up once while the tree is built. If there is no application
            // or no IconCloud resource, Data stays unset and the icon draws nothing.
            var headingIcon = new Path { Width = 24, Height = 24 };
            headingIcon.Classes.Add("icon-heading");
            if (Application.Current?.TryFindResource("IconCloud", out var iconCloud) == true)
                headingIcon.Data = iconCloud as Geometry;

            var headingTitle = new TextBlock { FontSize = 17, VerticalAlignment = VerticalAlignment.Center };
            SetTranslated(headingTitle, TextBlock.TextProperty, "settings.provider.customProviders");
            headingTitle.Classes.Add("serif");

            // The Help cursor marks the badge as something to hover for its translated tooltip.
            var proBadge = new Border
            {
                Cursor = new Cursor(StandardCursorType.Help),
                Child = new TextBlock { Text = "PRO" },
            };
            proBadge.Classes.Add("pro-badge");
            SetTranslated(proBadge, ToolTip.TipProperty, "settings.byok.customProvidersProTooltip");

            var headingPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(headingPanel, 0);
            // The Viewbox scales the 24 by 24 canvas down to 17 by 17, a factor of about 0.71, so
            // the icon lines up with the 17-point title.
            headingPanel.Children.Add(new Viewbox
            {
                Width = 17,
                Height = 17,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Canvas { Width = 24, Height = 24, Children = { headingIcon } },
            });
            headingPanel.Children.Add(headingTitle);
            headingPanel.Children.Add(proBadge);

            var addButton = new Button();
            Grid.SetColumn(addButton, 1);
            SetTranslated(addButton, ContentControl.ContentProperty, "settings.provider.addProvider");
            // The binding path resolves against the view's DataContext, like IsLocked and
            // Providers below.
            addButton.Bind(Button.CommandProperty, new Binding("AddProviderCommand"));
            addButton.Classes.Add("btn");
            addButton.Classes.Add("btn-primary");
            addButton.Classes.Add("btn-sm");
            // The "!" negates IsLocked, so the button is disabled exactly when the banner below is
            // visible.
            addButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsLocked"));
            SetTranslated(addButton, ToolTip.TipProperty, "settings.byok.addProviderProTooltip");

            // "*,Auto" gives the heading all remaining width and keeps the add button at its
            // content width on the right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(headingPanel);
            header.Children.Add(addButton);

            var bannerText = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            SetTranslated(bannerText, TextBlock.TextProperty, "settings.byok.proRequiredBanner");
            bannerText.Bind(TextBlock.ForegroundProperty, Dynamic("Ink"));

            var proBanner = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                Padding = new Thickness(13, 10, 13, 10),
                Child = bannerText,
            };
            // The banner is shown only while IsLocked is true.
            proBanner.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            // AmberSoftBrush is the deferred entry added to the view's resources, so
            // CreateAmberTintBrush first runs when this lookup needs it.
            proBanner.Bind(Border.BackgroundProperty, Dynamic("AmberSoftBrush"));
            proBanner.Bind(Border.BorderBrushProperty, Dynamic("Amber"));
            proBanner.Bind(Border.CornerRadiusProperty, Dynamic("RField"));

            // The template ignores both arguments and builds a fresh entry for each item. Each
            // entry gets its data from the item set as its DataContext by the ItemsControl.
            var providerList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<CustomProviderItemViewModel>((_, _) => (Control)ProviderTemplates.BuildProviderEntry(serviceProvider)),
            };
            providerList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Providers"));

            var content = new StackPanel { Spacing = 12, Margin = new Thickness(22, 20, 22, 18) };
            content.Children.Add(header);
            content.Children.Add(proBanner);
            content.Children.Add(providerList);

            // Wrapping the stack in a ScrollViewer lets a long provider list scroll instead of
            // being clipped.
            view.Content = new ScrollViewer { Content = content };

            view.EndInit();

            // No names are registered before Complete, so the completed scope contains no named
            // controls.
            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }
    }
}
