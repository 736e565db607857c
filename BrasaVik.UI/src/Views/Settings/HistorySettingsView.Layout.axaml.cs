/*
 * Builds the whole history settings page in code. PopulateLayout first adds the view's styles,
 * then builds a root Grid. The Grid holds a scrolling page with a title and count, filter chips, a
 * search field, empty-state messages, the entry list and a pager. Later children of the Grid
 * overlay that page: a dimming layer, a detail drawer and a transcript viewer panel. Almost every
 * control binds by path to the view's inherited DataContext, so that object must expose each named
 * property and command.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using BrasaVik.Core.ViewModels.Settings;
using BrasaVik.Platform.Windows;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views.Recording;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings;

public partial class HistorySettingsView : UserControl
{
    /// <summary>
    /// Builds the entire visual tree in code and hands it to the view. Each Binding path here
    /// resolves against the view's inherited DataContext. Styles are added before any control is
    /// created, so every element matches them as soon as it joins the tree.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, HistorySettingsView view)
    {
        AddStyles(view);

        // The name scope is filled as named elements are created and is attached to the view only
        // at the end, once every registration has been made.
        var nameScope = new NameScope();

        var root = new Grid();
        // BindResource follows the "Bg" resource, so the background changes if that resource is
        // replaced later, not just at build time.
        BindResource(root, Panel.BackgroundProperty, "Bg");
        // The root Grid gives every child the same cell. Children added later draw above earlier
        // ones, which is how the overlay, drawer and viewer cover the scrolling page.
        view.Content = root;

        // Setting Name on the element is what lets name-based lookups find it. Registering it in
        // the scope as well makes it findable through the view's name scope.
        var scrollViewer = new ScrollViewer { Name = "HistoryScrollViewer" };
        nameScope.Register("HistoryScrollViewer", scrollViewer);
        root.Children.Add(scrollViewer);

        var page = new StackPanel { Spacing = 6, Margin = new Thickness(24, 20, 24, 20) };
        scrollViewer.Content = page;

        // Title with the entry count beside it
        var title = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
        title.Classes.Add("h1");
        var titleRun = new Run();
        // SetTranslation binds the Run's text when the translation arrives as a binding, so the
        // title can follow a language change.
        SetTranslation(titleRun, Run.TextProperty, "settings.history.title", serviceProvider);
        title.Inlines!.Add(titleRun);
        // Space inlines separate the translated title from the smaller count Run that follows.
        title.Inlines.Add(" ");
        title.Inlines.Add(new Run(" "));
        title.Inlines.Add(" ");
        var countRun = new Run { FontSize = 13 };
        // The count comes already formatted from the DataContext's TotalCountDisplay. This view
        // only changes its font, size and colour.
        countRun.Bind(Run.TextProperty, new Binding("TotalCountDisplay"));
        BindResource(countRun, TextElement.FontFamilyProperty, "MonoFont");
        BindResource(countRun, TextElement.ForegroundProperty, "InkFaint");
        title.Inlines.Add(countRun);
        page.Children.Add(title);

        var localOnlyChip = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12)
        };
        localOnlyChip.Classes.Add("chip");
        // The tooltip is translated separately from the chip text, using its own key.
        SetTranslation(localOnlyChip, ToolTip.TipProperty, "settings.history.localOnly.tooltip", serviceProvider);
        var localOnlyText = new TextBlock();
        SetTranslation(localOnlyText, TextBlock.TextProperty, "settings.history.localOnly", serviceProvider);
        BindResource(localOnlyText, TextBlock.ForegroundProperty, "InkMute");
        localOnlyChip.Child = localOnlyText;
        page.Children.Add(localOnlyChip);

        // Filters
        var filterRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 10)
        };
        page.Children.Add(filterRow);

        var showLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetTranslation(showLabel, TextBlock.TextProperty, "settings.history.show", serviceProvider);
        showLabel.Classes.Add("mono-label");
        filterRow.Children.Add(showLabel);

        // Each chip's IsChecked is bound two-way to the given DataContext property, so clicking a
        // chip writes the filter flag back. Three chips give three independent flags, not a single
        // choice.
        filterRow.Children.Add(CreateFilterChip("ShowDictation", "settings.history.filter.dictation", serviceProvider));
        filterRow.Children.Add(CreateFilterChip("ShowLiveMeetings", "settings.history.filter.liveMeetings", serviceProvider));
        filterRow.Children.Add(CreateFilterChip("ShowFileImports", "settings.history.filter.fileImports", serviceProvider));

        var transcribeButton = new Button { Margin = new Thickness(8, 0, 0, 0) };
        transcribeButton.Classes.Add("btn");
        transcribeButton.Classes.Add("btn-ghost");
        transcribeButton.Classes.Add("btn-sm");
        SetTranslation(transcribeButton, ContentControl.ContentProperty, "recording.transcribe.button", serviceProvider);
        // The transcribe button sits in the filter row but runs its own command. It does not
        // change any filter.
        transcribeButton.Bind(Button.CommandProperty, new Binding("TranscribeFileCommand"));
        filterRow.Children.Add(transcribeButton);

        // Search
        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 14)
        };
        page.Children.Add(searchRow);

        // The text box and the icon share this inner Grid cell, so the icon is layered over the
        // left edge of the text box.
        var searchField = new Grid();
        searchRow.Children.Add(searchField);

        // A left padding of 40 keeps typed text clear of the icon. The icon sits at 13 and is 17
        // wide, so it ends at 30, leaving a 10-unit gap before the text.
        var searchBox = new TextBox { Padding = new Thickness(40, 11, 13, 11) };
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        SetTranslation(searchBox, TextBox.PlaceholderTextProperty, "settings.history.searchPlaceholder", serviceProvider);
        searchBox.Classes.Add("field");
        searchField.Children.Add(searchBox);

        var searchIcon = CreateIcon("IconSearch", 17);
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        searchIcon.Margin = new Thickness(13, 0, 0, 0);
        // The icon is not hit-testable, so clicks on it reach the text box underneath and place
        // the caret.
        searchIcon.IsHitTestVisible = false;
        searchField.Children.Add(searchIcon);

        var clearSearchButton = new Button { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(clearSearchButton, 1);
        clearSearchButton.Classes.Add("btn-icon");
        clearSearchButton.Bind(Button.CommandProperty, new Binding("ClearSearchCommand"));
        // Visibility is bound to the search text length, which converts to a boolean. A length of
        // 0 hides the button, and any nonzero length shows it.
        clearSearchButton.Bind(Visual.IsVisibleProperty, new Binding("SearchText.Length"));
        SetTranslation(clearSearchButton, ToolTip.TipProperty, "settings.historyView.clearSearch.tooltip", serviceProvider);
        clearSearchButton.Content = CreateIcon("IconClose", 16);
        searchRow.Children.Add(clearSearchButton);

        // Empty state
        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 48, 0, 0),
            Spacing = 8
        };
        // The empty-state panel appears only when the DataContext reports IsEmpty. Inside it, the
        // search length decides which message shows.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        page.Children.Add(emptyState);

        var emptyTitle = new TextBlock { FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center };
        SetTranslation(emptyTitle, TextBlock.TextProperty, "settings.history.emptyTitle", serviceProvider);
        emptyTitle.Classes.Add("serif");
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "InkMute");
        // The "!" operator negates the length as a boolean, so the title shows only when the
        // search is blank. Example: an empty search with no entries shows the title and
        // description, and no "no results" line.
        emptyTitle.Bind(Visual.IsVisibleProperty, new Binding("!SearchText.Length"));
        emptyState.Children.Add(emptyTitle);

        var emptyDescription = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        SetTranslation(emptyDescription, TextBlock.TextProperty, "settings.history.emptyDescription", serviceProvider);
        BindResource(emptyDescription, TextBlock.ForegroundProperty, "InkFaint");
        emptyDescription.Bind(Visual.IsVisibleProperty, new Binding("!SearchText.Length"));
        emptyState.Children.Add(emptyDescription);

        var noResults = new TextBlock
        {
            Margin = new Thickness(0, 20, 0, 20),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        SetTranslation(noResults, TextBlock.TextProperty, "settings.history.noResults", serviceProvider);
        // This is the inverse of the two lines above: once any search text exists, an empty list
        // reads as "no results" and not as an empty history. Exactly one of the two messages
        // shows.
        noResults.Bind(Visual.IsVisibleProperty, new Binding("SearchText.Length"));
        BindResource(noResults, TextBlock.ForegroundProperty, "InkMute");
        emptyState.Children.Add(noResults);

        // History entries
        var items = new ItemsControl();
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("MergedItems"));
        // The list and the empty state bind to the same IsEmpty flag with opposite senses, so only
        // one of them is visible at a time.
        items.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));
        // Templates are chosen by item type, so MergedItems can mix transaction records and
        // recording history items. Each type gets its own card builder.
        items.DataTemplates.Add(new FuncDataTemplate<TransactionRecordViewModel>(
            (_, _) => view.BuildHistoryItemCard(serviceProvider)));
        items.DataTemplates.Add(new FuncDataTemplate<RecordingHistoryItemViewModel>(
            (_, _) => view.BuildHistoryEntryCard()));
        page.Children.Add(items);

        // Paging
        var pager = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
            Margin = new Thickness(0, 8, 0, 16)
        };
        // The pager hides together with the list, so an empty history shows no page controls.
        pager.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));
        page.Children.Add(pager);

        var previousButton = new Button();
        previousButton.Classes.Add("btn-icon");
        previousButton.Bind(Button.CommandProperty, new Binding("GoToPreviousPageCommand"));
        // Each arrow's enabled state comes from its own HasPreviousPage or HasNextPage flag. The
        // button's command is bound separately.
        previousButton.Bind(InputElement.IsEnabledProperty, new Binding("HasPreviousPage"));
        SetTranslation(previousButton, ToolTip.TipProperty, "settings.historyView.previousPage.tooltip", serviceProvider);
        previousButton.Content = CreateIcon("IconChevL", 16);
        pager.Children.Add(previousButton);

        var pageLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        // The page text is shown exactly as PageDisplay provides it. This view does no page
        // arithmetic.
        pageLabel.Bind(TextBlock.TextProperty, new Binding("PageDisplay"));
        pageLabel.Classes.Add("mono");
        BindResource(pageLabel, TextBlock.ForegroundProperty, "InkMute");
        pager.Children.Add(pageLabel);

        var nextButton = new Button();
        nextButton.Classes.Add("btn-icon");
        nextButton.Bind(Button.CommandProperty, new Binding("GoToNextPageCommand"));
        nextButton.Bind(InputElement.IsEnabledProperty, new Binding("HasNextPage"));
        SetTranslation(nextButton, ToolTip.TipProperty, "settings.historyView.nextPage.tooltip", serviceProvider);
        nextButton.Content = CreateIcon("IconChevR", 16);
        pager.Children.Add(nextButton);

        // Detail drawer
        var dimmingOverlay = new Border
        {
            Name = "DimmingOverlay",
            Background = new ImmutableSolidColorBrush(0x40000000u)
        };
        nameScope.Register("DimmingOverlay", dimmingOverlay);
        dimmingOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsDrawerOpen"));
        // Hit testing follows the drawer state as well as visibility. When the drawer is closed,
        // the overlay cannot catch clicks meant for the list below.
        dimmingOverlay.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsDrawerOpen"));
        // Added after the scroll viewer, so the overlay covers the page. The drawer and viewer
        // added next draw above it.
        root.Children.Add(dimmingOverlay);

        // Right alignment lets the drawer take its own width against the right edge instead of
        // stretching across the Grid.
        var drawerPanel = new Border { Name = "DrawerPanel", HorizontalAlignment = HorizontalAlignment.Right };
        nameScope.Register("DrawerPanel", drawerPanel);
        drawerPanel.Bind(Visual.IsVisibleProperty, new Binding("IsDrawerOpen"));
        var drawer = new HistoryDetailDrawer();
        // A Binding with no path passes the current DataContext itself, so the drawer shares the
        // page's DataContext instead of a child object.
        drawer.Bind(StyledElement.DataContextProperty, new Binding());
        drawerPanel.Child = drawer;
        root.Children.Add(drawerPanel);

        // Transcript viewer
        var viewerPanel = new Border
        {
            Name = "ViewerPanel",
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 520,
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        nameScope.Register("ViewerPanel", viewerPanel);
        BindResource(viewerPanel, Border.BackgroundProperty, "BgElev");
        BindResource(viewerPanel, Border.BorderBrushProperty, "Line");
        // IsNotNull turns the selected object into visibility. Clearing SelectedViewer to null
        // hides the panel.
        viewerPanel.Bind(Visual.IsVisibleProperty, new Binding("SelectedViewer") { Converter = ObjectConverters.IsNotNull });
        root.Children.Add(viewerPanel);

        var viewerDock = new DockPanel { Margin = new Thickness(12) };
        viewerPanel.Child = viewerDock;

        var closeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        // Docked at the top, the close button stays above the transcript. The last DockPanel
        // child, the viewer, fills the rest of the space.
        DockPanel.SetDock(closeButton, Dock.Top);
        closeButton.Classes.Add("btn");
        closeButton.Classes.Add("btn-ghost");
        closeButton.Classes.Add("btn-sm");
        SetTranslation(closeButton, ContentControl.ContentProperty, "common.close", serviceProvider);
        closeButton.Bind(Button.CommandProperty, new Binding("CloseViewerCommand"));
        viewerDock.Children.Add(closeButton);

        var transcriptViewer = new TranscriptViewerView();
        // The transcript viewer gets SelectedViewer as its DataContext, so its own bindings
        // resolve against the selected item, not against the page.
        transcriptViewer.Bind(StyledElement.DataContextProperty, new Binding("SelectedViewer"));
        viewerDock.Children.Add(transcriptViewer);

        // The scope is attached to the view and then completed. Completing it ends registration,
        // so every named element must be registered before this point.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds every style this view's controls rely on, all scoped to the view. Later styles in the
    /// collection win over earlier ones when both match, so the order here sets precedence.
    /// </summary>
    private static void AddStyles(HistorySettingsView view)
    {
        // Matches the drawer by its Name property. Over 300 ms with cubic ease-out, the drawer
        // moves from 340 units to the right, fully transparent, to its resting place, fully
        // opaque.
        view.Styles.Add(new Style(x => x.OfType<Border>().Name("DrawerPanel"))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(300),
                    Easing = new CubicEaseOut(),
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0d),
                            Setters =
                            {
                                new Setter(TranslateTransform.XProperty, 340d),
                                new Setter(Visual.OpacityProperty, 0d)
                            }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters =
                            {
                                new Setter(TranslateTransform.XProperty, 0d),
                                new Setter(Visual.OpacityProperty, 1d)
                            }
                        }
                    }
                }
            }
        });

        // The overlay fades from transparent to opaque over 200 ms, a shorter fade than the
        // drawer's 300 ms slide.
        view.Styles.Add(new Style(x => x.OfType<Border>().Name("DimmingOverlay"))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = new CubicEaseOut(),
                    Children =
                    {
                        new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                        new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
                    }
                }
            }
        });

        // Base look of a filter chip: a sunken pill with a thin line border, medium 12.5 text in
        // the muted ink colour, and a hand cursor. Colours are dynamic resources, so they follow
        // resource changes.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("BgSunk")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Line")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("RPill")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 6, 11, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(TemplatedControl.ForegroundProperty, Resource("InkMute")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // This selector reaches into the ToggleButton's template, to the ContentPresenter named
        // PART_ContentPresenter. The chip's background is then set on the element that draws it,
        // not only on the control.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("BgSunk"))
            }
        });

        // On hover, an unchecked chip keeps its sunken background but gets the full ink colour and
        // a stronger border on the presenter.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("BgSunk")),
                new Setter(TextElement.ForegroundProperty, Resource("Ink")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("LineStrong"))
            }
        });

        // A checked chip switches to full ink and the accent border at the control level. The
        // template rule below sets the matching presenter brushes.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ink")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("AccentLine"))
            }
        });

        // For a checked chip, the presenter gets the soft accent fill and accent border. This rule
        // comes after the hover rule, so a checked chip under the pointer keeps the accent fill.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip").Class(":checked")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("AccentSoft")),
                new Setter(TextElement.ForegroundProperty, Resource("Ink")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("AccentLine"))
            }
        });

        // Checked and hovered together only restates the accent fill and ink. It leaves the border
        // brush to the earlier checked rule.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip").Class(":checked").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("AccentSoft")),
                new Setter(TextElement.ForegroundProperty, Resource("Ink"))
            }
        });

        // The accent dot inside a chip is hidden by default.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip")
            .Descendant().OfType<Ellipse>().Class("chip-dot"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false)
            }
        });

        // The dot shows only while the chip is checked, so it marks an active filter. The dot
        // comes from CreateFilterChip, and these two rules control its visibility.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("filter-chip").Class(":checked")
            .Descendant().OfType<Ellipse>().Class("chip-dot"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true)
            }
        });

        // Cards animate border brush changes over 150 ms, so the hover border below fades in
        // instead of snapping.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("history-card"))
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = Border.BorderBrushProperty,
                        Duration = TimeSpan.FromMilliseconds(150)
                    }
                })
            }
        });

        // A hovered card gets the stronger line colour. The transition above applies it over 150
        // ms.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("history-card").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("LineStrong"))
            }
        });

        // Info icons start nearly faded at 0.4 opacity, on a transparent, borderless background
        // with small padding.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("info-icon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Visual.OpacityProperty, 0.4)
            }
        });

        view.Styles.Add(new Style(x => x.OfType<Button>().Class("info-icon")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        // Hovering anywhere on a card raises its info icon to 0.7 opacity.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("history-card").Class(":pointerover")
            .Descendant().OfType<Button>().Class("info-icon"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.7)
            }
        });

        // Hovering the icon itself raises it to 1. This rule is added after the card rule, so the
        // icon's own hover wins over 0.7.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("info-icon").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d)
            }
        });

        // A card button is stripped to a transparent, unpadded, stretched shell. The card inside
        // it supplies all the visible framing.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("history-card-button"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });

        // The template presenter is made transparent as well, so the button paints nothing behind
        // the card in any state.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("history-card-button")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        // Hover on the button is forwarded to any history-card Border inside it. The card's border
        // then strengthens even when the pointer is over the button's padding or content and not
        // the card itself.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("history-card-button").Class(":pointerover")
            .Descendant().OfType<Border>().Class("history-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("LineStrong"))
            }
        });

        // Fixed 44×44 rounded tile look for any Border with the media-tile class.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("media-tile"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(Border.BackgroundProperty, Resource("BgSunk")),
                new Setter(Border.BorderBrushProperty, Resource("Line")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12))
            }
        });

        // A 34×34 accent pill look for any Border with the play-affordance class. Its corner
        // radius comes from the RPill resource.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("play-affordance"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 34d),
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(Border.BackgroundProperty, Resource("AccentSoft")),
                new Setter(Border.BorderBrushProperty, Resource("AccentLine")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("RPill"))
            }
        });
    }

    /// <summary>
    /// Creates a filter chip whose checked state is bound two-way to isCheckedPath, so toggling it
    /// updates that DataContext property. Its content is an accent dot followed by the translated
    /// label. The dot's visibility is left to the filter-chip styles.
    /// </summary>
    private static ToggleButton CreateFilterChip(string isCheckedPath, string labelKey, IServiceProvider serviceProvider)
    {
        var chip = new ToggleButton();
        chip.Classes.Add("filter-chip");
        chip.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath) { Mode = BindingMode.TwoWay });

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        chip.Content = content;

        var dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        dot.Classes.Add("chip-dot");
        // The dot's fill follows the Accent resource. It stays hidden until the checked style
        // makes it visible.
        BindResource(dot, Shape.FillProperty, "Accent");
        content.Children.Add(dot);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetTranslation(label, TextBlock.TextProperty, labelKey, serviceProvider);
        content.Children.Add(label);

        return chip;
    }

    /// <summary>
    /// Wraps a geometry resource in a square Path of the given size. If the key is missing or is
    /// not a Geometry, Data is null and the icon draws nothing.
    /// </summary>
    private static Path CreateIcon(string resourceKey, double size)
    {
        var icon = new Path { Width = size, Height = size, Data = FindGeometry(resourceKey) };
        icon.Classes.Add("icon");
        return icon;
    }

    /// <summary>
    /// Looks the key up once in the application resources and does not track later changes. It
    /// returns null when there is no current Application, the key is not found, or the value is not
    /// a Geometry.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value as Geometry : null;

    /// <summary>
    /// A DynamicResourceExtension used as a style setter value keeps the setter tied to the
    /// resource key instead of a fixed brush.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// Binds the property to an observable of the resource, looked up from the target. The property
    /// updates whenever that resource changes.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Resolves a translation key through TranslateExtension with the caller's service provider. If
    /// the result is a binding, it is bound so the text can follow later changes. Any other result
    /// is set once as a fixed value.
    /// </summary>
    private static void SetTranslation(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new TranslateExtension { Key = key }.ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
