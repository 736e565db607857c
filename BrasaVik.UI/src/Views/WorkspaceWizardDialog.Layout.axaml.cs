/*
 * Builds the workspace wizard window in code: BuildLayout sets the window chrome, adds local
 * styles, and fills a two-row grid with a custom title bar and a docked body. Which step's
 * content, titles, chips and footer buttons show is driven by bindings on the DataContext, chiefly
 * IsPurposeStep, IsDomainStep, IsActivationStep, IsLastStep and IsPinned, plus commands bound by
 * path. Text goes through Translate and brushes through BindResource. One NameScope is passed
 * through the builders, so named controls can be found after BuildLayout attaches and completes
 * it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.UI.Controls.AppPicker;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Services;

namespace BrasaVik.UI.Views;

public partial class WorkspaceWizardDialog : Window
{
    /// <summary>
    /// Runs the whole build in order: window settings, then styles, then the control tree, and only
    /// then attaches and completes the shared NameScope. Every Register call made by the builders
    /// lands in that scope before Complete seals it.
    /// </summary>
    private void BuildLayout()
    {
        // Shared by CreateTitleBar, CreateFooter and CreateActivationCards, which register
        // CloseButton, TitleBarArea, SwitchToCustomButton and AppPickerView in it.
        var nameScope = new NameScope();

        Title = "Create Workspace";
        Width = 600;
        Height = 820;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The client area extends under the system title bar, and its hinted height of 38 matches
        // the fixed first grid row below. The custom title bar therefore sits where the system one
        // would be.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = 38;
        // Bound as a dynamic resource, so the window background follows the current theme's
        // ContentBackgroundBrush.
        BindResource(this, BackgroundProperty, "ContentBackgroundBrush");

        AddStyles();

        // Row 0 is the 38-pixel custom title bar and row 1 takes all remaining height for the
        // body.
        var root = new Grid { RowDefinitions = new RowDefinitions("38,*") };
        Content = root;
        root.Children.Add(CreateTitleBar(nameScope));
        root.Children.Add(CreateBody(nameScope));

        // Attaching the scope to the window makes the registered names resolvable from it;
        // Complete then marks the scope as finished.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Registers window-local styles. Class-based styles take effect wherever a Border carries the
    /// matching classes.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("wizard-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrasaVikCardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrasaVikSubtleBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1))
            }
        });

        // The selector needs both classes, so a selected card gets a 2-pixel accent border and a
        // soft accent fill. Every other setter of the plain wizard-card style is overridden by
        // this one.
        Styles.Add(new Style(x => x.OfType<Border>().Class("wizard-card").Class("selected"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoft"))
            }
        });

        // Applied by CreatePinnableCard while IsPinned is true. The card is dimmed to 35% opacity
        // and disabled, and the disabled state also blocks input to the controls inside it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("disabled-by-pin"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.35),
                new Setter(InputElement.IsEnabledProperty, false)
            }
        });

        // Adds one style per pseudo-class. While SwitchToCustomButton is hovered or pressed, its
        // template's ContentPresenter keeps a transparent background and turns Blue. The link-like
        // button therefore shows no filled hover or pressed state.
        foreach (var pseudoClass in new[] { ":pointerover", ":pressed" })
        {
            Styles.Add(new Style(x => x.OfType<Button>().Name("SwitchToCustomButton").Class(pseudoClass).Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("Blue"))
                }
            });
        }
    }

    /// <summary>
    /// Static; draws nothing from instance state. A Panel overlays the centred title text and the
    /// right-aligned close button in the same space.
    /// </summary>
    private static Border CreateTitleBar(NameScope nameScope)
    {
        // Hit testing is off, so pointer input over the title text reaches the title bar area
        // behind it rather than the text block.
        var titleText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        Translate(titleText, TextBlock.TextProperty, "wizard.title");

        var closeGlyph = new TextBlock
        {
            Text = "✕",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(closeGlyph, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var closeButton = new Button
        {
            Name = "CloseButton",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            Padding = new Thickness(14, 0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = closeGlyph
        };
        nameScope.Register("CloseButton", closeButton);
        // The command resolves against the DataContext, so closing via this button runs
        // CancelCommand, not a direct window close.
        closeButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        Translate(closeButton, ToolTip.TipProperty, "common.close");

        var titleBar = new Border
        {
            Name = "TitleBarArea",
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Panel { Children = { titleText, closeButton } }
        };
        // Placed in row 0 of the root grid built in BuildLayout.
        Grid.SetRow(titleBar, 0);
        nameScope.Register("TitleBarArea", titleBar);
        BindResource(titleBar, Border.BackgroundProperty, "NavSidebarBackgroundBrush");
        BindResource(titleBar, Border.BorderBrushProperty, "NavSidebarBorderBrush");
        return titleBar;
    }

    /// <summary>
    /// DockPanel places children in the order added. Bottom and top items are stacked inward from
    /// the edges, and the last child fills what remains.
    /// </summary>
    private Border CreateBody(NameScope nameScope)
    {
        var dock = new DockPanel();
        // Added first, so it docks at the very bottom; the trigger list added next docks just
        // above it.
        dock.Children.Add(CreateFooter(nameScope));
        dock.Children.Add(CreateTriggerList());
        dock.Children.Add(CreateProgressDots());
        dock.Children.Add(CreateSelectionSummary());
        dock.Children.Add(CreateStepTitles());
        dock.Children.Add(CreateStepSubtitles());
        // Added last with no dock set, so the step content fills the space left between the top
        // headers and the bottom footer and trigger list.
        dock.Children.Add(CreateStepContent(nameScope));

        var body = new Border { Padding = new Thickness(24, 16, 24, 20), Child = dock };
        Grid.SetRow(body, 1);
        return body;
    }

    /// <summary>
    /// Column 0 holds the switch link and column 2 the action buttons. The star column 1 between
    /// them pushes the actions to the right edge.
    /// </summary>
    private static Grid CreateFooter(NameScope nameScope)
    {
        var switchButton = new Button
        {
            Name = "SwitchToCustomButton",
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 12
        };
        nameScope.Register("SwitchToCustomButton", switchButton);
        Translate(switchButton, ContentControl.ContentProperty, "wizard.button.switchToCustom");
        switchButton.Bind(Button.CommandProperty, new Binding("SwitchToCustomCommand"));
        BindResource(switchButton, Button.ForegroundProperty, "SystemAccentColor");

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(actions, 2);
        // Visibility paths give each step its button set. Back shows only when CanGoBack is true,
        // Skip and Next show when not on the last step, and Create shows only on the last step.
        // For example, on the last step with CanGoBack true, only Back and Create are visible.
        actions.Children.Add(CreateFooterButton("wizard.button.back", "GoBackCommand", "CanGoBack", 70, "btn-ghost"));
        actions.Children.Add(CreateFooterButton("wizard.button.skip", "SkipStepCommand", "!IsLastStep", 70, "btn-ghost"));
        actions.Children.Add(CreateFooterButton("wizard.button.next", "NextStepCommand", "!IsLastStep", 70, "btn-primary"));
        actions.Children.Add(CreateFooterButton("wizard.button.create", "CreateCommand", "IsLastStep", 100, "btn-primary"));

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            Children = { switchButton, actions }
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        return footer;
    }

    /// <summary>
    /// Builds one footer button. The text is translated, the command and visibility are bound by
    /// path, and the btn, variant and btn-sm classes are applied in that order.
    /// </summary>
    private static Button CreateFooterButton(string textKey, string commandPath, string visiblePath, double minWidth, string variantClass)
    {
        var button = new Button { MinWidth = minWidth, HorizontalContentAlignment = HorizontalAlignment.Center };
        Translate(button, ContentControl.ContentProperty, textKey);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        button.Classes.Add("btn");
        button.Classes.Add(variantClass);
        button.Classes.Add("btn-sm");
        return button;
    }

    /// <summary>
    /// Lists the entries from AllSelectedTags and is hidden whenever HasSelectedTags is false. Its
    /// panel and item visuals come from CreateTriggerItemsPanel and CreateTriggerItem.
    /// </summary>
    private ItemsControl CreateTriggerList()
    {
        var list = new ItemsControl
        {
            Margin = new Thickness(0, 8, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(CreateTriggerItemsPanel),
            ItemTemplate = new FuncDataTemplate<object>((item, _) => CreateTriggerItem(item))
        };
        DockPanel.SetDock(list, Dock.Bottom);
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("AllSelectedTags"));
        list.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedTags"));
        return list;
    }

    /// <summary>
    /// Three step indicators. The first is always accent-coloured. The second and third each stack
    /// an accent dot over a LineStrong dot in one Panel and show the accent dot only when their
    /// condition holds. On the domain step, dot two is accent because IsPurposeStep is false, and
    /// dot three stays LineStrong until IsActivationStep is true.
    /// </summary>
    private static StackPanel CreateProgressDots()
    {
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 4),
            Children =
            {
                CreateDot("SystemAccentColor", null),
                new Panel { Children = { CreateDot("LineStrong", null), CreateDot("SystemAccentColor", "!IsPurposeStep") } },
                new Panel { Children = { CreateDot("LineStrong", null), CreateDot("SystemAccentColor", "IsActivationStep") } }
            }
        };
        DockPanel.SetDock(dots, Dock.Top);
        return dots;
    }

    /// <summary>
    /// A null visiblePath leaves the dot always visible; otherwise its visibility follows that
    /// binding.
    /// </summary>
    private static Ellipse CreateDot(string fillKey, string? visiblePath)
    {
        var dot = new Ellipse { Width = 8, Height = 8 };
        BindResource(dot, Shape.FillProperty, fillKey);
        if (visiblePath != null)
            dot.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return dot;
    }

    /// <summary>
    /// Summarises choices from earlier steps. The whole strip is hidden on the purpose step, when
    /// nothing has been decided yet.
    /// </summary>
    private static StackPanel CreateSelectionSummary()
    {
        var purposeChip = CreateSelectionChip("workspaces.wizard.purposeLabel", "SelectedPurposeItem");
        // Shown when SelectedPurpose is set; the text itself reads
        // SelectedPurposeItem.DisplayName.
        purposeChip.Bind(Visual.IsVisibleProperty, new Binding("SelectedPurpose") { Converter = ObjectConverters.IsNotNull });

        var domainChip = CreateSelectionChip("workspaces.wizard.domainLabel", "SelectedDomainItem");
        domainChip.Bind(Visual.IsVisibleProperty, new Binding("SelectedDomain") { Converter = ObjectConverters.IsNotNull });

        var purposeSkipped = CreateSkippedChip("workspaces.wizard.purposeSkipped");
        // Shows the skipped chip whenever SelectedPurpose is null. Because the strip only appears
        // after the purpose step, this reads as "skipped" rather than "not yet chosen".
        purposeSkipped.Bind(Visual.IsVisibleProperty, new Binding("SelectedPurpose") { Converter = ObjectConverters.IsNull });

        var domainSkipped = CreateSkippedChip("workspaces.wizard.domainSkipped");
        // Requires both the activation step and a null SelectedDomain. On the domain step itself
        // SelectedDomain may still be null, so the chip waits until the user has moved past it.
        domainSkipped.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsActivationStep"),
                new Binding("SelectedDomain") { Converter = ObjectConverters.IsNull }
            }
        });

        var summary = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 8),
            Children = { purposeChip, domainChip, purposeSkipped, domainSkipped }
        };
        DockPanel.SetDock(summary, Dock.Top);
        summary.Bind(Visual.IsVisibleProperty, new Binding("!IsPurposeStep"));
        return summary;
    }

    /// <summary>
    /// Builds a pill with a translated label and a bound value. The value path is optionPath plus
    /// ".DisplayName", so "SelectedDomainItem" reads SelectedDomainItem.DisplayName.
    /// </summary>
    private static Border CreateSelectionChip(string labelKey, string optionPath)
    {
        var label = new TextBlock { FontSize = 10, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center };
        Translate(label, TextBlock.TextProperty, labelKey);

        var value = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        value.Bind(TextBlock.TextProperty, new Binding(optionPath + ".DisplayName"));

        var chip = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3),
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { label, value } }
        };
        BindResource(chip, Border.BackgroundProperty, "AccentSoft");
        BindResource(chip, Border.BorderBrushProperty, "Accent");
        return chip;
    }

    /// <summary>
    /// Same pill shape as the selection chip, but with muted BgSunk and Line brushes and fainter
    /// text, and no bound value.
    /// </summary>
    private static Border CreateSkippedChip(string textKey)
    {
        var text = new TextBlock { FontSize = 10, Opacity = 0.4, VerticalAlignment = VerticalAlignment.Center };
        Translate(text, TextBlock.TextProperty, textKey);

        var chip = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3),
            BorderThickness = new Thickness(1),
            Child = text
        };
        BindResource(chip, Border.BackgroundProperty, "BgSunk");
        BindResource(chip, Border.BorderBrushProperty, "Line");
        return chip;
    }

    /// <summary>
    /// Stacks the three step titles in one Panel so they share a single spot. Each is bound to its
    /// own step flag. The activation title also carries a help badge whose tooltip holds the step
    /// hint.
    /// </summary>
    private static Panel CreateStepTitles()
    {
        var activationTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Translate(activationTitle, TextBlock.TextProperty, "wizard.step.activation.title");

        var infoGlyph = new TextBlock
        {
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6
        };
        Translate(infoGlyph, TextBlock.TextProperty, "workspaces.wizard.infoGlyph");

        // The badge is 18 by 18 with a corner radius of 8, giving a nearly round shape. The Help
        // cursor marks it as a tooltip target.
        var infoBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Width = 18,
            Height = 18,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Help),
            Child = infoGlyph
        };
        BindResource(infoBadge, Border.BackgroundProperty, "BgSunk");
        BindResource(infoBadge, Border.BorderBrushProperty, "Line");
        Translate(infoBadge, ToolTip.TipProperty, "wizard.step.activation.hint");

        var activationHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { activationTitle, infoBadge }
        };
        activationHeader.Bind(Visual.IsVisibleProperty, new Binding("IsActivationStep"));

        var titles = new Panel
        {
            Margin = new Thickness(0, 0, 0, 2),
            Children =
            {
                CreateStepTitle("wizard.step.purpose.title", "IsPurposeStep"),
                CreateStepTitle("wizard.step.domain.title", "IsDomainStep"),
                activationHeader
            }
        };
        DockPanel.SetDock(titles, Dock.Top);
        return titles;
    }

    private static TextBlock CreateStepTitle(string textKey, string visiblePath)
    {
        var title = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        title.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        Translate(title, TextBlock.TextProperty, textKey);
        return title;
    }

    /// <summary>
    /// Works like CreateStepTitles: three subtitles overlaid in one Panel, each shown by its step
    /// flag, with a 12-pixel gap below before the step content.
    /// </summary>
    private static Panel CreateStepSubtitles()
    {
        var subtitles = new Panel
        {
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                CreateStepSubtitle("wizard.step.purpose.subtitle", "IsPurposeStep"),
                CreateStepSubtitle("wizard.step.domain.subtitle", "IsDomainStep"),
                CreateStepSubtitle("wizard.step.activation.subtitle", "IsActivationStep")
            }
        };
        DockPanel.SetDock(subtitles, Dock.Top);
        return subtitles;
    }

    private static TextBlock CreateStepSubtitle(string textKey, string visiblePath)
    {
        var subtitle = new TextBlock { FontSize = 12, Opacity = 0.6 };
        subtitle.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        Translate(subtitle, TextBlock.TextProperty, textKey);
        return subtitle;
    }

    /// <summary>
    /// Overlays the three step bodies in one Panel, each shown by its step flag. Only the domain
    /// and activation bodies scroll.
    /// </summary>
    private Panel CreateStepContent(NameScope nameScope)
    {
        // Not wrapped in a scroller, so the purpose options must fit in the space the DockPanel
        // leaves.
        var purposeList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreatePurposeItemsPanel),
            ItemTemplate = new FuncDataTemplate<WizardOptionItem>((item, _) => CreatePurposeItem(item))
        };
        purposeList.Bind(Visual.IsVisibleProperty, new Binding("IsPurposeStep"));
        purposeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("PurposeOptions"));

        var domainList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateDomainItemsPanel),
            ItemTemplate = new FuncDataTemplate<WizardOptionItem>((item, _) => CreateDomainItem(item))
        };
        domainList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DomainOptions"));

        // Caps the domain list at 350 pixels before scrolling. The right padding of 12 keeps the
        // option cards off the vertical scroll bar.
        var domainScroller = new ScrollViewer
        {
            MaxHeight = 350,
            Padding = new Thickness(0, 0, 12, 0),
            Content = domainList
        };
        domainScroller.Bind(Visual.IsVisibleProperty, new Binding("IsDomainStep"));

        // Has no MaxHeight, so the activation cards are limited by the remaining body height and
        // scroll within it.
        var activationScroller = new ScrollViewer
        {
            Padding = new Thickness(0, 0, 12, 0),
            Content = CreateActivationCards(nameScope)
        };
        activationScroller.Bind(Visual.IsVisibleProperty, new Binding("IsActivationStep"));

        return new Panel { Children = { purposeList, domainScroller, activationScroller } };
    }

    /// <summary>
    /// Builds four cards in a vertical stack. The pin card's checkbox sets IsPinned, and the other
    /// three cards are pinnable, so checking it dims and disables the app picker, manual entry and
    /// website cards together.
    /// </summary>
    private static StackPanel CreateActivationCards(NameScope nameScope)
    {
        var pinTitle = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        Translate(pinTitle, TextBlock.TextProperty, "wizard.activation.pin");
        var pinDescription = new TextBlock { FontSize = 11, Opacity = 0.5 };
        Translate(pinDescription, TextBlock.TextProperty, "wizard.activation.pin.description");
        var pinCheckBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pinCheckBox, 1);
        pinCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsPinned"));

        var pinCard = CreateCard(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel { Spacing = 2, Children = { pinTitle, pinDescription } },
                pinCheckBox
            }
        });

        var appPicker = new AppPickerControl { Name = "AppPickerView" };
        // Registered by name so the picker can be located in the window's scope after layout.
        nameScope.Register("AppPickerView", appPicker);
        var appsCard = CreatePinnableCard(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CreateCardHeader("wizard.activation.apps", "wizard.activation.apps.hint", centerTitle: true),
                appPicker
            }
        });

        var manualInput = new TextBox();
        manualInput.Classes.Add("field");
        Translate(manualInput, TextBox.PlaceholderTextProperty, "wizard.activation.manual.placeholder");
        manualInput.Bind(TextBox.TextProperty, new Binding("ManualAppName"));
        // Placed in column 1, beside the star-width text box in column 0, so the field takes all
        // spare width.
        var manualAddButton = CreateInlineButton("wizard.activation.apps.add", "AddManualAppCommand", 1);

        var manualCard = CreatePinnableCard(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CreateCardHeader("wizard.activation.manual", "wizard.activation.manual.hint", centerTitle: false),
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { manualInput, manualAddButton } }
            }
        });

        var urlInput = new TextBox();
        urlInput.Classes.Add("field");
        Translate(urlInput, TextBox.PlaceholderTextProperty, "wizard.activation.website.placeholder");
        urlInput.Bind(TextBox.TextProperty, new Binding("WebsiteUrl"));
        var fetchButton = CreateInlineButton("wizard.activation.website.fetch", "FetchWebsiteTitleCommand", 1);
        // The fetch button is disabled while IsFetchingTitle is true, which stops a second request
        // from starting before the first finishes.
        fetchButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsFetchingTitle"));

        var fetchedTitle = new TextBlock { FontSize = 11, Opacity = 0.7 };
        fetchedTitle.Bind(TextBlock.TextProperty, new Binding("FetchedWebsiteTitle"));

        var tagLabel = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Translate(tagLabel, TextBlock.TextProperty, "wizard.activation.website.tag");

        var tagInput = new TextBox { FontSize = 12 };
        // Column 1 of the tag row: the label is Auto in column 0, the input stretches in 1, and
        // the add button is Auto in column 2.
        Grid.SetColumn(tagInput, 1);
        tagInput.Classes.Add("field");
        tagInput.Bind(TextBox.TextProperty, new Binding("WebsiteTagText"));

        var addTagButton = CreateInlineButton("wizard.activation.website.addTag", "AddWebsiteTagCommand", 2);

        var fetchResult = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                fetchedTitle,
                new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { tagLabel, tagInput, addTagButton } }
            }
        };
        // The fetched title and tag row appear only once FetchedWebsiteTitle is non-null and
        // non-empty.
        fetchResult.Bind(Visual.IsVisibleProperty, new Binding("FetchedWebsiteTitle") { Converter = StringConverters.IsNotNullOrEmpty });

        var websiteCard = CreatePinnableCard(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CreateCardHeader("wizard.activation.website", "wizard.activation.website.hint", centerTitle: false),
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { urlInput, fetchButton } },
                fetchResult
            }
        });

        return new StackPanel { Spacing = 8, Children = { pinCard, appsCard, manualCard, websiteCard } };
    }

    /// <summary>
    /// Card chrome shared by all activation cards, using the same brush keys as the wizard-card
    /// style but set directly.
    /// </summary>
    private static Border CreateCard(Control child)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            Child = child
        };
        BindResource(card, Border.BackgroundProperty, "BrasaVikCardBackgroundBrush");
        BindResource(card, Border.BorderBrushProperty, "BrasaVikSubtleBorderBrush");
        return card;
    }

    private static Border CreatePinnableCard(Control child)
    {
        var card = CreateCard(child);
        // Toggles the disabled-by-pin class from the IsPinned value, so the style from AddStyles
        // dims and disables the card while it is pinned.
        card.BindClass("disabled-by-pin", new Binding("IsPinned"), null!);
        return card;
    }

    /// <summary>
    /// Puts the title next to an empty text block with the info-hint class. The hint text lives
    /// only in that block's tooltip. centerTitle changes only the title's vertical alignment.
    /// </summary>
    private static StackPanel CreateCardHeader(string titleKey, string hintKey, bool centerTitle)
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        if (centerTitle)
            title.VerticalAlignment = VerticalAlignment.Center;
        Translate(title, TextBlock.TextProperty, titleKey);

        var hint = new TextBlock();
        hint.Classes.Add("info-hint");
        Translate(hint, ToolTip.TipProperty, hintKey);

        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Children = { title, hint } };
    }

    /// <summary>
    /// Builds a button for a Grid row: the column is set here, and the 4-pixel left margin
    /// separates it from the input beside it.
    /// </summary>
    private static Button CreateInlineButton(string textKey, string commandPath, int column)
    {
        var button = new Button { Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(button, column);
        Translate(button, ContentControl.ContentProperty, textKey);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// A dynamic resource binding resolves the key through the resource lookup, so the value
    /// updates when the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Runs the translation markup extension from code. If it yields a binding, the property is
    /// bound and can update; any other value is set once as a fixed value.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TranslateExtension { Key = key }.ProvideValue(new TranslationTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A minimal service provider for ProvideValue. It exposes the target object and property,
    /// answers only IProvideValueTarget requests with itself, and returns null for any other
    /// service type.
    /// </summary>
    private sealed class TranslationTarget(object targetObject, object targetProperty) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => targetObject;

        public object TargetProperty => targetProperty;

        public object? GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
