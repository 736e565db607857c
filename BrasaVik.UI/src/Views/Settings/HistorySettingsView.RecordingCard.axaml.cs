/*
 * Builds, in code, a clickable card for one history entry. The card is a button whose command
 * comes from the nearest ItemsControl's DataContext and whose parameter is the entry itself.
 * Inside it, a three-column grid holds a media icon picked by the entry's Type, a details column
 * showing Title, Badge and Subtitle, and a play glyph on the right. Every other binding has no
 * explicit source, so it resolves against the DataContext the returned button receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BrasaVik.Abstractions.Recording;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrasaVik.UI.Views.Settings;

public partial class HistorySettingsView : UserControl
{
    /// <summary>
    /// The entry object must expose Type, Title, Badge and Subtitle for the bindings below to show
    /// anything.
    /// </summary>
    private Control BuildHistoryEntryCard()
    {
        var cardButton = new Button();
        cardButton.Classes.Add("history-card-button");
        // The button's own DataContext is the entry, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext instead. If no such ancestor exists, the binding
        // stays unresolved and clicking does nothing.
        cardButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenRowCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding targets the DataContext itself, so OpenRowCommand receives the whole
        // entry object as its parameter.
        cardButton.Bind(Button.CommandParameterProperty, new Binding());

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(16, 16, 16, 16)
        };
        card.Classes.Add("card-v2");
        card.Classes.Add("history-card");
        cardButton.Content = card;

        // The Auto/Star/Auto layout lets the icon and play columns take their natural width while
        // the details column absorbs all remaining space.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        card.Child = grid;

        var mediaTile = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        mediaTile.Classes.Add("media-tile");
        Grid.SetColumn(mediaTile, 0);
        grid.Children.Add(mediaTile);

        // Icons are drawn in a 24-unit canvas and scaled by the Viewbox to 22 pixels, a factor of
        // 22/24. Stretch.None keeps each path's own coordinates inside that canvas.
        var mediaCanvas = new Canvas
        {
            Width = 24,
            Height = 24
        };
        mediaTile.Child = new Viewbox
        {
            Width = 22,
            Height = 22,
            Child = mediaCanvas
        };

        var filmIcon = new Path
        {
            Stretch = Stretch.None,
            Data = FindGeometry("IconFilm")
        };
        filmIcon.Classes.Add("icon");
        // Both icons share one canvas and overlap. Equal shows the film icon only for Meeting and
        // the file icon only for FileImport, so any other Type leaves the tile empty.
        filmIcon.Bind(Visual.IsVisibleProperty, new Binding("Type")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = RecordingType.Meeting
        });
        mediaCanvas.Children.Add(filmIcon);

        var fileIcon = new Path
        {
            Stretch = Stretch.None,
            Data = FindGeometry("IconFile")
        };
        fileIcon.Classes.Add("icon");
        fileIcon.Bind(Visual.IsVisibleProperty, new Binding("Type")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = RecordingType.FileImport
        });
        mediaCanvas.Children.Add(fileIcon);

        var details = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(14, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        details.Children.Add(titleRow);

        var projectName = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        projectName.Bind(TextBlock.TextProperty, new Binding("Title"));
        // A resource observable rather than a one-time lookup, so the foreground follows later
        // changes to the "Ink" resource.
        projectName.Bind(TextBlock.ForegroundProperty, projectName.GetResourceObservable("Ink"));
        titleRow.Children.Add(projectName);

        var typeChip = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        typeChip.Classes.Add("chip");
        var typeText = new TextBlock();
        typeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        typeChip.Child = typeText;
        titleRow.Children.Add(typeChip);

        var meta = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        };
        meta.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        meta.Classes.Add("mono");
        meta.Bind(TextBlock.ForegroundProperty, meta.GetResourceObservable("InkFaint"));
        details.Children.Add(meta);

        var playAffordance = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        playAffordance.Classes.Add("play-affordance");
        Grid.SetColumn(playAffordance, 2);
        grid.Children.Add(playAffordance);

        var playCanvas = new Canvas
        {
            Width = 24,
            Height = 24
        };
        // The same 24-unit canvas is shrunk to 14 pixels here, a factor of 14/24.
        playAffordance.Child = new Viewbox
        {
            Width = 14,
            Height = 14,
            Child = playCanvas
        };

        var playIcon = new Path
        {
            Stretch = Stretch.None
        };
        playIcon.Classes.Add("icon-fill");
        // Fill tracks the "Accent" resource the same way the text colours track theirs.
        playIcon.Bind(Shape.FillProperty, playIcon.GetResourceObservable("Accent"));
        playIcon.Data = FindGeometry("IconPlay");
        playCanvas.Children.Add(playIcon);

        // The button, not the border, is returned, so the whole card surface is the click target.
        return cardButton;
    }

}
