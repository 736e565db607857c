/*
 * Builds the history detail drawer's whole visual tree in code: a fixed-width panel with a header,
 * a divider and a scrolling column of sections for one selected history entry. InitializeComponent
 * drives construction: it adds the drawer's local button and text styles first, then the header
 * and the details, which assemble the context, model, reprocess and action sections from small
 * helpers. Most bindings read the selected entry because the details column takes
 * SelectedDetailRecord as its data context. Sections that need the drawer's own view model rebind
 * to it through RootDataContext. Brushes come from dynamic resources, icons from application
 * geometry resources, texts through Translate, and the two model selectors are registered by name
 * in a scope completed at the end.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings;

public partial class HistoryDetailDrawer : Avalonia.Controls.UserControl
{
    /// <summary>
    /// One provider instance shared by every Translate call instead of allocating one per localized
    /// text.
    /// </summary>
    private static readonly IServiceProvider NoServices = new EmptyServiceProvider();

    /// <summary>
    /// Assigned in BuildReprocessSection during InitializeComponent; the null-forgiving initializer
    /// only covers the time before that, when reading either field yields null.
    /// </summary>
    private ModelSelector AsrModelSelector = null!;
    private ModelSelector LlmModelSelector = null!;

    /// <summary>
    /// The divider and scroll viewer are added after the header so the ScrollViewer, as the
    /// DockPanel's last child, fills the space left below them. BuildDetails registers both
    /// selectors into the scope. The scope is then attached to this control and completed only
    /// after every registration, since a completed Avalonia name scope accepts no further names.
    /// The outer border draws a line only on its left edge (thickness 1,0,0,0).
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Width = 360;
        AddStyles();

        var body = new DockPanel();
        body.Children.Add(BuildHeader());

        var divider = new Border
        {
            Height = 1,
            [!Border.BackgroundProperty] = Res("Line")
        };
        DockPanel.SetDock(divider, Dock.Top);
        body.Children.Add(divider);

        body.Children.Add(new ScrollViewer { Content = BuildDetails(nameScope) });

        Content = new Border
        {
            [!Border.BackgroundProperty] = Res("BgElev"),
            [!Border.BorderBrushProperty] = Res("Line"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = body
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Registers styles local to this control for four button classes and three text classes used
    /// by the builders below. Each button class also has a style that reaches PART_ContentPresenter
    /// inside the button template, so the presenter's background is pinned there rather than left
    /// to the theme's presenter-level styles.
    /// </summary>
    private void AddStyles()
    {
        // Copy buttons are transparent and dimmed to 0.45 opacity; the pointer-over style two
        // entries below raises them to full opacity.
        Styles.Add(new Style(x => x.OfType<Button>().Class("copy-icon"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(4)),
                new Setter(Button.OpacityProperty, 0.45),
                new Setter(Button.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Keeps the presenter inside the template transparent too, so no background appears behind
        // the icon.
        Styles.Add(new Style(x => x.OfType<Button>().Class("copy-icon").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        // ":pointerover" is the pseudo-class, matched only while the pointer is over the button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("copy-icon").Class(":pointerover"))
        {
            Setters = { new Setter(Button.OpacityProperty, 1d) }
        });

        // Framed action buttons: sunk background, one-pixel Line border, radius 10, padding 10 by
        // 8; brushes are dynamic resources so they follow resource changes.
        Styles.Add(new Style(x => x.OfType<Button>().Class("drawer-action"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Res("BgSunk")),
                new Setter(Button.BorderBrushProperty, Res("Line")),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Button.PaddingProperty, new Thickness(10, 8, 10, 8)),
                new Setter(Button.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("drawer-action").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Res("BgSunk")) }
        });
        // Added after the plain presenter style for the same class, so while hovered the presenter
        // switches to BgElev2 with a LineStrong border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("drawer-action").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Res("BgElev2")),
                new Setter(ContentPresenter.BorderBrushProperty, Res("LineStrong"))
            }
        });

        // The delete button uses the CoralSoft background with no border and, on hover, only drops
        // to 0.85 opacity instead of changing colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("delete-icon"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Res("CoralSoft")),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Button.PaddingProperty, new Thickness(10, 8, 10, 8)),
                new Setter(Button.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("delete-icon").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Res("CoralSoft")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("delete-icon").Class(":pointerover"))
        {
            Setters = { new Setter(Button.OpacityProperty, 0.85) }
        });

        // Same look as the copy icon, but starting at 0.6 opacity before reaching full opacity on
        // hover.
        Styles.Add(new Style(x => x.OfType<Button>().Class("drawer-close"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(4)),
                new Setter(Button.OpacityProperty, 0.6),
                new Setter(Button.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("drawer-close").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("drawer-close").Class(":pointerover"))
        {
            Setters = { new Setter(Button.OpacityProperty, 1d) }
        });

        // Section headings use MonoFont at 10.5 with widened letter spacing in the faint ink
        // colour.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Res("MonoFont")),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.LetterSpacingProperty, 0.84),
                new Setter(TextBlock.ForegroundProperty, Res("InkFaint"))
            }
        });
        // meta-key also styles the workspace label in the reprocess section, not just the keys of
        // the context grid.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("meta-key"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Res("MonoFont")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, Res("InkFaint"))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("meta-val"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Res("Ink"))
            }
        });
    }

    /// <summary>
    /// The close button is added first and docked right, so the title, added last, fills the
    /// remaining width of the header row.
    /// </summary>
    private DockPanel BuildHeader()
    {
        // CloseDrawerCommand resolves on the inherited data context, which at header level is the
        // drawer's own context, not the selected entry. The Viewbox scales the 24 by 24 canvas
        // down to 15 by 15.
        var closeButton = new Button
        {
            Classes = { "drawer-close" },
            [!Button.CommandProperty] = new Binding("CloseDrawerCommand"),
            Content = new Viewbox
            {
                Width = 15,
                Height = 15,
                Child = new Canvas
                {
                    Width = 24,
                    Height = 24,
                    Children = { new Path { Classes = { "icon" }, Data = Icon("IconClose") } }
                }
            }
        };
        DockPanel.SetDock(closeButton, Dock.Right);
        Translate(closeButton, ToolTip.TipProperty, "common.close");

        var title = new TextBlock
        {
            Classes = { "serif" },
            FontSize = 20,
            [!TextBlock.ForegroundProperty] = Res("Ink"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Translate(title, TextBlock.TextProperty, "history.detail.title");

        var header = new DockPanel
        {
            Margin = new Thickness(20, 16, 16, 14),
            Children = { closeButton, title }
        };
        // The Dock value is read by the caller's DockPanel, which places the header at the top of
        // the body.
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    /// <summary>
    /// Assembles the scrolling column in order: final text, raw transcription, context, speech
    /// model, processing model, reprocess controls and actions.
    /// </summary>
    private StackPanel BuildDetails(NameScope nameScope)
    {
        // Every child inherits SelectedDetailRecord as data context, so plain paths such as
        // DisplayText or AppName resolve on the selected entry unless a section overrides it.
        var details = new StackPanel
        {
            Spacing = 18,
            Margin = new Thickness(20, 16, 20, 16),
            [!DataContextProperty] = new Binding("SelectedDetailRecord")
        };

        details.Children.Add(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CopyableLabel("history.detail.finalText", "CopyableFinalText"),
                TextPanel(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("DisplayText"),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20,
                    [!TextBlock.ForegroundProperty] = Res("Ink"),
                    FontSize = 13
                })
            }
        });

        // The whole block hides when the entry's ShowRawTranscription is false; its text is
        // smaller and muted compared with the final text.
        details.Children.Add(new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("ShowRawTranscription"),
            Children =
            {
                CopyableLabel("history.detail.rawTranscription", "RawTranscription"),
                TextPanel(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("RawTranscription"),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19,
                    FontSize = 12,
                    [!TextBlock.ForegroundProperty] = Res("InkMute")
                })
            }
        });

        details.Children.Add(BuildContextSection());

        // Rebinds to the drawer's view model because DrawerAsrModelName is read from it, not from
        // the entry.
        var speechSection = new StackPanel { Spacing = 8, [!DataContextProperty] = RootDataContext() };
        speechSection.Children.Add(SectionLabel("history.detail.speechRecognition"));
        speechSection.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DrawerAsrModelName"),
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Res("InkMute")
        });
        details.Children.Add(speechSection);

        // Same rebinding as the speech section, here for DrawerLlmModelName.
        var processingSection = new StackPanel { Spacing = 8, [!DataContextProperty] = RootDataContext() };
        processingSection.Children.Add(SectionLabel("history.detail.textProcessing"));
        processingSection.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DrawerLlmModelName"),
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Res("InkMute")
        });
        details.Children.Add(processingSection);

        // Both of these rebind to the drawer's view model themselves, so they reach the entry
        // through paths that start with SelectedDetailRecord.
        details.Children.Add(BuildReprocessSection(nameScope));
        details.Children.Add(BuildActions());
        return details;
    }

    private StackPanel BuildContextSection()
    {
        // Keys sit in an Auto column as wide as the widest visible key, and values take the rest.
        // Each Auto row collapses to nothing when both of its cells are hidden.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto")
        };

        // App, window and workspace rows hide key and value together when the bound string is null
        // or empty. For example, an entry with no AppName collapses row 0, so the window row shows
        // first.
        grid.Children.Add(MetaKey("history.detail.app", 0, "AppName"));
        grid.Children.Add(MetaValue("AppName", 0, true));

        grid.Children.Add(MetaKey("history.detail.window", 1, "WindowTitle"));
        var windowValue = MetaValue("WindowTitle", 1, true);
        windowValue.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(windowValue);

        // A locally bound foreground outranks the meta-val style setter, so the workspace name
        // shows in AccentText.
        grid.Children.Add(MetaKey("history.detail.workspace", 2, "MatchedWorkspaceName"));
        var workspaceValue = MetaValue("MatchedWorkspaceName", 2, true);
        workspaceValue[!TextBlock.ForegroundProperty] = Res("AccentText");
        grid.Children.Add(workspaceValue);

        // Time and duration pass null and false, so these rows stay visible even when their
        // strings are empty.
        grid.Children.Add(MetaKey("history.detail.time", 3, null));
        grid.Children.Add(MetaValue("TimestampDisplay", 3, false));

        grid.Children.Add(MetaKey("history.detail.duration", 4, null));
        grid.Children.Add(MetaValue("TotalDurationDisplay", 4, false));

        // Shown only when the entry's HasDeadAir is true; the text itself comes from
        // DeadAirWarning.
        var warning = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DeadAirWarning"),
            [!Visual.IsVisibleProperty] = new Binding("HasDeadAir"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = Res("StatusWarningBrush")
        };

        return new StackPanel
        {
            Spacing = 8,
            Children = { SectionLabel("history.detail.context"), grid, warning }
        };
    }

    /// <summary>
    /// Builds the reprocess controls: a workspace picker with a hint, the two model selectors side
    /// by side, and a note shown while reprocessing runs.
    /// </summary>
    private StackPanel BuildReprocessSection(NameScope nameScope)
    {
        // Bound to the drawer's view model, so options, model lists and tier flags come from it,
        // while enablement reads the entry through SelectedDetailRecord paths.
        var section = new StackPanel { Spacing = 10, [!DataContextProperty] = RootDataContext() };
        section.Children.Add(SectionLabel("history.detail.reprocess"));

        // Reuses the history.detail.workspace key from the context grid for the picker's label.
        var workspaceKey = new TextBlock { Classes = { "meta-key" } };
        Translate(workspaceKey, TextBlock.TextProperty, "history.detail.workspace");

        // Both templates ignore their item and name-scope arguments and only call the builders, so
        // anything specific to one option must come from bindings inside the built controls.
        var workspacePicker = new FlyoutPicker
        {
            [!FlyoutPicker.ItemsSourceProperty] = new Binding("ReprocessWorkspaceOptions"),
            [!FlyoutPicker.SelectedItemProperty] = new Binding("SelectedReprocessWorkspaceOption"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ReprocessWorkspaceOption>((_, _) => BuildWorkspaceOptionItem()),
            SelectedItemTemplate = new FuncDataTemplate<ReprocessWorkspaceOption>((_, _) => BuildSelectedWorkspaceOptionItem())
        };
        Translate(workspacePicker, FlyoutPicker.WatermarkProperty, "history.detail.selectWorkspacePlaceholder");

        var workspaceHint = new TextBlock
        {
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = Res("InkFaint"),
            TextWrapping = TextWrapping.Wrap
        };
        Translate(workspaceHint, TextBlock.TextProperty, "history.detail.workspaceHint");

        section.Children.Add(new StackPanel
        {
            Spacing = 5,
            Children = { workspaceKey, workspacePicker, workspaceHint }
        });

        // Enabled only while the entry's CanReprocessAsr is true, while the text selector below
        // uses CanReprocess, so the two can be enabled independently. The same instance is kept in
        // the field and registered by name.
        AsrModelSelector = new ModelSelector
        {
            Name = "AsrModelSelector",
            [!ModelSelector.ItemsSourceProperty] = new Binding("AvailableAsrModels"),
            [!ModelSelector.IsProTierProperty] = new Binding("IsProTier"),
            [!ModelSelector.IsTrialProProperty] = new Binding("IsTrialPro"),
            [!InputElement.IsEnabledProperty] = new Binding("SelectedDetailRecord.CanReprocessAsr")
        };
        Translate(AsrModelSelector, ModelSelector.WatermarkProperty, "history.detail.reprocessAudioPlaceholder");
        // Registering the same name twice in one scope throws, so this method must run only once
        // per scope, before InitializeComponent completes it.
        nameScope.Register("AsrModelSelector", AsrModelSelector);

        LlmModelSelector = new ModelSelector
        {
            Name = "LlmModelSelector",
            [!ModelSelector.ItemsSourceProperty] = new Binding("AvailableTextModels"),
            [!ModelSelector.IsProTierProperty] = new Binding("IsProTier"),
            [!ModelSelector.IsTrialProProperty] = new Binding("IsTrialPro"),
            [!InputElement.IsEnabledProperty] = new Binding("SelectedDetailRecord.CanReprocess")
        };
        Translate(LlmModelSelector, ModelSelector.WatermarkProperty, "history.detail.reprocessTextPlaceholder");
        nameScope.Register("LlmModelSelector", LlmModelSelector);

        section.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { AsrModelSelector, LlmModelSelector }
        });

        // Visible while SelectedDetailRecord.IsReprocessing is true.
        var indicator = new TextBlock
        {
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = Res("InkMute"),
            [!Visual.IsVisibleProperty] = new Binding("SelectedDetailRecord.IsReprocessing")
        };
        Translate(indicator, TextBlock.TextProperty, "history.detail.reprocessingIndicator");
        section.Children.Add(indicator);

        return section;
    }

    /// <summary>
    /// Play sits in column 0, copy prompt in 1, and the empty star column 2 pushes delete to the
    /// far right in column 3. Without audio the play button hides and its Auto column shrinks to
    /// zero, so the copy button comes first with its 8-pixel left margin.
    /// </summary>
    private Grid BuildActions()
    {
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            [!DataContextProperty] = RootDataContext()
        };

        // HasAudio shows the button and TogglePlaybackCommand runs on click, both read from the
        // entry through the root view model.
        var playButton = new Button
        {
            Classes = { "drawer-action" },
            [!Visual.IsVisibleProperty] = new Binding("SelectedDetailRecord.HasAudio"),
            [!Button.CommandProperty] = new Binding("SelectedDetailRecord.TogglePlaybackCommand"),
            Content = new Panel
            {
                Width = 15,
                Height = 15,
                Children =
                {
                    new Viewbox
                    {
                        // The play glyph and a stop square share one 15 by 15 panel: IsPlaying
                        // true shows the square, and false, negated by BoolConverters.Not, shows
                        // the play glyph.
                        Width = 15,
                        Height = 15,
                        [!Visual.IsVisibleProperty] = new Binding("SelectedDetailRecord.IsPlaying") { Converter = BoolConverters.Not },
                        Child = new Canvas
                        {
                            Width = 24,
                            Height = 24,
                            Children =
                            {
                                new Path
                                {
                                    // Stretch.None draws the geometry at its own coordinates
                                    // inside the 24 by 24 canvas, which the Viewbox then scales to
                                    // 15 by 15.
                                    Classes = { "icon-fill" },
                                    Stretch = Stretch.None,
                                    [!Path.FillProperty] = Res("Ink"),
                                    Data = Icon("IconPlay")
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("SelectedDetailRecord.IsPlaying"),
                        Width = 12,
                        Height = 12,
                        CornerRadius = new CornerRadius(2),
                        [!Border.BackgroundProperty] = Res("Ink")
                    }
                }
            }
        };
        Grid.SetColumn(playButton, 0);
        actions.Children.Add(playButton);

        // CopyPromptCommand is read from the drawer's view model, not from the entry.
        var copyPromptButton = new Button
        {
            Classes = { "drawer-action" },
            Margin = new Thickness(8, 0, 0, 0),
            [!Button.CommandProperty] = new Binding("CopyPromptCommand"),
            Content = new Path { Classes = { "icon" }, Width = 15, Height = 15, Data = Icon("IconCopy") }
        };
        Grid.SetColumn(copyPromptButton, 1);
        Translate(copyPromptButton, ToolTip.TipProperty, "history.detail.copyPromptTooltip");
        actions.Children.Add(copyPromptButton);

        // Unlike the other actions, delete has no command binding; it is handled through its Click
        // event.
        var deleteButton = new Button
        {
            Classes = { "delete-icon" },
            Content = new Path { Classes = { "icon-danger" }, Width = 15, Height = 15, Data = Icon("IconTrash") }
        };
        Grid.SetColumn(deleteButton, 3);
        Translate(deleteButton, ToolTip.TipProperty, "history.detail.deleteRecordTooltip");
        deleteButton.Click += OnDeleteClick;
        actions.Children.Add(deleteButton);

        return actions;
    }

    /// <summary>
    /// Builds a section heading with a copy button on the right; copyPath is resolved on the
    /// inherited data context, which here is the selected entry.
    /// </summary>
    private DockPanel CopyableLabel(string labelKey, string copyPath)
    {
        // The button's Tag holds the value at copyPath, read from the selected entry. For example,
        // "CopyableFinalText" gives the entry's final text.
        var copyButton = new Button
        {
            Classes = { "copy-icon" },
            [!TagProperty] = new Binding(copyPath),
            Content = new Path { Classes = { "icon" }, Width = 15, Height = 15, Data = Icon("IconCopy") }
        };
        // Docked right and added before the label, so the label, as the last child, fills the rest
        // of the row.
        DockPanel.SetDock(copyButton, Dock.Right);

        var label = SectionLabel(labelKey);
        label.VerticalAlignment = VerticalAlignment.Center;

        return new DockPanel { Children = { copyButton, label } };
    }

    /// <summary>
    /// Wraps a text block in a framed, sunk panel; the corner radius also comes from a dynamic
    /// resource, RField.
    /// </summary>
    private static Border TextPanel(TextBlock text)
    {
        return new Border
        {
            [!Border.BackgroundProperty] = Res("BgSunk"),
            [!Border.CornerRadiusProperty] = Res("RField"),
            [!Border.BorderBrushProperty] = Res("Line"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            Child = text
        };
    }

    /// <summary>
    /// Styled by the section-label style registered in AddStyles.
    /// </summary>
    private static TextBlock SectionLabel(string key)
    {
        var label = new TextBlock { Classes = { "section-label" } };
        Translate(label, TextBlock.TextProperty, key);
        return label;
    }

    /// <summary>
    /// Places a localized key in column 0 of the given row. When visibilityPath is given, the key
    /// hides whenever that path yields a null or empty string, so it disappears together with its
    /// value.
    /// </summary>
    private static TextBlock MetaKey(string key, int row, string? visibilityPath)
    {
        var text = new TextBlock { Classes = { "meta-key" }, Margin = new Thickness(0, 0, 14, 6) };
        Translate(text, TextBlock.TextProperty, key);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 0);
        if (visibilityPath != null)
            text[!Visual.IsVisibleProperty] = new Binding(visibilityPath) { Converter = StringConverters.IsNotNullOrEmpty };
        return text;
    }

    /// <summary>
    /// Binds a value cell in column 1 of the given row; hideWhenEmpty binds visibility to the same
    /// path, so an empty string collapses the cell.
    /// </summary>
    private static TextBlock MetaValue(string path, int row, bool hideWhenEmpty)
    {
        var text = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            Classes = { "meta-val" },
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        if (hideWhenEmpty)
            text[!Visual.IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty };
        return text;
    }

    /// <summary>
    /// Reads the DataContext of the nearest UserControl ancestor, which for these sections is this
    /// drawer. This lets them escape the SelectedDetailRecord context set on the details column.
    /// </summary>
    private static Binding RootDataContext()
    {
        return new Binding("DataContext")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
    }

    /// <summary>
    /// A dynamic resource reference, so the target updates whenever the resource with that key
    /// changes.
    /// </summary>
    private static DynamicResourceExtension Res(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Looked up once at build time, not tracked. It yields null when there is no current
    /// application or the resource is not a Geometry, and a Path with null Data draws nothing.
    /// </summary>
    private static Geometry? Icon(string key) => Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// TranslateExtension may return a binding, which is attached so the property keeps tracking
    /// its source. Any other value is set once and stays fixed.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TranslateExtension { Key = key }.ProvideValue(NoServices);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Minimal IServiceProvider that lets markup extensions be invoked from code.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        /// <summary>
        /// Returns null for every service type, so ProvideValue runs without any target or context
        /// services.
        /// </summary>
        public object? GetService(Type serviceType) => null;
    }
}
