/*
 * Builds, in code, the card shown for one history entry: a bordered two-column grid with a context
 * menu, whose left column stacks a status row, an error line, the entry text and a footer, and
 * whose right column holds a detail button. Most bindings use paths relative to the card's own
 * DataContext, the history item. Retry and open-drawer commands instead go through
 * CreateViewModelBinding to the DataContext of the nearest ItemsControl ancestor, and pass the
 * item itself as the parameter. Visible strings come from BindTranslation, which evaluates a
 * TranslateExtension with the service provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrasaVik.Core;
using BrasaVik.UI.Localization;
using BrasaVik.UI.Services;
using BrasaVik.UI.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Path = Avalonia.Controls.Shapes.Path;
namespace BrasaVik.UI.Views.Settings;
public partial class HistorySettingsView : UserControl
{
    /// <summary>
    /// Nothing here sets a DataContext, so every relative binding stays unresolved until the
    /// returned card gets one. The service provider is used only to evaluate the translation
    /// extensions.
    /// </summary>
    private Control BuildHistoryItemCard(IServiceProvider serviceProvider)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(16)
        };
        card.Classes.Add("card-v2");
        card.Classes.Add("history-card");

        var contextMenu = new ContextMenu();
        card.ContextMenu = contextMenu;

        var viewDetailItem = new MenuItem();
        BindTranslation(viewDetailItem, MenuItem.HeaderProperty, "settings.historyView.viewDetailMenu", serviceProvider);
        viewDetailItem.Classes.Add("view-detail-menu");
        // The handler is registered for both the direct and the bubbling route, so it runs for
        // this item's Click. Unlike the copy entries below, this entry has no command binding.
        viewDetailItem.AddHandler(MenuItem.ClickEvent, OnViewDetailClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        contextMenu.Items.Add(viewDetailItem);

        contextMenu.Items.Add(new Separator());

        var copyFinalItem = new MenuItem();
        BindTranslation(copyFinalItem, MenuItem.HeaderProperty, "settings.history.copyFinalContent", serviceProvider);
        // The copy commands resolve against the card's own DataContext, not the list's view model,
        // so each card copies its own record.
        copyFinalItem.Bind(MenuItem.CommandProperty, new Binding("CopyFinalContentCommand"));
        contextMenu.Items.Add(copyFinalItem);

        var copyRawItem = new MenuItem();
        BindTranslation(copyRawItem, MenuItem.HeaderProperty, "settings.history.copyRawTranscription", serviceProvider);
        copyRawItem.Bind(MenuItem.CommandProperty, new Binding("CopyRawTranscriptionCommand"));
        contextMenu.Items.Add(copyRawItem);

        contextMenu.Items.Add(new Separator());

        var copyAllItem = new MenuItem();
        BindTranslation(copyAllItem, MenuItem.HeaderProperty, "settings.history.copyAllRecordInfo", serviceProvider);
        copyAllItem.Bind(MenuItem.CommandProperty, new Binding("CopyAllMetadataCommand"));
        contextMenu.Items.Add(copyAllItem);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        card.Child = grid;

        var content = new StackPanel
        {
            Spacing = 8,
            Background = Brushes.Transparent
        };
        Grid.SetColumn(content, 0);
        content.Classes.Add("expandable-content");
        grid.Children.Add(content);

        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // Hiding this row also hides the uploading indicator and retry button inside it, whatever
        // their own visibility bindings say.
        statusRow.Bind(Visual.IsVisibleProperty, new Binding("ShowStatusBadge"));
        content.Children.Add(statusRow);

        var statusChip = new Border();
        statusChip.Classes.Add("chip");
        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusBadgeText"));
        statusChip.Child = statusText;
        statusRow.Children.Add(statusChip);

        var uploadingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        uploadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsUploading"));
        statusRow.Children.Add(uploadingPanel);

        uploadingPanel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 14,
            Height = 14
        });

        var uploadingText = new TextBlock { FontSize = 11 };
        BindTranslation(uploadingText, TextBlock.TextProperty, "settings.historyView.uploadingSlowNetwork", serviceProvider);
        // A resource observable is used rather than a one-time lookup, so the brush follows later
        // changes to the "InkMute" resource.
        uploadingText.Bind(TextBlock.ForegroundProperty, uploadingText.GetResourceObservable("InkMute"));
        uploadingPanel.Children.Add(uploadingText);

        var retryButton = new Button
        {
            FontSize = 11,
            Padding = new Thickness(10, 4, 10, 4)
        };
        retryButton.Classes.Add("btn");
        retryButton.Classes.Add("btn-ghost");
        retryButton.Classes.Add("btn-sm");
        BindTranslation(retryButton, ContentControl.ContentProperty, "settings.historyView.retryTranscription", serviceProvider);
        retryButton.Bind(Visual.IsVisibleProperty, new Binding("IsFailedUpload"));
        // The command comes from the list's view model, and the empty Binding on the next line
        // passes the card's DataContext, the item itself, so the command knows which record to
        // retry.
        retryButton.Bind(Button.CommandProperty, CreateViewModelBinding("RetryUploadCommand"));
        retryButton.Bind(Button.CommandParameterProperty, new Binding());
        statusRow.Children.Add(retryButton);

        var warningText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("LastErrorMessage"));
        // This shares IsFailedUpload with the retry button. It sits in the content panel rather
        // than the status row, so ShowStatusBadge does not hide it.
        warningText.Bind(Visual.IsVisibleProperty, new Binding("IsFailedUpload"));
        warningText.Bind(TextBlock.ForegroundProperty, warningText.GetResourceObservable("StatusWarningBrush"));
        content.Children.Add(warningText);

        // Two text blocks show the same DisplayText, and IsExpanded picks between them. This one
        // is capped at two lines with an ellipsis, and its right margin of 20 keeps the text clear
        // of the detail button.
        var collapsedText = new TextBlock
        {
            FontSize = 13.5,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 20, 0)
        };
        collapsedText.Bind(TextBlock.ForegroundProperty, collapsedText.GetResourceObservable("Ink"));
        // The leading "!" negates the bound boolean, so exactly one of the collapsed and expanded
        // blocks is visible at a time.
        collapsedText.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        collapsedText.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        content.Children.Add(collapsedText);

        var expandedText = new TextBlock
        {
            FontSize = 13.5,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap
        };
        expandedText.Bind(TextBlock.ForegroundProperty, expandedText.GetResourceObservable("Ink"));
        expandedText.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        expandedText.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        content.Children.Add(expandedText);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(footer);

        var timestampText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        timestampText.Bind(TextBlock.TextProperty, new Binding("TimestampDisplay"));
        timestampText.Classes.Add("mono");
        timestampText.Bind(TextBlock.ForegroundProperty, timestampText.GetResourceObservable("InkFaint"));
        footer.Children.Add(timestampText);

        var sourceChip = new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        sourceChip.Classes.Add("chip");
        // When AppName is null or empty the chip is hidden, and the footer then shows only the
        // timestamp.
        sourceChip.Bind(Visual.IsVisibleProperty, new Binding("AppName") { Converter = StringConverters.IsNotNullOrEmpty });
        var sourceText = new TextBlock();
        sourceText.Bind(TextBlock.TextProperty, new Binding("AppName"));
        sourceChip.Child = sourceText;
        footer.Children.Add(sourceChip);

        var detailButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        // Column 1 is Auto-sized, so the button takes only its own width and the content in the
        // star column fills the rest.
        Grid.SetColumn(detailButton, 1);
        detailButton.Classes.Add("info-icon");
        BindTranslation(detailButton, ToolTip.TipProperty, "settings.historyView.viewDetailTooltip", serviceProvider);
        detailButton.Bind(Button.CommandProperty, CreateViewModelBinding("OpenDrawerCommand"));
        detailButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(detailButton);

        // The Viewbox scales the 24×24 canvas down to 16×16, a factor of 2/3. The chevron geometry
        // is therefore drawn in 24-unit coordinates.
        var iconBox = new Viewbox
        {
            Width = 16,
            Height = 16
        };
        detailButton.Content = iconBox;

        var iconCanvas = new Canvas
        {
            Width = 24,
            Height = 24
        };
        iconBox.Child = iconCanvas;

        var chevron = new Path
        {
            Stretch = Stretch.None,
            Data = this.FindResource("IconChevR") as Geometry
        };
        chevron.Classes.Add("icon");
        iconCanvas.Children.Add(chevron);

        return card;
    }

    /// <summary>
    /// Produces a path such as "DataContext.RetryUploadCommand" for "RetryUploadCommand". The path
    /// is looked up on the nearest ItemsControl above the target, so the card must sit inside one
    /// for the command to resolve.
    /// </summary>
    private static Binding CreateViewModelBinding(string commandName)
    {
        return new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    /// <summary>
    /// When the extension yields a BindingBase, the property is bound and follows that binding. Any
    /// other value is set once and is not updated afterwards.
    /// </summary>
    private static void BindTranslation(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new TranslateExtension { Key = key }.ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
