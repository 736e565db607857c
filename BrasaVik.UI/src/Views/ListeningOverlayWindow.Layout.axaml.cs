/*
 * Builds the listening overlay window's whole visual tree in code. The window is frameless,
 * transparent, topmost and fixed in width, and its content is one Panel holding two alternative
 * layouts, a classic panel and a rounded capsule. PopulateLayout sets the order: window
 * properties, then the shared style sheet from AddWindowStyles, then the two layout builders. Both
 * builders register named parts into one NameScope, which is attached to the window once building
 * ends. Nearly every value comes from DataContext bindings (state flags, texts, commands) or from
 * theme resources and translation keys resolved through the passed IServiceProvider. Because both
 * layouts share one Panel cell, their visibility flags decide which one the user sees.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Controls.Overlay;
using BrasaVik.UI.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views {
    public partial class ListeningOverlayWindow : global::Avalonia.Controls.Window {
        /// <summary>
        /// Fills in an already constructed window. The provider is passed into every helper so
        /// resource and translation markup extensions can resolve against it. Named parts go into a
        /// private NameScope while the tree is built. That scope is attached and completed only
        /// after EndInit, so all six registrations must happen inside the two Build calls before
        /// that point.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, ListeningOverlayWindow window) {
            var sp = serviceProvider;
            var nameScope = new NameScope();

            // BeginInit and EndInit bracket all property setting and tree construction, so the
            // window handles it as one initialization batch rather than reacting to each change
            // separately.
            window.BeginInit();
            window.Classes.Add("frameless");
            window.Title = "BrasaVik";
            // Width is locked by giving Width, MinWidth and MaxWidth the same 460.
            // SizeToContent.Height lets the height follow the content within 140 to 460: content
            // measuring 100 gives a 140-tall window, and content measuring 600 is cut to 460.
            window.Width = 460;
            window.MinWidth = 460;
            window.MaxWidth = 460;
            window.MinHeight = 140;
            window.MaxHeight = 460;
            window.SizeToContent = SizeToContent.Height;
            window.CanResize = false;
            window.ShowInTaskbar = false;
            window.Topmost = true;
            window.WindowDecorations = WindowDecorations.None;
            // The transparent background and transparency hint leave nothing drawn behind the
            // inner bordered layouts, so their rounded corners and shadow make up the visible
            // frame.
            window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            window.Background = Brushes.Transparent;
            // With Manual startup location the window opens at whatever Position is set, not at a
            // platform-chosen spot.
            window.WindowStartupLocation = WindowStartupLocation.Manual;

            // Window-level styles reach every control in both layouts, including the buttons and
            // icons inside the pickers' templates.
            AddWindowStyles(sp, window);

            // A plain Panel stacks its children in the same cell, so the two layouts overlap. Only
            // the one whose IsClassicStyle or IsCapsuleStyle binding is true is visible. If both
            // were true, the capsule, added second, would draw on top.
            var root = new Panel();
            window.Content = root;

            // Each layout creates its own footer, pickers, transcript and copy-mode panel, so the
            // hidden layout still holds live instances that keep their bindings.
            root.Children.Add(BuildPanelLayout(sp, nameScope));
            root.Children.Add(BuildCapsuleLayout(sp, nameScope));

            window.EndInit();
            // The scope is attached after EndInit and then completed, so lookups for DragHandle,
            // StreamingScroller, LiveTranscriptScroller and the three Capsule-prefixed names can
            // resolve.
            NameScope.SetNameScope(window, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Within one Styles collection, a style added later wins where it sets the same property
        /// as an earlier matching style. For that reason, each state style (pointer-over, pressed,
        /// smart) is added after the base style it overrides.
        /// </summary>
        private static void AddWindowStyles(IServiceProvider sp, ListeningOverlayWindow window) {
            var styles = window.Styles;

            // Turns the flyout-trigger button found anywhere inside an overlay-picker FlyoutPicker
            // into a small bordered chip. MinHeight 0 removes any minimum height, so the chip is
            // only as tall as its content plus 2 px of padding above and below.
            styles.Add(new Style(x => x.OfType<FlyoutPicker>().Class("overlay-picker").Descendant().OfType<Button>().Class("flyout-trigger")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource(sp, "LineStrong")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2, 4, 2)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                }
            });

            // Template() reaches the PART_ContentPresenter inside the button's own template, which
            // paints the background and border. The same colors are set there too, so the state
            // styles below can change them on that element.
            styles.Add(new Style(x => x.OfType<FlyoutPicker>().Class("overlay-picker").Descendant().OfType<Button>().Class("flyout-trigger")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderBrushProperty, DynamicResource(sp, "LineStrong")),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                    new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(3)),
                }
            });

            // Hover gives the chip a sunken BgSunk fill and a fainter InkFaint border.
            styles.Add(new Style(x => x.OfType<FlyoutPicker>().Class("overlay-picker").Descendant().OfType<Button>().Class("flyout-trigger").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, DynamicResource(sp, "BgSunk")),
                    new Setter(ContentPresenter.BorderBrushProperty, DynamicResource(sp, "InkFaint")),
                }
            });

            // The smart class turns the trigger border to the Green resource. This style and the
            // next come after the generic pointer-over style, so the border stays green while
            // hovered instead of switching to InkFaint. The generic hover background still
            // applies.
            styles.Add(new Style(x => x.OfType<FlyoutPicker>().Class("overlay-picker").Class("smart").Descendant().OfType<Button>().Class("flyout-trigger")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BorderBrushProperty, DynamicResource(sp, "Green")),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                }
            });

            styles.Add(new Style(x => x.OfType<FlyoutPicker>().Class("overlay-picker").Class("smart").Descendant().OfType<Button>().Class("flyout-trigger").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BorderBrushProperty, DynamicResource(sp, "Green")),
                }
            });

            // Shrinks the picker's dropdown arrow icon to 8 by 8 and tints it with InkFaint.
            styles.Add(new Style(x => x.OfType<FlyoutPicker>().Class("overlay-picker").Descendant().OfType<PathIcon>().Class("flyout-arrow")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 8d),
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(TemplatedControl.ForegroundProperty, DynamicResource(sp, "InkFaint")),
                }
            });

            // Base shape shared by both capsule action buttons. A 999 corner radius is far larger
            // than the button height, which gives fully rounded ends. The hand cursor and centered
            // content apply to both variants.
            styles.Add(new Style(x => x.OfType<Button>().Class("capsule-btn")) {
                Setters = {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 8, 15, 8)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // The primary variant fills the presenter with Accent, draws text in AccentInk and has
            // no border. Its hover and pressed backgrounds below are fixed literal brushes, so
            // unlike Accent they do not follow changes to the theme resources.
            styles.Add(new Style(x => x.OfType<Button>().Class("capsule-btn-primary")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, DynamicResource(sp, "Accent")),
                    new Setter(ContentPresenter.ForegroundProperty, DynamicResource(sp, "AccentInk")),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("capsule-btn-primary").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD4FA6Fu)),
                    new Setter(ContentPresenter.ForegroundProperty, DynamicResource(sp, "AccentInk")),
                }
            });

            // Pressed is added after pointer-over. While the mouse button is held over the
            // control, both pseudo-classes are set, and the pressed background wins.
            styles.Add(new Style(x => x.OfType<Button>().Class("capsule-btn-primary").Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFAEDB3Fu)),
                    new Setter(ContentPresenter.ForegroundProperty, DynamicResource(sp, "AccentInk")),
                }
            });

            // The ghost variant is outlined: transparent fill, LineStrong border and Ink text.
            // Hover darkens the fill to BgSunk and the border to InkFaint.
            styles.Add(new Style(x => x.OfType<Button>().Class("capsule-btn-ghost")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderBrushProperty, DynamicResource(sp, "LineStrong")),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                    new Setter(ContentPresenter.ForegroundProperty, DynamicResource(sp, "Ink")),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("capsule-btn-ghost").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, DynamicResource(sp, "BgSunk")),
                    new Setter(ContentPresenter.BorderBrushProperty, DynamicResource(sp, "InkFaint")),
                    new Setter(ContentPresenter.ForegroundProperty, DynamicResource(sp, "Ink")),
                }
            });

            // Round, chrome-less icon buttons for the classic header. Their background lives on
            // the presenter, so hover shows BgSunk and pressed shows LineStrong. Pressed wins
            // because it is added later.
            styles.Add(new Style(x => x.OfType<Button>().Class("overlay-icon-btn")) {
                Setters = {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("overlay-icon-btn")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("overlay-icon-btn").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, DynamicResource(sp, "BgSunk")),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("overlay-icon-btn").Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, DynamicResource(sp, "LineStrong")),
                }
            });

            // Any Ellipse carrying the voice-pulse class loops its opacity from 1 down to 0.5 and
            // back every 1100 ms. The animation runs only while the class is present, which the
            // recording dot ties to IsVoicePulseActive.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("voice-pulse")) {
                Animations = {
                    new Animation {
                        Duration = TimeSpan.FromMilliseconds(1100),
                        IterationCount = IterationCount.Infinite,
                        Children = {
                            OpacityKeyFrame(0d, 1d),
                            OpacityKeyFrame(0.5d, 0.5d),
                            OpacityKeyFrame(1d, 1d),
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Builds the classic layout, shown only while IsClassicStyle is true. It is a rounded,
        /// clipped card whose DockPanel puts the footer and a hairline at the bottom and an
        /// Auto-row grid above them. Each part's visibility is bound to a view-model flag.
        /// </summary>
        private static Border BuildPanelLayout(IServiceProvider sp, NameScope nameScope) {
            var panelBorder = new Border {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
            };
            panelBorder.Bind(Visual.IsVisibleProperty, new Binding("IsClassicStyle"));
            BindResource(sp, panelBorder, Border.BackgroundProperty, "BgElev");
            BindResource(sp, panelBorder, Border.BorderBrushProperty, "LineStrong");
            BindResource(sp, panelBorder, Border.BoxShadowProperty, "ShadowOverlay");

            // DockPanel arranges children in insertion order. The footer docks first at the very
            // bottom, the separator docks above it, and the last child, the grid, fills the rest
            // because LastChildFill is true. Swapping these Add calls would put the separator
            // below the footer.
            var panelDock = new DockPanel { LastChildFill = true };
            panelBorder.Child = panelDock;

            var footer = new OverlayFooter { Margin = new Thickness(16, 4, 16, 8) };
            DockPanel.SetDock(footer, Dock.Bottom);
            panelDock.Children.Add(footer);

            var footerSeparator = new Border { Height = 1, Margin = new Thickness(16, 4, 16, 0) };
            DockPanel.SetDock(footerSeparator, Dock.Bottom);
            BindResource(sp, footerSeparator, Border.BackgroundProperty, "Line");
            panelDock.Children.Add(footerSeparator);

            // Auto rows size to their content, and a row whose children are all hidden collapses
            // to zero height. Combined with SizeToContent.Height, this makes the window shrink and
            // grow as flags toggle sections on and off.
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto") };
            panelDock.Children.Add(grid);

            // Row 0: drag handle with grip
            var dragHandle = new Border {
                Name = "DragHandle",
                Height = 20,
                CornerRadius = new CornerRadius(12, 12, 0, 0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Focusable = true,
            };
            // The handle is registered by name so it can be found through the window's NameScope.
            // Its transparent background, rather than none, makes the whole 20 px strip respond to
            // the pointer, not just the grip. Focusable lets it take keyboard focus.
            nameScope.Register("DragHandle", dragHandle);
            Grid.SetRow(dragHandle, 0);
            // The grip is a 36 by 4 bar centered in the strip. A CornerRadius of 2 is half its
            // height, so its ends are fully round.
            var grip = new Border {
                Width = 36,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(sp, grip, Border.BackgroundProperty, "LineStrong");
            dragHandle.Child = grip;
            grid.Children.Add(dragHandle);

            // Row 1: cancel button, waveform / streaming text, send button
            var headerGrid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(12, 0, 12, 0),
            };
            Grid.SetRow(headerGrid, 1);
            grid.Children.Add(headerGrid);

            // The cancel icon is bound to CancelCommand and has no visibility binding, so it stays
            // in the header in every state, including copy mode.
            var cancelIconButton = new Button {
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            Grid.SetColumn(cancelIconButton, 0);
            cancelIconButton.Classes.Add("overlay-icon-btn");
            cancelIconButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            SetTranslated(sp, cancelIconButton, ToolTip.TipProperty, "overlay.cancelTooltip");
            cancelIconButton.Content = CreateCircleIcon(sp, "InkFaint", "M8,8 L16,16 M16,8 L8,16", "InkMute", false);
            headerGrid.Children.Add(cancelIconButton);

            // The center cell is hidden in copy mode, where the row-7 copy-mode panel takes over.
            // Inside it, three children overlap in one cell and their own flags choose what shows.
            var centerGrid = new Grid();
            Grid.SetColumn(centerGrid, 1);
            centerGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsCopyMode"));
            headerGrid.Children.Add(centerGrid);

            // The streamed result replaces the waveform once HasResult is true. MaxHeight 56 keeps
            // the header compact; longer text can still scroll, but with the scrollbar hidden.
            // Horizontal scrolling is disabled so the text wraps to the column width instead of
            // growing sideways.
            var streamingScroller = new ScrollViewer {
                Name = "StreamingScroller",
                MaxHeight = 56,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            };
            nameScope.Register("StreamingScroller", streamingScroller);
            streamingScroller.Bind(Visual.IsVisibleProperty, new Binding("HasResult"));
            var streamingText = new TextBlock {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(4, 0, 4, 0),
            };
            streamingText.Bind(TextBlock.TextProperty, new Binding("ResultText"));
            BindResource(sp, streamingText, TextBlock.ForegroundProperty, "Ink");
            streamingScroller.Content = streamingText;
            centerGrid.Children.Add(streamingScroller);

            // Draws the WaveformBars data, with its look chosen by CurrentState, until a result
            // arrives.
            var waveform = new WaveformBar { Height = 30 };
            waveform.Bind(WaveformBar.WaveformDataProperty, new Binding("WaveformBars"));
            waveform.Bind(WaveformBar.BarStateProperty, new Binding("CurrentState"));
            waveform.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            // While IsLongPreparing is true, the long-preparing class fades the waveform from 1 to
            // 0.25 over 400 ms. FillMode.Forward holds the end value, and the setter keeps 0.25 as
            // the resting opacity. Removing the class drops both, so opacity returns to its
            // default.
            waveform.BindClass("long-preparing", new Binding("IsLongPreparing"), null);
            waveform.Styles.Add(new Style(x => x.OfType<WaveformBar>().Class("long-preparing")) {
                Animations = {
                    new Animation {
                        Duration = TimeSpan.FromMilliseconds(400),
                        FillMode = FillMode.Forward,
                        Children = {
                            OpacityKeyFrame(0d, 1d),
                            OpacityKeyFrame(1d, 0.25d),
                        }
                    }
                },
                Setters = {
                    new Setter(Visual.OpacityProperty, 0.25d),
                }
            });
            centerGrid.Children.Add(waveform);

            // This translated label overlaps the dimmed waveform while IsLongPreparing is true and
            // pulses between 0.5 and 1 every 1800 ms. The same flag hides statusText in row 2, so
            // only this label describes the state during that phase.
            var preparingText = new TextBlock {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            SetTranslated(sp, preparingText, TextBlock.TextProperty, "overlay.listening.preparing");
            BindResource(sp, preparingText, TextBlock.ForegroundProperty, "Blue");
            preparingText.Bind(Visual.IsVisibleProperty, new Binding("IsLongPreparing"));
            preparingText.BindClass("preparing-pulse", new Binding("IsLongPreparing"), null);
            preparingText.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("preparing-pulse")) {
                Animations = {
                    new Animation {
                        Duration = TimeSpan.FromMilliseconds(1800),
                        IterationCount = IterationCount.Infinite,
                        Children = {
                            OpacityKeyFrame(0d, 0.5d),
                            OpacityKeyFrame(0.5d, 1d),
                            OpacityKeyFrame(1d, 0.5d),
                        }
                    }
                }
            });
            centerGrid.Children.Add(preparingText);

            // The send icon's arrow path bends at 12,7, so round joins are requested; the cancel X
            // is two separate strokes with no bend and passes false. The send button is bound to
            // SendCommand and disappears once HasResult is true.
            var sendIconButton = new Button {
                Padding = new Thickness(4),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            Grid.SetColumn(sendIconButton, 2);
            sendIconButton.Classes.Add("overlay-icon-btn");
            sendIconButton.Bind(Button.CommandProperty, new Binding("SendCommand"));
            SetTranslated(sp, sendIconButton, ToolTip.TipProperty, "overlay.sendTooltip");
            sendIconButton.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            sendIconButton.Content = CreateCircleIcon(sp, "InkMute", "M12,17 L12,8 M8,12 L12,7 L16,12", "Ink", true);
            headerGrid.Children.Add(sendIconButton);

            // Row 2: pickers and status
            var statusDock = new DockPanel { Margin = new Thickness(16, 6, 16, 0) };
            Grid.SetRow(statusDock, 2);
            statusDock.Bind(Visual.IsVisibleProperty, new Binding("!IsCopyMode"));
            grid.Children.Add(statusDock);

            var pickers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            DockPanel.SetDock(pickers, Dock.Right);
            pickers.Children.Add(new OverlayLanguagePicker());
            pickers.Children.Add(new OverlayWorkspacePicker());
            statusDock.Children.Add(pickers);

            var statusStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            statusDock.Children.Add(statusStack);

            // statusText gives way to the preparing label during long preparing, and timerText
            // disappears once a result is shown.
            var statusText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            statusText.Bind(TextBlock.TextProperty, new Binding("StateText"));
            BindResource(sp, statusText, TextBlock.ForegroundProperty, "InkMute");
            statusText.Bind(Visual.IsVisibleProperty, new Binding("!IsLongPreparing"));
            statusStack.Children.Add(statusText);

            var timerText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            timerText.Bind(TextBlock.TextProperty, new Binding("ElapsedTimeText"));
            BindResource(sp, timerText, TextBlock.ForegroundProperty, "InkFaint");
            timerText.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            statusStack.Children.Add(timerText);

            // Row 3: notice
            var noticeText = CreateNoticeText(sp, 11);
            Grid.SetRow(noticeText, 3);
            noticeText.Margin = new Thickness(16, 2, 16, 0);
            grid.Children.Add(noticeText);

            // Row 5: live transcript separator
            var transcriptSeparator = new Border { Height = 1, Margin = new Thickness(16, 6, 16, 0) };
            Grid.SetRow(transcriptSeparator, 5);
            BindResource(sp, transcriptSeparator, Border.BackgroundProperty, "LineStrong");
            transcriptSeparator.Bind(Visual.IsVisibleProperty, new Binding("HasLiveTranscription"));
            grid.Children.Add(transcriptSeparator);

            // Row 6: live transcript
            var liveTranscriptScroller = new ScrollViewer {
                Name = "LiveTranscriptScroller",
                MaxHeight = 120,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(16, 4, 16, 10),
            };
            Grid.SetRow(liveTranscriptScroller, 6);
            nameScope.Register("LiveTranscriptScroller", liveTranscriptScroller);
            liveTranscriptScroller.Bind(Visual.IsVisibleProperty, new Binding("HasLiveTranscription"));
            liveTranscriptScroller.Content = new OverlayLiveTranscript();
            grid.Children.Add(liveTranscriptScroller);

            // Row 7: copy mode panel
            var copyModePanel = new OverlayCopyModePanel { Margin = new Thickness(12, 4, 12, 10) };
            Grid.SetRow(copyModePanel, 7);
            copyModePanel.Bind(Visual.IsVisibleProperty, new Binding("IsCopyMode"));
            grid.Children.Add(copyModePanel);

            return panelBorder;
        }

        /// <summary>
        /// Builds the capsule layout, shown while IsCapsuleStyle is true. It is a padded rounded
        /// card with the footer and action bar docked at the bottom. Above them, a vertical body
        /// stacks the header, waveform, notice, result card, delivered line and copy-mode panel.
        /// </summary>
        private static Border BuildCapsuleLayout(IServiceProvider sp, NameScope nameScope) {
            var capsuleBorder = new Border {
                CornerRadius = new CornerRadius(22),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Padding = new Thickness(18, 16, 18, 16),
            };
            capsuleBorder.Bind(Visual.IsVisibleProperty, new Binding("IsCapsuleStyle"));
            BindResource(sp, capsuleBorder, Border.BackgroundProperty, "BgElev");
            BindResource(sp, capsuleBorder, Border.BorderBrushProperty, "LineStrong");
            BindResource(sp, capsuleBorder, Border.BoxShadowProperty, "ShadowOverlay");

            // As in the classic layout, docking follows insertion order: footer first at the
            // bottom, action bar above it, and the body, added last, fills the remainder.
            var capsuleDock = new DockPanel { LastChildFill = true };
            capsuleBorder.Child = capsuleDock;

            var footer = new OverlayFooter { Margin = new Thickness(2, 12, 2, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            capsuleDock.Children.Add(footer);

            // Bottom bar: language picker and action buttons
            var actionsGrid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 14, 0, 0),
            };
            DockPanel.SetDock(actionsGrid, Dock.Bottom);
            capsuleDock.Children.Add(actionsGrid);

            // The language picker on the left is hidden in copy mode. The star column between it
            // and the buttons absorbs the spare width, keeping the buttons at the right edge.
            var languagePicker = new OverlayLanguagePicker { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(languagePicker, 0);
            languagePicker.Bind(Visual.IsVisibleProperty, new Binding("!IsCopyMode"));
            actionsGrid.Children.Add(languagePicker);

            var actionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetColumn(actionButtons, 2);
            actionsGrid.Children.Add(actionButtons);

            // The primary button calls SendCommand, the same command as the classic send icon, and
            // hides once a result exists. The ghost cancel button calls CancelCommand and stays
            // visible in every state.
            var stopInjectButton = new Button();
            stopInjectButton.Classes.Add("capsule-btn");
            stopInjectButton.Classes.Add("capsule-btn-primary");
            SetTranslated(sp, stopInjectButton, ContentControl.ContentProperty, "overlay.stopInject");
            stopInjectButton.Bind(Button.CommandProperty, new Binding("SendCommand"));
            stopInjectButton.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            actionButtons.Children.Add(stopInjectButton);

            var cancelButton = new Button();
            cancelButton.Classes.Add("capsule-btn");
            cancelButton.Classes.Add("capsule-btn-ghost");
            SetTranslated(sp, cancelButton, ContentControl.ContentProperty, "common.cancel");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            actionButtons.Children.Add(cancelButton);

            var body = new StackPanel { Spacing = 12 };
            capsuleDock.Children.Add(body);

            // Header: state dots, status, workspace picker and timer
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            body.Children.Add(headerGrid);

            // A transparent background makes the empty part of the handle hit-testable. The
            // Capsule prefix keeps its name distinct from the classic DragHandle in the shared
            // scope.
            var capsuleDragHandle = new Border {
                Name = "CapsuleDragHandle",
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Focusable = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameScope.Register("CapsuleDragHandle", capsuleDragHandle);
            Grid.SetColumn(capsuleDragHandle, 0);
            headerGrid.Children.Add(capsuleDragHandle);

            var stateStack = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            capsuleDragHandle.Child = stateStack;

            // Three dots overlap in a 12 by 12 panel, each shown by its own flag. The 11 px
            // recording dot also pulses through voice-pulse while IsVoicePulseActive is true; the
            // 9 px preparing and processing dots do not animate.
            var dots = new Panel { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
            stateStack.Children.Add(dots);

            var recordingDot = new Ellipse { Width = 11, Height = 11 };
            BindResource(sp, recordingDot, Shape.FillProperty, "Coral");
            recordingDot.Bind(Visual.IsVisibleProperty, new Binding("IsListening"));
            recordingDot.BindClass("voice-pulse", new Binding("IsVoicePulseActive"), null);
            dots.Children.Add(recordingDot);

            var preparingDot = new Ellipse { Width = 9, Height = 9 };
            BindResource(sp, preparingDot, Shape.FillProperty, "Amber");
            preparingDot.Bind(Visual.IsVisibleProperty, new Binding("IsPreparing"));
            dots.Children.Add(preparingDot);

            var processingDot = new Ellipse { Width = 9, Height = 9 };
            BindResource(sp, processingDot, Shape.FillProperty, "AccentText");
            processingDot.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
            dots.Children.Add(processingDot);

            var statusText = new TextBlock {
                FontSize = 13.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StateText"));
            BindResource(sp, statusText, TextBlock.ForegroundProperty, "Ink");
            stateStack.Children.Add(statusText);

            var headerRight = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(headerRight, 1);
            headerGrid.Children.Add(headerRight);

            headerRight.Children.Add(new OverlayWorkspacePicker { VerticalAlignment = VerticalAlignment.Center });

            // The timer uses the MonoFont resource so changing digits keep a steady width. It
            // hides once a result is shown.
            var timerText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            timerText.Bind(TextBlock.TextProperty, new Binding("ElapsedTimeText"));
            BindResource(sp, timerText, TextBlock.FontFamilyProperty, "MonoFont");
            BindResource(sp, timerText, TextBlock.ForegroundProperty, "InkFaint");
            timerText.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            headerRight.Children.Add(timerText);

            // Waveform
            var waveform = new WaveformBar { Height = 34 };
            waveform.Bind(WaveformBar.WaveformDataProperty, new Binding("WaveformBars"));
            waveform.Bind(WaveformBar.BarStateProperty, new Binding("CurrentState"));
            waveform.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            body.Children.Add(waveform);

            // Notice
            body.Children.Add(CreateNoticeText(sp, 11.5));

            // Result / live transcript card
            var card = new Border {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                MinHeight = 60,
            };
            // The card is hidden in copy mode. MinHeight 60 keeps it from shrinking to a sliver
            // when its text is short or a single line.
            card.Bind(Visual.IsVisibleProperty, new Binding("!IsCopyMode"));
            BindResource(sp, card, Border.BackgroundProperty, "BgSunk");
            BindResource(sp, card, Border.BorderBrushProperty, "Line");
            body.Children.Add(card);

            // cardPanel overlaps the result scroller (HasResult) and the live panel (!HasResult),
            // so exactly one shows. Inside the live panel, the transcript and the StateText
            // placeholder are split the same way by HasLiveTranscription.
            var cardPanel = new Panel();
            card.Child = cardPanel;

            var resultScroller = new ScrollViewer {
                Name = "CapsuleResultScroller",
                MaxHeight = 150,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            nameScope.Register("CapsuleResultScroller", resultScroller);
            resultScroller.Bind(Visual.IsVisibleProperty, new Binding("HasResult"));
            // The result wraps and scrolls past 150 px. A fixed LineHeight of 21 gives even
            // spacing, so about seven lines fit before scrolling starts (7 × 21 = 147).
            var resultText = new TextBlock {
                FontSize = 14.5,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap,
            };
            resultText.Bind(TextBlock.TextProperty, new Binding("ResultText"));
            BindResource(sp, resultText, TextBlock.ForegroundProperty, "Ink");
            resultScroller.Content = resultText;
            cardPanel.Children.Add(resultScroller);

            var livePanel = new Panel();
            livePanel.Bind(Visual.IsVisibleProperty, new Binding("!HasResult"));
            cardPanel.Children.Add(livePanel);

            var liveTranscriptScroller = new ScrollViewer {
                Name = "CapsuleLiveTranscriptScroller",
                MaxHeight = 130,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            nameScope.Register("CapsuleLiveTranscriptScroller", liveTranscriptScroller);
            liveTranscriptScroller.Bind(Visual.IsVisibleProperty, new Binding("HasLiveTranscription"));
            liveTranscriptScroller.Content = new OverlayLiveTranscript();
            livePanel.Children.Add(liveTranscriptScroller);

            var placeholderText = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            placeholderText.Bind(TextBlock.TextProperty, new Binding("StateText"));
            BindResource(sp, placeholderText, TextBlock.ForegroundProperty, "InkFaint");
            placeholderText.Bind(Visual.IsVisibleProperty, new Binding("!HasLiveTranscription"));
            livePanel.Children.Add(placeholderText);

            // Delivered confirmation
            var deliveredStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The delivered confirmation appears under the card while IsDeliveredState is true.
            deliveredStack.Bind(Visual.IsVisibleProperty, new Binding("IsDeliveredState"));
            body.Children.Add(deliveredStack);

            // The 15 px Viewbox scales the 24-unit canvas by 15/24 = 0.625, so the 2.4 stroke
            // renders about 1.5 px thick.
            var checkIcon = new Viewbox { Width = 15, Height = 15, VerticalAlignment = VerticalAlignment.Center };
            var checkCanvas = new Canvas { Width = 24, Height = 24 };
            checkIcon.Child = checkCanvas;
            var checkPath = new Path {
                Data = Geometry.Parse("M5,13 L10,18 L19,7"),
                StrokeThickness = 2.4,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
            };
            BindResource(sp, checkPath, Shape.StrokeProperty, "AccentText");
            checkCanvas.Children.Add(checkPath);
            deliveredStack.Children.Add(checkIcon);

            var deliveredText = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            SetTranslated(sp, deliveredText, TextBlock.TextProperty, "overlay.deliveredCopied");
            BindResource(sp, deliveredText, TextBlock.ForegroundProperty, "AccentText");
            deliveredStack.Children.Add(deliveredText);

            // Copy mode panel
            var copyModePanel = new OverlayCopyModePanel { Margin = new Thickness(0, 2, 0, 0) };
            // The copy-mode panel takes the card's place while IsCopyMode is true.
            copyModePanel.Bind(Visual.IsVisibleProperty, new Binding("IsCopyMode"));
            body.Children.Add(copyModePanel);

            return capsuleBorder;
        }

        /// <summary>
        /// Builds the workspace notice used by both layouts, at 11 and 11.5 px. Its text and
        /// visibility both follow ResolvedWorkspaceText, and IsNotNullOrEmpty hides it when that
        /// text is null or empty. Overflowing text is trimmed with an ellipsis instead of wrapping.
        /// </summary>
        private static TextBlock CreateNoticeText(IServiceProvider sp, double fontSize) {
            var notice = new TextBlock {
                FontSize = fontSize,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            notice.Bind(TextBlock.TextProperty, new Binding("ResolvedWorkspaceText"));
            notice.Bind(Visual.IsVisibleProperty, new Binding("ResolvedWorkspaceText") { Converter = StringConverters.IsNotNullOrEmpty });
            // The color comes from local styles rather than a direct Foreground value, because a
            // local value would outrank style setters and the warn class could no longer switch
            // it. The warn style is added second, so Amber replaces Green whenever
            // IsWorkspaceWarning is true.
            notice.BindClass("warn", new Binding("IsWorkspaceWarning"), null);
            notice.Styles.Add(new Style(x => x.OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, DynamicResource(sp, "Green")),
                }
            });
            notice.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("warn")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, DynamicResource(sp, "Amber")),
                }
            });
            return notice;
        }

        /// <summary>
        /// Draws a stroked ring and a stroked glyph on a 24-unit canvas scaled into 20 px, so glyph
        /// data is written in 0 to 24 units. At 20/24 ≈ 0.83, the 2-unit glyph stroke renders about
        /// 1.7 px. Both strokes take their brushes from resource keys.
        /// </summary>
        private static Viewbox CreateCircleIcon(IServiceProvider sp, string ringBrushKey, string glyphData, string glyphBrushKey, bool roundJoin) {
            var viewbox = new Viewbox { Width = 20, Height = 20 };
            var canvas = new Canvas { Width = 24, Height = 24 };
            viewbox.Child = canvas;

            // A transparent fill, rather than none, makes the inside of the ring hit-testable as
            // well as its outline.
            var ring = new Ellipse {
                Width = 24,
                Height = 24,
                StrokeThickness = 1.6,
                Fill = Brushes.Transparent,
            };
            BindResource(sp, ring, Shape.StrokeProperty, ringBrushKey);
            canvas.Children.Add(ring);

            var glyph = new Path {
                Data = Geometry.Parse(glyphData),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
            };
            // Round joins matter only where a path bends; callers pass true only for glyphs with
            // corners.
            if (roundJoin) {
                glyph.StrokeJoin = PenLineJoin.Round;
            }
            BindResource(sp, glyph, Shape.StrokeProperty, glyphBrushKey);
            canvas.Children.Add(glyph);

            return viewbox;
        }

        /// <summary>
        /// Cue is a fraction of the animation's Duration, from 0 to 1. In the 1100 ms voice pulse,
        /// cue 0.5 lands at 550 ms; in the 1800 ms preparing pulse, at 900 ms.
        /// </summary>
        private static KeyFrame OpacityKeyFrame(double cue, double opacity) {
            return new KeyFrame {
                Cue = new Cue(cue),
                Setters = { new Setter(Visual.OpacityProperty, opacity) },
            };
        }

        /// <summary>
        /// Resolves a theme resource key through DynamicResourceExtension with the given provider
        /// and returns the resulting binding. That binding keeps following the resource, so a
        /// resource change updates the value without rebuilding the tree. It serves both as a style
        /// setter value and as a direct binding.
        /// </summary>
        private static BindingBase DynamicResource(IServiceProvider sp, string key) {
            return new DynamicResourceExtension(key).ProvideValue(sp);
        }

        /// <summary>
        /// Binds rather than sets, so the control follows later changes to the resource under that
        /// key.
        /// </summary>
        private static void BindResource(IServiceProvider sp, AvaloniaObject target, AvaloniaProperty property, string key) {
            target.Bind(property, DynamicResource(sp, key));
        }

        /// <summary>
        /// TranslateExtension may yield either a binding or a plain value. A binding is attached so
        /// the text can change later; anything else is set once as a local value.
        /// </summary>
        private static void SetTranslated(IServiceProvider sp, AvaloniaObject target, AvaloniaProperty property, string key) {
            object value = new TranslateExtension { Key = key }.ProvideValue(sp);
            if (value is BindingBase binding) {
                target.Bind(property, binding);
            } else {
                target.SetValue(property, value);
            }
        }
    }
}
