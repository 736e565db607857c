/*
 * Builds the whole injection-rules dialog in code: window settings, scoped styles, a custom title
 * bar, the rules list page, and an edit form shown over that list. BuildLayout is the entry point
 * and calls the other builders in a fixed order; they all register named parts in one NameScope,
 * which is attached to the window and completed only after every named part exists. Almost every
 * visual value flows through two helpers. BindResource follows a theme resource key, and Translate
 * applies a localized string or binding. Data bindings without an explicit source resolve against
 * the window's DataContext: commands, flags such as IsEditing, and the Edit* fields the form
 * edits.
 */
#pragma warning disable 1591

#nullable enable

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Controls.AppPicker;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings
{
    public partial class InjectionRulesDialog : global::Avalonia.Controls.Window
    {
        /// <summary>
        /// Assembles the window in a fixed order: window properties, styles, then a two-row grid
        /// holding the title bar and a body panel. Named parts from the title bar and edit form are
        /// collected in one NameScope, which is attached and completed only at the end. Until then,
        /// lookups by name on the window cannot see those parts.
        /// </summary>
        private void BuildLayout(IServiceProvider? services)
        {
            // One scope shared by CreateTitleBar and CreateEditForm, so both can register names
            // before the scope is sealed.
            var nameScope = new NameScope();

            // The window title goes through the same translation path as on-screen text, so it
            // follows a binding when the localization extension returns one.
            Translate(this, TitleProperty, "settings.injectionRules.title", services);
            Width = 860;
            Height = 820;
            MinWidth = 620;
            MinHeight = 480;
            CanResize = true;
            ShowInTaskbar = true;
            // With Manual, Avalonia does not center the window itself; the window opens at
            // whatever Position holds.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The client area extends into the system title bar, so this window draws its own bar.
            // The 38-unit hint matches the first grid row and the height of CreateTitleBar's
            // border.
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = 38;
            // Bound to the resource rather than set once, so the background follows when the "Bg"
            // resource changes.
            BindResource(this, BackgroundProperty, "Bg");
            ((ResourceDictionary)Resources).AddDeferred("IconChevU", provider => RuleTemplates.BuildChevronUpIcon(provider!));

            // Styles are added before any control is created; the selectors also match controls
            // added later.
            AddStyles();

            // Row 0 is fixed at 38 units for the custom title bar; row 1 takes all remaining
            // height.
            var root = new Grid { RowDefinitions = new RowDefinitions("38,*") };
            Content = root;

            var titleBar = CreateTitleBar(services, nameScope);
            Grid.SetRow(titleBar, 0);
            root.Children.Add(titleBar);

            // A Panel stacks its children at the same spot, in insertion order. Later children
            // draw on top: rules page, then dimming overlay, then edit form.
            var body = new Panel();
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // The rules page is added first, so it sits beneath the overlay and the edit form.
            body.Children.Add(CreateRulesPage(services));

            // ARGB 0xB3000000 is black at alpha 0xB3 (179 of 255, about 70%), which dims the rules
            // page while a rule is edited.
            var overlay = new Border
            {
                Background = new ImmutableSolidColorBrush(0xB3000000),
                IsHitTestVisible = false
            };
            // Shown by the same IsEditing flag as the edit form, so the dimming and the form
            // appear and disappear together.
            overlay.Bind(IsVisibleProperty, new Binding("IsEditing"));
            body.Children.Add(overlay);

            // Added last, so it draws above the overlay. It centers itself and shows only while
            // IsEditing is true.
            body.Children.Add(CreateEditForm(services, nameScope));

            // The scope is attached to the window before Complete. After Complete, no further
            // names can be registered in it.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Adds window-level styles. The first four shrink text inputs and buttons to 12 inside the
        /// edit form; the rest define the badge look and the small row icon buttons.
        /// </summary>
        private void AddStyles()
        {
            // Matches only TextBoxes nested anywhere under the Border named "EditFormPanel". That
            // name is set in CreateEditForm, so renaming it there silently drops these font sizes.
            Styles.Add(new Style(x => x.OfType<Border>().Name("EditFormPanel").Descendant().OfType<TextBox>())
            {
                Setters = { new Setter(TemplatedControl.FontSizeProperty, 12d) }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Name("EditFormPanel").Descendant().OfType<CheckBox>())
            {
                Setters = { new Setter(TemplatedControl.FontSizeProperty, 12d) }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Name("EditFormPanel").Descendant().OfType<RadioButton>())
            {
                Setters = { new Setter(TemplatedControl.FontSizeProperty, 12d) }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Name("EditFormPanel").Descendant().OfType<Button>())
            {
                Setters = { new Setter(TemplatedControl.FontSizeProperty, 12d) }
            });

            // Pill-shaped badge for any Border carrying the "v2-badge" class. Colors and radius
            // are dynamic resources, so they follow theme changes.
            Styles.Add(new Style(x => x.OfType<Border>().Class("v2-badge"))
            {
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("RPill")),
                    new Setter(Decorator.PaddingProperty, new Thickness(7, 2, 7, 2)),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BgSunk")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Line")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Child() matches only a TextBlock that is the direct child of the badge border, not
            // deeper descendants.
            Styles.Add(new Style(x => x.OfType<Border>().Class("v2-badge").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFont")),
                    new Setter(TextBlock.FontSizeProperty, 9d),
                    new Setter(TextBlock.LetterSpacingProperty, 0.5),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkMute"))
                }
            });

            // Fixed 26x26 square icon buttons with a hand cursor, for any Button carrying the
            // "row-icon" class.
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
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // Template() reaches into the button's own template to the presenter named
            // PART_ContentPresenter. That presenter paints the button surface, so it is cleared to
            // transparent here.
            Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });

            // The ":pointerover" pseudo-class overrides the transparent presenter background
            // above, giving the sunk background only while the pointer is over the button.
            Styles.Add(new Style(x => x.OfType<Button>().Class("row-icon").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BgSunk")) }
            });
        }

        /// <summary>
        /// Builds the custom bar for the extended client area: a centered title and a right-aligned
        /// close button layered in one Panel. Both the border and the button are registered in the
        /// shared scope.
        /// </summary>
        private Border CreateTitleBar(IServiceProvider? services, NameScope nameScope)
        {
            // The name is set on the control and also registered in the scope, because controls
            // built in code are not registered automatically.
            var titleBar = new Border
            {
                Name = "TitleBarArea",
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            nameScope.Register("TitleBarArea", titleBar);
            BindResource(titleBar, Border.BackgroundProperty, "BgSunk");
            BindResource(titleBar, Border.BorderBrushProperty, "Line");

            var panel = new Panel();
            titleBar.Child = panel;

            // The title takes no pointer input, so presses on the text fall through to the bar
            // beneath it.
            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            Translate(title, TextBlock.TextProperty, "settings.injectionRules.title", services);
            BindResource(title, TextBlock.ForegroundProperty, "InkMute");
            panel.Children.Add(title);

            // Stretches the full bar height with no minimum size, so the clickable area is the
            // bar's height by the text width plus 14 units of padding on each side.
            var closeButton = new Button
            {
                Name = "CloseButton",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brushes.Transparent,
                Padding = new Thickness(14, 0, 14, 0),
                MinWidth = 0,
                MinHeight = 0,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            nameScope.Register("CloseButton", closeButton);
            Translate(closeButton, ToolTip.TipProperty, "common.close", services);
            // Uses the same handler as the footer close button on the rules page.
            closeButton.Click += OnCloseClick;

            var closeIcon = new Path();
            closeIcon.Classes.Add("icon");
            // The "as" cast leaves Data null if the "IconClose" resource is missing or is not a
            // Geometry. The button then shows no glyph instead of throwing.
            closeIcon.Data = this.FindResource("IconClose") as Geometry;

            // The icon geometry is drawn on a 24x24 canvas, and the Viewbox scales it to 14x14 (a
            // factor of 14/24, about 0.58).
            closeButton.Content = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = new Canvas
                {
                    Width = 24,
                    Height = 24,
                    Children = { closeIcon }
                }
            };
            panel.Children.Add(closeButton);

            return titleBar;
        }

        /// <summary>
        /// Builds the main page in a DockPanel. The footer is docked at the bottom, the header at
        /// the top, and the scrolling list is added last so it fills the remaining space. Changing
        /// this order changes which part gets the leftover height.
        /// </summary>
        private Border CreateRulesPage(IServiceProvider? services)
        {
            var page = new Border { Padding = new Thickness(20, 16, 20, 16) };
            var dock = new DockPanel();
            page.Child = dock;

            // Inside this inner DockPanel, the add button takes the default left dock. The close
            // button is the last child, so it fills the rest and right-aligns within it.
            var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            dock.Children.Add(footer);

            var addButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            Translate(addButton, ContentControl.ContentProperty, "settings.injectionRules.addRule", services);
            addButton.Classes.AddRange(new[] { "btn", "btn-primary", "btn-sm" });
            // The command comes from the DataContext; the button enables or disables according to
            // the command's CanExecute.
            addButton.Bind(Button.CommandProperty, new Binding("StartAddRuleCommand"));
            footer.Children.Add(addButton);

            var closeButton = new Button
            {
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Translate(closeButton, ContentControl.ContentProperty, "common.close", services);
            closeButton.Classes.AddRange(new[] { "btn", "btn-ghost", "btn-sm" });
            closeButton.Click += OnCloseClick;
            footer.Children.Add(closeButton);

            // The header holds the heading row, the description, and two status boxes; each box is
            // shown only when its bound state calls for it.
            var header = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);

            var headingRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(headingRow);

            var heading = new TextBlock { FontSize = 22, VerticalAlignment = VerticalAlignment.Center };
            Translate(heading, TextBlock.TextProperty, "settings.injectionRules.title", services);
            heading.Classes.Add("h1");
            headingRow.Children.Add(heading);

            // A borderless, transparent button whose flyout holds the explanation text; its
            // tooltip reuses the info title key.
            var infoButton = new Button
            {
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(4, 0, 0, 0),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Translate(infoButton, ToolTip.TipProperty, "settings.injectionRules.info.title", services);

            // Derives from the current FlyoutPresenter theme. If that lookup returns null, only
            // the five setters below style the presenter.
            var presenterTheme = new ControlTheme(typeof(FlyoutPresenter))
            {
                BasedOn = this.FindResource(typeof(FlyoutPresenter)) as ControlTheme,
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BgElev")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Line")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RField")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12))
                }
            };

            // Fixed at 440 wide, so the wrapped paragraphs keep a readable line length regardless
            // of window width.
            var infoPanel = new StackPanel { Spacing = 8, Width = 440 };

            var infoTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            Translate(infoTitle, TextBlock.TextProperty, "settings.injectionRules.info.title", services);
            BindResource(infoTitle, TextBlock.ForegroundProperty, "Blue");
            infoPanel.Children.Add(infoTitle);

            // The first two paragraphs use the main ink color and the last two the muted one,
            // which sets them apart visually.
            infoPanel.Children.Add(CreateInfoText("settings.injectionRules.info.globalMode", "Ink", services));
            infoPanel.Children.Add(CreateInfoText("settings.injectionRules.info.precedence", "Ink", services));
            infoPanel.Children.Add(CreateInfoText("settings.injectionRules.info.identifier", "InkMute", services));
            infoPanel.Children.Add(CreateInfoText("settings.injectionRules.info.titleAvailability", "InkMute", services));

            infoButton.Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                FlyoutPresenterTheme = presenterTheme,
                Content = infoPanel
            };

            // The hint carries the "info-hint" class, and the attached InfoHintBehavior is
            // switched off for it here.
            var infoHint = new TextBlock();
            infoHint.Classes.Add("info-hint");
            InfoHintBehavior.SetIsEnabled(infoHint, false);
            infoButton.Content = infoHint;
            headingRow.Children.Add(infoButton);

            var description = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            Translate(description, TextBlock.TextProperty, "settings.injectionRules.description", services);
            BindResource(description, TextBlock.ForegroundProperty, "InkMute");
            header.Children.Add(description);

            // Amber notice box, shown only while IsBypassedByGlobalMode is true. Its text comes
            // from BypassMessage.
            var notice = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 4, 0, 0)
            };
            notice.Bind(IsVisibleProperty, new Binding("IsBypassedByGlobalMode"));
            BindResource(notice, Border.BackgroundProperty, "BgSunk");
            BindResource(notice, Border.BorderBrushProperty, "Amber");
            BindResource(notice, Border.CornerRadiusProperty, "RField");

            // "Auto,*" keeps the icon at its natural width and lets the message wrap in the
            // remaining space.
            var noticeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            notice.Child = noticeGrid;

            var noticeIcon = new TextBlock
            {
                Text = "ⓘ",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 6, 0)
            };
            Grid.SetColumn(noticeIcon, 0);
            BindResource(noticeIcon, TextBlock.ForegroundProperty, "Amber");
            noticeGrid.Children.Add(noticeIcon);

            var noticeText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(noticeText, 1);
            noticeText.Bind(TextBlock.TextProperty, new Binding("BypassMessage"));
            BindResource(noticeText, TextBlock.ForegroundProperty, "Amber");
            noticeGrid.Children.Add(noticeText);
            header.Children.Add(notice);

            // Red error box, shown when PersistError is neither null nor empty. For example, an
            // empty string hides it exactly as null does.
            var error = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The converter turns the string into a visibility flag. The text binding below uses
            // the same path without a converter.
            error.Bind(IsVisibleProperty, new Binding("PersistError") { Converter = StringConverters.IsNotNullOrEmpty });
            BindResource(error, Border.BackgroundProperty, "BgSunk");
            BindResource(error, Border.BorderBrushProperty, "Red");
            BindResource(error, Border.CornerRadiusProperty, "RField");

            var errorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            error.Child = errorGrid;

            var errorIcon = new TextBlock
            {
                Text = "⛔",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 6, 0)
            };
            Grid.SetColumn(errorIcon, 0);
            errorGrid.Children.Add(errorIcon);

            var errorText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(errorText, 1);
            errorText.Bind(TextBlock.TextProperty, new Binding("PersistError"));
            BindResource(errorText, TextBlock.ForegroundProperty, "Red");
            errorGrid.Children.Add(errorText);
            header.Children.Add(error);

            // Disabling horizontal scrolling constrains the content to the viewport width, so the
            // cards and text wrap. The 12-unit right padding keeps the cards clear of the vertical
            // scroll bar.
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 12, 0)
            };
            dock.Children.Add(scroller);

            var listPanel = new StackPanel { Spacing = 6 };
            scroller.Content = listPanel;

            // The typed template builds a fresh card from RuleTemplates.BuildRuleCard for each
            // InjectionRuleItemViewModel item. Each card's DataContext is its item. The services
            // provider is passed on with the null-forgiving operator.
            var rulesList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<InjectionRuleItemViewModel>((_, _) => (Control)RuleTemplates.BuildRuleCard(services!))
            };
            // The list follows the "Rules" collection on the DataContext; the item controls track
            // collection changes when that collection raises them.
            rulesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rules"));
            listPanel.Children.Add(rulesList);

            // Shown below the list only when HasNoRules is true, so it does not depend on the
            // list's own item count.
            var emptyState = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 20)
            };
            Translate(emptyState, TextBlock.TextProperty, "settings.injectionRules.emptyState", services);
            emptyState.Bind(IsVisibleProperty, new Binding("HasNoRules"));
            BindResource(emptyState, TextBlock.ForegroundProperty, "InkFaint");
            listPanel.Children.Add(emptyState);

            return page;
        }

        /// <summary>
        /// Builds the centered editing card. Five label/field rows in a grid sit over the app
        /// picker, validation text, and Cancel/Save buttons. Text fields bind two-way to the Edit*
        /// properties, and the mode choice goes through commands. Visibility is tied to IsEditing.
        /// </summary>
        private Border CreateEditForm(IServiceProvider? services, NameScope nameScope)
        {
            // The name "EditFormPanel" is what the style selectors in AddStyles match on. The
            // fixed 620 width equals the window's MinWidth.
            var form = new Border
            {
                Name = "EditFormPanel",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(20),
                Width = 620
            };
            nameScope.Register("EditFormPanel", form);
            form.Classes.AddRange(new[] { "card-v2", "raised" });
            // Uses the same flag as the dimming overlay, so the form shows only together with it.
            form.Bind(IsVisibleProperty, new Binding("IsEditing"));
            BindResource(form, Border.CornerRadiusProperty, "RCardLg");
            BindResource(form, Border.BoxShadowProperty, "ShadowOverlay");

            var content = new StackPanel { Spacing = 8 };
            form.Child = content;

            var heading = new TextBlock { FontSize = 20 };
            heading.Bind(TextBlock.TextProperty, new Binding("EditFormTitle"));
            heading.Classes.Add("h1");
            content.Children.Add(heading);

            // A 150-unit label column and five Auto rows: app, display name, window title, mode,
            // and enabled, in that order. The row numbers passed below must match this order.
            var fields = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto")
            };
            content.Children.Add(fields);

            // alignTop is true for the app row because its cell stacks a field and a hint. A
            // centered label would then sit between them instead of beside the text box.
            fields.Children.Add(CreateFieldLabel("settings.injectionRules.appLabel", 0, true, services));

            var appCell = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(appCell, 0);
            Grid.SetColumn(appCell, 1);
            // Two-way text binding (the TextBox default) writes edits straight to
            // EditAppIdentifier.
            appCell.Children.Add(CreateField("EditAppIdentifier", "settings.injectionRules.appPlaceholder", services));
            appCell.Children.Add(CreateHint("settings.injectionRules.info.identifier", services));
            fields.Children.Add(appCell);

            // A single text box needs no top alignment, so this label is centered in its row.
            fields.Children.Add(CreateFieldLabel("settings.injectionRules.displayNameLabel", 1, false, services));

            var displayNameField = CreateField("EditDisplayName", "settings.injectionRules.displayNamePlaceholder", services);
            Grid.SetRow(displayNameField, 1);
            Grid.SetColumn(displayNameField, 1);
            displayNameField.Margin = new Thickness(0, 0, 0, 8);
            fields.Children.Add(displayNameField);

            // Top-aligned like the app label, because this cell also stacks a field and a hint.
            fields.Children.Add(CreateFieldLabel("settings.injectionRules.windowTitleLabel", 2, true, services));

            var windowTitleCell = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(windowTitleCell, 2);
            Grid.SetColumn(windowTitleCell, 1);
            windowTitleCell.Children.Add(CreateField("EditWindowTitleContains", "settings.injectionRules.windowTitlePlaceholder", services));
            windowTitleCell.Children.Add(CreateHint("settings.injectionRules.info.titleAvailability", services));
            fields.Children.Add(windowTitleCell);

            fields.Children.Add(CreateFieldLabel("settings.injectionRules.modeLabel", 3, false, services));

            var modeCell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(modeCell, 3);
            Grid.SetColumn(modeCell, 1);
            // The two radio buttons act as one choice. Each shows its own flag and runs its own
            // command, so the DataContext decides which mode is set.
            modeCell.Children.Add(CreateModeOption("IsEditModeClipboardPaste", "SetEditModeClipboardPasteCommand", "enum.textInjectionMode.clipboardPaste", services));
            modeCell.Children.Add(CreateModeOption("IsEditModeSendKeys", "SetEditModeSendKeysCommand", "enum.textInjectionMode.sendKeys", services));
            fields.Children.Add(modeCell);

            fields.Children.Add(CreateFieldLabel("settings.injectionRules.enabledLabel", 4, false, services));

            // IsChecked binds two-way by default, so toggling writes straight to EditIsEnabled.
            var enabledCheck = new CheckBox();
            Grid.SetRow(enabledCheck, 4);
            Grid.SetColumn(enabledCheck, 1);
            enabledCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("EditIsEnabled"));
            Translate(enabledCheck, ContentControl.ContentProperty, "settings.injectionRules.enabledCheckbox", services);
            fields.Children.Add(enabledCheck);

            // A 1-unit-high border serves as a horizontal rule between the fields and the picker
            // section.
            var separator = new Border { Height = 1, Margin = new Thickness(0, 2, 0, 2) };
            BindResource(separator, Border.BackgroundProperty, "Line");
            content.Children.Add(separator);

            // The whole picker section, with title, hint, and control, hides when HasAppPicker is
            // false.
            var pickerSection = new StackPanel { Spacing = 4 };
            pickerSection.Bind(IsVisibleProperty, new Binding("HasAppPicker"));
            content.Children.Add(pickerSection);

            var pickerTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            Translate(pickerTitle, TextBlock.TextProperty, "settings.injectionRules.pickRunningApp", services);
            BindResource(pickerTitle, TextBlock.ForegroundProperty, "Ink");
            pickerSection.Children.Add(pickerTitle);

            pickerSection.Children.Add(CreateHint("settings.injectionRules.pickRunningAppHint", services));

            var appPicker = new AppPickerControl();
            // The picker gets its own DataContext from AppPickerVm, so its inner bindings resolve
            // against that object and not the dialog's.
            appPicker.Bind(DataContextProperty, new Binding("AppPickerVm"));
            pickerSection.Children.Add(appPicker);

            // Both text and visibility follow ValidationError, so the line takes no space while
            // there is no message.
            var validationText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
            validationText.Bind(TextBlock.TextProperty, new Binding("ValidationError"));
            validationText.Bind(IsVisibleProperty, new Binding("ValidationError") { Converter = StringConverters.IsNotNullOrEmpty });
            BindResource(validationText, TextBlock.ForegroundProperty, "Red");
            content.Children.Add(validationText);

            // Right-aligned action row with Cancel first and Save last.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            content.Children.Add(actions);

            var cancelButton = new Button();
            Translate(cancelButton, ContentControl.ContentProperty, "common.cancel", services);
            cancelButton.Classes.AddRange(new[] { "btn", "btn-ghost", "btn-sm" });
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelEditCommand"));
            actions.Children.Add(cancelButton);

            var saveButton = new Button
            {
                MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Translate(saveButton, ContentControl.ContentProperty, "common.save", services);
            saveButton.Classes.AddRange(new[] { "btn", "btn-primary", "btn-sm" });
            saveButton.Bind(Button.CommandProperty, new Binding("SaveRuleCommand"));
            actions.Children.Add(saveButton);

            return form;
        }

        /// <summary>
        /// Builds one wrapped 13-size paragraph for the info flyout. The color key lets callers
        /// pick main or muted ink.
        /// </summary>
        private static TextBlock CreateInfoText(string key, string foregroundKey, IServiceProvider? services)
        {
            var text = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            Translate(text, TextBlock.TextProperty, key, services);
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
            return text;
        }

        /// <summary>
        /// Places a label in column 0 at the given row. Top alignment with a 7-unit top margin
        /// lines the label up with the text box in rows that also hold a hint. Example: row 0 with
        /// alignTop true is top-aligned; row 1 with false is centered.
        /// </summary>
        private static TextBlock CreateFieldLabel(string key, int row, bool alignTop, IServiceProvider? services)
        {
            var label = new TextBlock { FontSize = 13 };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            Translate(label, TextBlock.TextProperty, key, services);
            if (alignTop)
            {
                label.VerticalAlignment = VerticalAlignment.Top;
                label.Margin = new Thickness(0, 7, 0, 0);
            }
            else
            {
                label.VerticalAlignment = VerticalAlignment.Center;
            }
            BindResource(label, TextBlock.ForegroundProperty, "Ink");
            return label;
        }

        /// <summary>
        /// Makes a text box with the "field" class whose text binds by path to the DataContext. The
        /// placeholder is localized.
        /// </summary>
        private static TextBox CreateField(string textPath, string placeholderKey, IServiceProvider? services)
        {
            var field = new TextBox();
            field.Classes.Add("field");
            field.Bind(TextBox.TextProperty, new Binding(textPath));
            Translate(field, TextBox.PlaceholderTextProperty, placeholderKey, services);
            return field;
        }

        /// <summary>
        /// Small, faint, wrapping helper text under a field or section title.
        /// </summary>
        private static TextBlock CreateHint(string key, IServiceProvider? services)
        {
            var hint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
            Translate(hint, TextBlock.TextProperty, key, services);
            BindResource(hint, TextBlock.ForegroundProperty, "InkFaint");
            return hint;
        }

        /// <summary>
        /// The shared GroupName makes the two mode options mutually exclusive.
        /// </summary>
        private static RadioButton CreateModeOption(string isCheckedPath, string commandPath, string key, IServiceProvider? services)
        {
            var option = new RadioButton { GroupName = "InjectionRuleMode" };
            // OneWay means a click does not write IsChecked back to the view model. The state
            // changes only through the command below, and the flag then flows back here.
            option.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath) { Mode = BindingMode.OneWay });
            // Button.CommandProperty is inherited by RadioButton, so clicking runs the bound
            // command.
            option.Bind(Button.CommandProperty, new Binding(commandPath));
            Translate(option, ContentControl.ContentProperty, key, services);
            return option;
        }

        /// <summary>
        /// Binds the property to the resource's observable. The property gets the current value
        /// found from the target's position in the tree and updates when the resource changes, as
        /// on a theme switch.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }

        /// <summary>
        /// Asks TranslateExtension for a value for the key. A returned binding is bound so the text
        /// follows it; any other value is set once as a fixed value. The provider is passed with
        /// the null-forgiving operator even when the caller has null.
        /// </summary>
        private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider? services)
        {
            var value = new TranslateExtension { Key = key }.ProvideValue(services!);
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
