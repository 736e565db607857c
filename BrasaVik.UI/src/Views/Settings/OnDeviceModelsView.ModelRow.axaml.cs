/*
 * Builds in code the card for one on-device model in the settings list. Every value that changes
 * per model comes from a binding resolved against the card's inherited data context; nothing is
 * set from the model directly. Translate turns a localization key into something that can be
 * bound, so each localized label or tooltip is attached the same way as the data bindings.
 * BuildModelRowCard lays out a grid of four auto-height rows: a header with the name, size chip,
 * in-use pill and action buttons; the description; speed and accuracy ratings; and a download
 * progress bar. The llm flag only changes which two rating properties are read. The data context
 * must supply Info, SizeDisplay, IsActive, IsDownloaded, IsDownloadEnabled, IsDownloading,
 * DownloadProgress, DownloadCommand and DeleteCommand for every binding here to resolve.
 */
#pragma warning disable

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
namespace BrasaVik.UI.Views.Settings;

public partial class OnDeviceModelsView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Returns a binding for a localized string so the caller can assign it through the binding
    /// indexer, the same way as the data bindings in the card.
    /// </summary>
    private static global::Avalonia.Data.BindingBase Translate(string key, IServiceProvider serviceProvider)
    {
        // The service provider handed to BuildModelRowCard is passed through to the markup
        // extension, so the extension resolves in that context.
        var value = new TranslateExtension { Key = key }.ProvideValue(serviceProvider);
        // If the extension already produced a binding, it is used as is. Any other result, such as
        // a plain value, is wrapped in a Binding whose Source is that value, because the "!"
        // property indexers accept only a BindingBase.
        return value as global::Avalonia.Data.BindingBase ?? new global::Avalonia.Data.Binding { Source = value };
    }

    /// <summary>
    /// Each call creates a new, independent control tree and sets no DataContext, so all bindings
    /// resolve against whatever context the card inherits where it is placed. With the default llm
    /// = false, the rating rows read Info.Speed and Info.Accuracy; with true, they read
    /// Info.SpeedRating and Info.AccuracyRating.
    /// </summary>
    private static global::Avalonia.Controls.Border BuildModelRowCard(IServiceProvider serviceProvider, bool llm = false)
        => new global::Avalonia.Controls.Border() {
            Classes = {
                "card-v2"
            },
            Padding = new global::Avalonia.Thickness(14, 12, 14, 12),
            Margin = new global::Avalonia.Thickness(0, 0, 0, 8),
            Child = new global::Avalonia.Controls.Grid() {
                // Column 0 is star-sized and takes whatever width is left. Column 1 is Auto and
                // sizes to the action buttons, so the buttons stay at the right edge while the
                // header on the left gets the remainder.
                ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions {
                    new global::Avalonia.Controls.ColumnDefinition() {
                        Width = new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)
                    },
                    new global::Avalonia.Controls.ColumnDefinition() {
                        Width = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)
                    }
                },
                RowDefinitions = new global::Avalonia.Controls.RowDefinitions {
                    // All four rows are Auto-sized, so a row whose only child is hidden (for
                    // example the progress bar when nothing is downloading) takes no height. Row 0
                    // holds the header and buttons, row 1 the description, row 2 the ratings and
                    // row 3 the progress bar.
                    new global::Avalonia.Controls.RowDefinition() {
                        Height = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)
                    },
                    new global::Avalonia.Controls.RowDefinition() {
                        Height = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)
                    },
                    new global::Avalonia.Controls.RowDefinition() {
                        Height = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)
                    },
                    new global::Avalonia.Controls.RowDefinition() {
                        Height = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)
                    }
                },
                Children = {
                    new global::Avalonia.Controls.StackPanel() {
                        // No Grid.Row or Grid.Column is set, so this header panel falls into the
                        // default cell: row 0, column 0.
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        Children = {
                            new global::Avalonia.Controls.TextBlock() {
                                // The name is cut to 180 pixels with a character ellipsis. The
                                // tooltip is bound to the same DisplayName so a truncated name can
                                // still be read in full.
                                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Info.DisplayName"),
                                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                                [!global::Avalonia.Controls.TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension {
                                    ResourceKey = "Ink"
                                },
                                [!global::Avalonia.Controls.ToolTip.TipProperty] = new global::Avalonia.Data.Binding("Info.DisplayName"),
                                Width = 180,
                                TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
                                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                            },
                            new global::Avalonia.Controls.Border() {
                                Classes = {
                                    "chip"
                                },
                                Child = new global::Avalonia.Controls.TextBlock() {
                                    // Shows SizeDisplay exactly as the data context formats it; no
                                    // converter is applied here.
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("SizeDisplay")
                                }
                            },
                            new global::Avalonia.Controls.Border() {
                                // The pill is visible only while IsActive is true. Its tooltip and
                                // its text come from two different localization keys.
                                Classes = {
                                    "in-use-pill"
                                },
                                [!global::Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding("IsActive"),
                                [!global::Avalonia.Controls.ToolTip.TipProperty] = Translate("settings.aiModels.inUse.globalDefault", serviceProvider),
                                Child = new global::Avalonia.Controls.TextBlock() {
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = Translate("settings.aiModels.inUse", serviceProvider)
                                }
                            }
                        }
                    },
                    new global::Avalonia.Controls.StackPanel() {
                        // Placed in column 1 of row 0, the Auto column, so the panel's width is
                        // set by whichever buttons are currently visible.
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        Children = {
                            new global::Avalonia.Controls.Button() {
                                // The "!" prefix negates the bound value, so this button shows
                                // only while IsDownloaded is false. Visibility and enablement are
                                // bound separately: the button can be visible but disabled when
                                // IsDownloadEnabled is false.
                                [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("DownloadCommand"),
                                [!global::Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding("!IsDownloaded"),
                                [!global::Avalonia.Input.InputElement.IsEnabledProperty] = new global::Avalonia.Data.Binding("IsDownloadEnabled"),
                                Classes = {
                                    "btn",
                                    "btn-ghost",
                                    "btn-sm"
                                },
                                [!global::Avalonia.Controls.ToolTip.TipProperty] = Translate("common.download", serviceProvider),
                                Content = new global::Avalonia.Controls.StackPanel() {
                                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                                    Spacing = 6,
                                    Children = {
                                        new global::Avalonia.Controls.Viewbox() {
                                            // The Viewbox scales the 24×24 icon canvas to 15×15, a
                                            // factor of 15/24 = 0.625. The path geometry is taken
                                            // from the IconDownload resource, so the icon can be
                                            // replaced without touching this code.
                                            Width = 15,
                                            Height = 15,
                                            Child = new global::Avalonia.Controls.Canvas() {
                                                Width = 24,
                                                Height = 24,
                                                Children = {
                                                    new global::Avalonia.Controls.Shapes.Path() {
                                                        Classes = {
                                                            "icon-action"
                                                        },
                                                        Width = 24,
                                                        Height = 24,
                                                        [!global::Avalonia.Controls.Shapes.Path.DataProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension {
                                                            ResourceKey = "IconDownload"
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new global::Avalonia.Controls.TextBlock() {
                                            [!global::Avalonia.Controls.TextBlock.TextProperty] = Translate("common.download", serviceProvider),
                                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                                        }
                                    }
                                }
                            },
                            new global::Avalonia.Controls.Button() {
                                // Delete shows only when both inputs of the And converter are
                                // true. Downloaded and not active gives true AND true, so the
                                // button is visible. Downloaded but active gives true AND false,
                                // so the model in use offers no delete. Not downloaded gives
                                // false, and the download button shows instead. Because download
                                // needs IsDownloaded false and delete needs it true, the two
                                // buttons are never visible at the same time.
                                [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("DeleteCommand"),
                                [!global::Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.MultiBinding() {
                                    Converter = global::Avalonia.Data.Converters.BoolConverters.And,
                                    Bindings = {
                                        new global::Avalonia.Data.Binding("IsDownloaded"),
                                        new global::Avalonia.Data.Binding("!IsActive")
                                    }
                                },
                                Classes = {
                                    "btn-icon",
                                    "row-action"
                                },
                                [!global::Avalonia.Controls.ToolTip.TipProperty] = Translate("common.delete", serviceProvider),
                                Content = new global::Avalonia.Controls.Viewbox() {
                                    // Same 24-unit icon canvas as the download icon, scaled to
                                    // 16×16 here (16/24 ≈ 0.67). The path uses the danger icon
                                    // class.
                                    Width = 16,
                                    Height = 16,
                                    Child = new global::Avalonia.Controls.Canvas() {
                                        Width = 24,
                                        Height = 24,
                                        Children = {
                                            new global::Avalonia.Controls.Shapes.Path() {
                                                Classes = {
                                                    "icon-danger"
                                                },
                                                Width = 24,
                                                Height = 24,
                                                [!global::Avalonia.Controls.Shapes.Path.DataProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension {
                                                    ResourceKey = "IconTrash"
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new global::Avalonia.Controls.TextBlock() {
                        // Spans both columns so the wrapped description uses the full card width,
                        // including the space under the action buttons.
                        [global::Avalonia.Controls.Grid.RowProperty] = 1,
                        [global::Avalonia.Controls.Grid.ColumnSpanProperty] = 2,
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Info.Description"),
                        [!global::Avalonia.Controls.TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension {
                            // Uses the muted ink resource so the description reads as secondary
                            // text beneath the name.
                            ResourceKey = "InkMute"
                        },
                        FontSize = 12.5,
                        TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                        Margin = new global::Avalonia.Thickness(0, 8, 0, 0)
                    },
                    new global::Avalonia.Controls.StackPanel() {
                        // The ratings row also spans both columns. It is left-aligned so the two
                        // rating groups stay packed together rather than stretching across the
                        // card.
                        [global::Avalonia.Controls.Grid.RowProperty] = 2,
                        [global::Avalonia.Controls.Grid.ColumnSpanProperty] = 2,
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 14,
                        Margin = new global::Avalonia.Thickness(0, 8, 0, 0),
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                        Children = {
                            new global::Avalonia.Controls.StackPanel() {
                                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 4,
                                Children = {
                                    new global::Avalonia.Controls.TextBlock() {
                                        // Each label has a fixed width (50 here, 62 for accuracy),
                                        // so the rating that follows starts at the same offset in
                                        // every card.
                                        [!global::Avalonia.Controls.TextBlock.TextProperty] = Translate("settings.onDeviceModels.speedLabel", serviceProvider),
                                        Classes = {
                                            "mono-label"
                                        },
                                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                                        Width = 50
                                    },
                                    new global::Avalonia.Controls.TextBlock() {
                                        // The llm flag picks the property path when the card is
                                        // built, not through a binding. RatingDotsConverter turns
                                        // the bound rating into the text that is shown.
                                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding(llm ? "Info.SpeedRating" : "Info.Speed") {
                                            Converter = global::BrasaVik.UI.Converters.RatingDotsConverter.Instance
                                        },
                                        [!global::Avalonia.Controls.TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension {
                                            ResourceKey = "Blue"
                                        },
                                        FontSize = 8,
                                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                                    }
                                }
                            },
                            new global::Avalonia.Controls.StackPanel() {
                                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 4,
                                Children = {
                                    new global::Avalonia.Controls.TextBlock() {
                                        [!global::Avalonia.Controls.TextBlock.TextProperty] = Translate("settings.onDeviceModels.accuracyLabel", serviceProvider),
                                        Classes = {
                                            "mono-label"
                                        },
                                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                                        Width = 62
                                    },
                                    new global::Avalonia.Controls.TextBlock() {
                                        // Mirrors the speed rating: llm picks Info.AccuracyRating
                                        // over Info.Accuracy. The same converter is used, drawn in
                                        // the "Green" resource colour.
                                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding(llm ? "Info.AccuracyRating" : "Info.Accuracy") {
                                            Converter = global::BrasaVik.UI.Converters.RatingDotsConverter.Instance
                                        },
                                        [!global::Avalonia.Controls.TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension {
                                            ResourceKey = "Green"
                                        },
                                        FontSize = 8,
                                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                                    }
                                }
                            }
                        }
                    },
                    new global::Avalonia.Controls.ProgressBar() {
                        // Sits in row 3 and shows only while IsDownloading is true. With Minimum 0
                        // and Maximum 1, DownloadProgress is read as a fraction: 0.25 fills a
                        // quarter of the bar and 1 fills it completely.
                        [global::Avalonia.Controls.Grid.RowProperty] = 3,
                        [global::Avalonia.Controls.Grid.ColumnSpanProperty] = 2,
                        [!global::Avalonia.Controls.Primitives.RangeBase.ValueProperty] = new global::Avalonia.Data.Binding("DownloadProgress"),
                        [!global::Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding("IsDownloading"),
                        Maximum = 1,
                        Minimum = 0,
                        Margin = new global::Avalonia.Thickness(0, 8, 0, 0)
                    }
                }
            }
        };
}
