/*
 * Builds this settings view's whole visual tree in code. BuildLayout is the entry point: it
 * registers deferred arrow resources, adds view-local styles, and stacks the title, notices, a
 * collapsible explanation card and the entries card. Nearly every control is tied to the
 * DataContext by binding paths such as IsBulkEditMode, Entries and CharCount, so the view model
 * drives what is visible and the view keeps no state of its own. Text comes from SetTranslated and
 * colours from BindResource. One NameScope runs through the entries builders, which register named
 * messages in it before BuildLayout attaches and completes it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BrasaVik.Core.ViewModels;
using BrasaVik.UI.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings;

public partial class GlobalVocabularySettingsView : UserControl
{
    private void BuildLayout(IServiceProvider services)
    {
        // Created first so CreateTable can register its named messages while the tree is built;
        // attaching and completing it is left until every child exists.
        var nameScope = new NameScope();

        // AddDeferred stores a factory per key, so each arrow resource is built only when
        // something first looks that key up, not while the layout is being built.
        var resources = (ResourceDictionary)Resources;
        resources.AddDeferred("VocabArrowUp", _ => CreateVocabArrowUp());
        resources.AddDeferred("VocabArrowDown", _ => CreateVocabArrowDown());
        resources.AddDeferred("VocabArrowTop", _ => CreateVocabArrowTop());
        resources.AddDeferred("VocabArrowBottom", _ => CreateVocabArrowBottom());

        // The styles are added before any child is created, so the accordion and row-icon classes
        // used below already have matching styles.
        AddViewStyles();

        // A DockPanel fills its remaining space with its last child, so the title docked at the
        // top stays fixed and the ScrollViewer added after it takes the rest of the height.
        var root = new DockPanel { MaxWidth = 720, Margin = new Thickness(16) };
        Content = root;

        var title = new TextBlock { Margin = new Thickness(0, 0, 0, 18) };
        DockPanel.SetDock(title, Dock.Top);
        SetTranslated(title, TextBlock.TextProperty, "settings.vocabulary.title", services);
        title.Classes.Add("h1");
        root.Children.Add(title);

        var scroll = new ScrollViewer { Padding = new Thickness(0, 0, 12, 0) };
        root.Children.Add(scroll);

        var sections = new StackPanel { Spacing = 12 };
        scroll.Content = sections;

        // Children of this StackPanel render top to bottom in the order they are added. Each
        // notice hides itself through its own visibility binding, so a hidden one takes no space.
        sections.Children.Add(CreateGlobalOffWarning(services));

        // CreateNotice gives only the bordered frame; its visibility follows the view model's
        // SaveFailed value, and its message is set as the child on the next line.
        var saveFailed = CreateNotice("SaveFailed", "Red", new Thickness(14, 12, 14, 12));
        saveFailed.Child = CreateNoticeText("settings.personal.saveFailed", "Red", services);
        sections.Children.Add(saveFailed);

        var syncRefused = CreateNotice("SyncRefusedSecret", "Amber", new Thickness(14, 12, 14, 12));
        syncRefused.Child = CreateNoticeText("settings.personal.syncRefusedSecret", "Amber", services);
        sections.Children.Add(syncRefused);

        sections.Children.Add(CreateHowItWorksCard(services));
        sections.Children.Add(CreateEntriesCard(services, nameScope));

        // Attaching the scope to this control makes names registered in it findable from here.
        // Complete marks the scope finished, so every Register call has to run before this point.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddViewStyles()
    {
        // Makes the accordion header a flat, full-width hit area. Rounding only the top corners
        // (18, 18, 0, 0) matches the top edge of the card, which clips its contents.
        Styles.Add(new Style(x => x.OfType<Button>().Class("accordion-head"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 12, 14, 12)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(18, 18, 0, 0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // The theme draws the button's background on the template's PART_ContentPresenter, not on
        // the Button itself, so setting Background on the Button alone would leave the theme's
        // fill. These template selectors override it for the rest and hover states.
        Styles.Add(new Style(x => x.OfType<Button>().Class("accordion-head").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("accordion-head").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BgSunk")) }
        });
        // Any Border that carries the vocab-inactive class is drawn at 40% opacity.
        Styles.Add(new Style(x => x.OfType<Border>().Class("vocab-inactive"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.4) }
        });
        // Fixed 26×26 bordered icon buttons. Their colours come from the Line and InkMute
        // resources, so they follow theme changes.
        Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Line")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InkMute")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BgSunk")) }
        });
        // Shrinks icon paths inside row-icon buttons to 13×13 with a thinner stroke. The :disabled
        // rule further down dims only the icon to 35%, and the button border stays as it is.
        Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon").Descendant().OfType<Path>().Class("icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 13d),
                new Setter(Layoutable.HeightProperty, 13d),
                new Setter(Shape.StrokeThicknessProperty, 1.3),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon").Class(":disabled").Descendant().OfType<Path>().Class("icon"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.35) }
        });
    }

    /// <summary>
    /// Shown while IsGlobalLayerOff is true. The star column lets the message wrap, and the Auto
    /// column keeps the button at its natural width on the right.
    /// </summary>
    private static Border CreateGlobalOffWarning(IServiceProvider services)
    {
        var warning = CreateNotice("IsGlobalLayerOff", "Amber", new Thickness(14, 12, 14, 12));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        warning.Child = grid;

        var text = CreateNoticeText("settings.vocabulary.globalOffWarning", "Ink", services);
        Grid.SetColumn(text, 0);
        grid.Children.Add(text);

        var goToPersonal = CreateButton("settings.vocabulary.goToPersonal", services, "btn", "btn-ghost", "btn-sm");
        Grid.SetColumn(goToPersonal, 1);
        // The command is looked up on the DataContext, so pressing the button runs whatever
        // GoToPersonalConfigCommand the view model exposes.
        goToPersonal.Bind(Button.CommandProperty, new Binding("GoToPersonalConfigCommand"));
        goToPersonal.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(goToPersonal);

        return warning;
    }

    /// <summary>
    /// The header button toggles the section through OnToggleHowItWorks. The chevrons and the
    /// details grid only react to IsHowItWorksExpanded, so that value decides the expanded state.
    /// </summary>
    private Border CreateHowItWorksCard(IServiceProvider services)
    {
        // ClipToBounds keeps the header's hover fill inside the card's rounded outline.
        var card = new Border { HorizontalAlignment = HorizontalAlignment.Stretch, ClipToBounds = true };
        card.Classes.Add("card-v2");

        var content = new StackPanel();
        card.Child = content;

        var head = new Button();
        head.Classes.Add("accordion-head");
        head.Click += OnToggleHowItWorks;
        content.Children.Add(head);

        var headGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        head.Content = headGrid;

        // No stroke key is passed, so no stroke resource is bound on this icon here.
        var fileIcon = CreateIcon(17, "IconFile", null, services);
        fileIcon.VerticalAlignment = VerticalAlignment.Center;
        headGrid.Children.Add(fileIcon);

        var headText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(headText, 1);
        headText.Classes.Add("v2-section");
        SetTranslated(headText, TextBlock.TextProperty, "settings.vocabulary.howItWorks", services);
        headGrid.Children.Add(headText);

        // Both chevrons sit on top of each other in one Panel. They are bound to the same value
        // and its negation, so exactly one is visible at a time.
        var chevrons = new Panel();
        Grid.SetColumn(chevrons, 2);
        headGrid.Children.Add(chevrons);

        var chevronDown = CreateIcon(16, "IconChevD", "InkMute", services);
        chevronDown.Bind(Visual.IsVisibleProperty, new Binding("IsHowItWorksExpanded"));
        chevrons.Children.Add(chevronDown);

        var chevronRight = CreateIcon(16, "IconChevR", "InkMute", services);
        chevronRight.Bind(Visual.IsVisibleProperty, new Binding("!IsHowItWorksExpanded"));
        chevrons.Children.Add(chevronRight);

        // A fixed 110-wide label column sits beside a description column that takes the rest of
        // the width. Rows 0 and 1 get a 6-unit bottom margin and row 2 gets none, so there is no
        // extra gap under the last row.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(14, 0, 14, 14)
        };
        details.Bind(Visual.IsVisibleProperty, new Binding("IsHowItWorksExpanded"));
        content.Children.Add(details);

        details.Children.Add(CreateHowLabel(0, "settings.vocabulary.localWhisper", new Thickness(0, 0, 12, 6), services));
        details.Children.Add(CreateHowDescription(0, "settings.vocabulary.localWhisper.desc", new Thickness(0, 0, 0, 6), services));
        details.Children.Add(CreateHowLabel(1, "settings.vocabulary.replacement", new Thickness(0, 0, 12, 6), services));
        details.Children.Add(CreateHowDescription(1, "settings.vocabulary.replacement.desc", new Thickness(0, 0, 0, 6), services));
        details.Children.Add(CreateHowLabel(2, "settings.vocabulary.format", new Thickness(0, 0, 12, 0), services));
        details.Children.Add(CreateHowDescription(2, "settings.vocabulary.format.desc", new Thickness(0), services));

        return card;
    }

    /// <summary>
    /// The table and the bulk editor are both added, but they bind IsVisible to opposite values of
    /// IsBulkEditMode, so only one shows at a time.
    /// </summary>
    private Border CreateEntriesCard(IServiceProvider services, INameScope nameScope)
    {
        var card = new Border { Padding = new Thickness(18, 16, 18, 16) };
        card.Classes.Add("card-v2");

        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        var heading = new TextBlock();
        SetTranslated(heading, TextBlock.TextProperty, "settings.vocabulary.entries", services);
        heading.Classes.Add("v2-section");
        content.Children.Add(heading);

        // The toolbar is built twice, above and below the entries. A control can have only one
        // parent, so each place needs its own instance. Both instances are bound to the same
        // view-model values, so they always agree.
        content.Children.Add(CreateToolbar(services));
        content.Children.Add(CreateTable(services, nameScope));
        content.Children.Add(CreateBulkEditor(services));
        content.Children.Add(CreateToolbar(services));

        return card;
    }

    private DockPanel CreateToolbar(IServiceProvider services)
    {
        // The button row is docked to the right, and the char count added last fills the space
        // left on the left side.
        var toolbar = new DockPanel();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DockPanel.SetDock(buttons, Dock.Right);
        toolbar.Children.Add(buttons);

        var addEntries = CreateButton("settings.vocabulary.addEntries", services, "btn", "btn-sm");
        addEntries.Click += OnAddEntriesClick;
        // Swaps the style with the mode: primary outside bulk editing, ghost inside it. The button
        // stays visible and clickable in both modes.
        addEntries.BindClass("btn-primary", new Binding("!IsBulkEditMode"), null!);
        addEntries.BindClass("btn-ghost", new Binding("IsBulkEditMode"), null!);
        buttons.Children.Add(addEntries);

        var addDomain = CreateButton("settings.vocabulary.addDomain", services, "btn", "btn-ghost", "btn-sm");
        addDomain.Click += OnAddDomainVocabClick;
        SetTranslated(addDomain, ToolTip.TipProperty, "settings.vocabulary.addDomain.tooltip", services);
        buttons.Children.Add(addDomain);

        // Bulk edit shows only outside bulk mode, while apply and back show only inside it, so
        // each mode offers its own way to leave or enter it.
        var bulkEdit = CreateButton("settings.vocabulary.bulkEdit", services, "btn", "btn-ghost", "btn-sm");
        bulkEdit.Bind(Button.CommandProperty, new Binding("EnterBulkEditCommand"));
        bulkEdit.Bind(Visual.IsVisibleProperty, new Binding("!IsBulkEditMode"));
        buttons.Children.Add(bulkEdit);

        var applyChanges = CreateButton("settings.vocabulary.applyChanges", services, "btn", "btn-primary", "btn-sm");
        applyChanges.Bind(Button.CommandProperty, new Binding("ApplyBulkEditCommand"));
        applyChanges.Bind(Visual.IsVisibleProperty, new Binding("IsBulkEditMode"));
        buttons.Children.Add(applyChanges);

        var backToTable = CreateButton("settings.vocabulary.backToTable", services, "btn", "btn-ghost", "btn-sm");
        backToTable.Bind(Button.CommandProperty, new Binding("ExitBulkEditCommand"));
        backToTable.Bind(Visual.IsVisibleProperty, new Binding("IsBulkEditMode"));
        buttons.Children.Add(backToTable);

        toolbar.Children.Add(CreateCharCount(services));

        return toolbar;
    }

    /// <summary>
    /// Shows the used count against GlobalVocabularyViewModel.CharLimit, followed by a translated
    /// suffix. The warn and over classes follow IsNearLimit and IsOverLimit and change the text
    /// colour.
    /// </summary>
    private static TextBlock CreateCharCount(IServiceProvider services)
    {
        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.6, FontSize = 12 };
        count.BindClass("warn", new Binding("IsNearLimit"), null!);
        count.BindClass("over", new Binding("IsOverLimit"), null!);

        // These styles are added to the TextBlock's own Styles, so they apply only to this
        // counter. If both classes are set, over is added later and decides the colour.
        count.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("warn"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("StatusWarningBrush")),
                new Setter(Visual.OpacityProperty, 0.9),
            }
        });
        count.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("over"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Red")),
                new Setter(Visual.OpacityProperty, 1d),
            }
        });

        var countRun = new Run();
        // The doubled braces leave a literal {0} in the format string, which becomes "{0} / limit
        // ". For example, with CharCount 350 and a limit of 1000 the run reads "350 / 1000 ", and
        // the trailing space separates it from the suffix run.
        countRun.Bind(Run.TextProperty, new Binding("CharCount") { StringFormat = $"{{0}} / {GlobalVocabularyViewModel.CharLimit} " });
        count.Inlines!.Add(countRun);

        var suffixRun = new Run();
        SetTranslated(suffixRun, Run.TextProperty, "settings.vocabulary.charSuffix", services);
        count.Inlines.Add(suffixRun);

        return count;
    }

    /// <summary>
    /// Hidden in bulk mode. Its two notices show messages bound to view-model text, and their
    /// TextBlocks are registered by name in the shared scope.
    /// </summary>
    private StackPanel CreateTable(IServiceProvider services, INameScope nameScope)
    {
        var table = new StackPanel { Spacing = 8 };
        table.Bind(Visual.IsVisibleProperty, new Binding("!IsBulkEditMode"));

        var bannerBorder = CreateNotice("ShowPhraseListLimitBanner", "Amber", new Thickness(12, 10, 12, 10));
        bannerBorder.Child = CreateNamedMessage("PhraseListBanner", "PhraseListLimitBannerText", nameScope);
        table.Children.Add(bannerBorder);

        var rejectedBorder = CreateNotice("HasRejectedTerms", "Red", new Thickness(12, 10, 12, 10));
        rejectedBorder.Child = CreateNamedMessage("RejectedTermsMessage", "RejectedTermsMessage", nameScope);
        table.Children.Add(rejectedBorder);

        // Column widths: 32 for the position, two equal star columns for the spoken term and its
        // replacement, and 172 for the actions.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*,*,172") };
        table.Children.Add(header);

        var position = CreateColumnHeader(0, "settings.vocabulary.position", new Thickness(0, 0, 12, 0), services);
        BindResource(position, TextBlock.ForegroundProperty, "InkMute");
        header.Children.Add(position);

        var spokenTerm = CreateColumnHeader(1, "settings.vocabulary.spokenTerm", new Thickness(0), services);
        spokenTerm.Opacity = 0.65;
        header.Children.Add(spokenTerm);

        var replaceWith = CreateColumnHeader(2, "settings.vocabulary.replaceWith", new Thickness(12, 0, 0, 0), services);
        replaceWith.Opacity = 0.65;
        header.Children.Add(replaceWith);

        var actions = CreateColumnHeader(3, "settings.vocabulary.actions", new Thickness(12, 0, 0, 0), services);
        BindResource(actions, TextBlock.ForegroundProperty, "InkMute");
        header.Children.Add(actions);

        // The template ignores the item and scope arguments and builds a fresh row control for
        // each entry. The row's DataContext is the VocabularyRowViewModel item it stands for.
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<VocabularyRowViewModel>((_, _) => CreateVocabularyRow())
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        table.Children.Add(rows);

        var empty = new TextBlock
        {
            Opacity = 0.5,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        SetTranslated(empty, TextBlock.TextProperty, "settings.vocabulary.empty", services);
        // The negation operator treats a count of 0 as false. So "!Entries.Count" is true, and the
        // empty hint shows, only when Entries holds no items.
        empty.Bind(Visual.IsVisibleProperty, new Binding("!Entries.Count"));
        table.Children.Add(empty);

        return table;
    }

    /// <summary>
    /// Shown only in bulk mode. The format and example lines sit above a multi-line editor bound to
    /// BulkEditText.
    /// </summary>
    private static StackPanel CreateBulkEditor(IServiceProvider services)
    {
        var bulk = new StackPanel { Spacing = 8 };
        bulk.Bind(Visual.IsVisibleProperty, new Binding("IsBulkEditMode"));

        var format = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.6, FontSize = 11 };
        SetTranslated(format, TextBlock.TextProperty, "settings.vocabulary.bulkFormat", services);
        bulk.Children.Add(format);

        var example = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.35, FontSize = 10 };
        SetTranslated(example, TextBlock.TextProperty, "settings.vocabulary.bulkExample", services);
        bulk.Children.Add(example);

        // AcceptsReturn lets Enter insert line breaks instead of being passed on, and the
        // monospace font keeps the columns of typed text lined up.
        var editor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 260,
            FontFamily = new FontFamily("Cascadia Mono")
        };
        editor.Classes.Add("field");
        // TextBox.Text binds two-way by default, so edits flow back to BulkEditText without a Mode
        // setting.
        editor.Bind(TextBox.TextProperty, new Binding("BulkEditText"));
        bulk.Children.Add(editor);

        return bulk;
    }

    /// <summary>
    /// Builds the shared frame for every notice. visibilityPath names the view-model value that
    /// shows or hides it, and accentKey picks the border colour resource. The background and corner
    /// radius are the same for all notices.
    /// </summary>
    private static Border CreateNotice(string visibilityPath, string accentKey, Thickness padding)
    {
        var border = new Border { BorderThickness = new Thickness(1), Padding = padding };
        border.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        BindResource(border, Border.BackgroundProperty, "BgSunk");
        BindResource(border, Border.BorderBrushProperty, accentKey);
        BindResource(border, Border.CornerRadiusProperty, "RField");
        return border;
    }

    private static TextBlock CreateNoticeText(string key, string foregroundKey, IServiceProvider services)
    {
        var text = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetTranslated(text, TextBlock.TextProperty, key, services);
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    /// <summary>
    /// The name is set on the control and registered in the scope passed in. Unlike the other
    /// texts, the content comes from a view-model path, not a translation key.
    /// </summary>
    private static TextBlock CreateNamedMessage(string name, string textPath, INameScope nameScope)
    {
        var message = new TextBlock { Name = name, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        nameScope.Register(name, message);
        BindResource(message, TextBlock.ForegroundProperty, "InkMute");
        message.Bind(TextBlock.TextProperty, new Binding(textPath));
        return message;
    }

    /// <summary>
    /// The label goes in column 0 and CreateHowDescription puts its text in column 1 of the same
    /// row, so the two functions are called in pairs with matching row numbers.
    /// </summary>
    private static TextBlock CreateHowLabel(int row, string key, Thickness margin, IServiceProvider services)
    {
        var label = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, Opacity = 0.9, Margin = margin };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        SetTranslated(label, TextBlock.TextProperty, key, services);
        return label;
    }

    private static TextBlock CreateHowDescription(int row, string key, Thickness margin, IServiceProvider services)
    {
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Opacity = 0.8, Margin = margin };
        Grid.SetRow(description, row);
        Grid.SetColumn(description, 1);
        SetTranslated(description, TextBlock.TextProperty, key, services);
        return description;
    }

    private static TextBlock CreateColumnHeader(int column, string key, Thickness margin, IServiceProvider services)
    {
        var header = new TextBlock { Margin = margin, FontSize = 11, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(header, column);
        SetTranslated(header, TextBlock.TextProperty, key, services);
        return header;
    }

    /// <summary>
    /// The classes are passed as params, so callers list style classes inline, for example "btn",
    /// "btn-ghost", "btn-sm".
    /// </summary>
    private static Button CreateButton(string key, IServiceProvider services, params string[] classes)
    {
        var button = new Button();
        SetTranslated(button, ContentControl.ContentProperty, key, services);
        button.Classes.AddRange(classes);
        return button;
    }

    /// <summary>
    /// Geometry keys describe shapes on a 24×24 grid. The path is placed on a 24-unit canvas, and
    /// the Viewbox scales it to size, for example 16/24 ≈ 0.67 for the chevrons.
    /// </summary>
    private static Viewbox CreateIcon(double size, string dataKey, string? strokeKey, IServiceProvider services)
    {
        var path = new Path();
        path.Classes.Add("icon");
        if (strokeKey != null)
            BindResource(path, Shape.StrokeProperty, strokeKey);
        // The static resource is resolved once, here, through services. The `as` cast leaves Data
        // null when the resource is not a Geometry, so the icon draws nothing instead of failing.
        path.Data = new StaticResourceExtension(dataKey).ProvideValue(services) as Geometry;

        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);

        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    /// <summary>
    /// A dynamic resource binding keeps tracking the key, so the value updates when the resource
    /// changes, for example on a theme switch, instead of being read once.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// The translate extension can return either a binding or a plain value. A binding is attached
    /// so the text can update later, and any other value is set once as it stands.
    /// </summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        object value = new TranslateExtension { Key = key }.ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
