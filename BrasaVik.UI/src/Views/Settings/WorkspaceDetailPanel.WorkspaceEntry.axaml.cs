/*
 * Builds in code, without markup, the view for one workspace entry: a compact read-only card and
 * an inline editor placed in the same Panel, with the entry's bound IsEditing flag deciding which
 * of the two is visible. Every element binds to the entry as its data context. Commands come from
 * the DataContext of the nearest ItemsControl ancestor and receive the entry itself as parameter.
 * Theme values are bound through resource observables, and visible text goes through the
 * translation extension, so BuildWorkspaceEntry only assembles pieces made by the helpers below.
 */
#pragma warning disable CS0169
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;
namespace BrasaVik.UI.Views.Settings;

public partial class WorkspaceDetailPanel : UserControl
{
    private Control BuildWorkspaceEntry()
    {
        // A Panel stacks its children in one cell, and the card and editor have opposite
        // visibility bindings, so only one of them is shown at a time. The right and bottom margin
        // of 4 spaces neighbouring entries.
        var root = new Panel { Margin = new Thickness(0, 0, 4, 4) };
        root.Children.Add(BuildEntryCard());
        root.Children.Add(BuildEntryEditor());
        return root;
    }

    private Control BuildEntryCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1)
        };
        // The "!" prefix negates the bound value, so the card hides exactly when the editor below
        // becomes visible.
        card.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        BindResource(card, Border.CornerRadiusProperty, "RField");
        BindResource(card, Border.BackgroundProperty, "BgElev");
        BindResource(card, Border.BorderBrushProperty, "Line");
        // The "inactive" style class is applied while IsActive is false, which lets styles change
        // the look of disabled entries without extra bindings here.
        card.BindClass("inactive", new Binding("!IsActive"), null);

        var content = new StackPanel { Spacing = 4 };
        card.Child = content;

        // The five columns hold the badge, the title, then the edit, toggle and more buttons. Only
        // the title's star column stretches, so a long title is trimmed with an ellipsis instead
        // of pushing the buttons out of view.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        content.Children.Add(header);

        var badgeText = new TextBlock { FontSize = 9, FontWeight = FontWeight.SemiBold };
        badgeText.Bind(TextBlock.TextProperty, new Binding("CategoryLabel"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("CategoryColor"));
        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText
        };
        // The badge's text, text colour and background all come from the entry, so each category
        // can supply its own colours.
        badge.Bind(Border.BackgroundProperty, new Binding("CategoryBadgeBackground"));
        header.Children.Add(badge);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("CategoryColor"));
        header.Children.Add(title);

        var editButton = new Button { Content = CreateIcon("icon", "IconEdit") };
        Grid.SetColumn(editButton, 2);
        editButton.Classes.Add("entry-icon");
        // The entry's own DataContext is the entry, so the command is looked up on the list's
        // context through SettingsCommand. The empty Binding on the next line passes the whole
        // entry as the command parameter.
        editButton.Bind(Button.CommandProperty, SettingsCommand("ToggleEditEntryCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        SetTranslated(editButton, ToolTip.TipProperty, "settings.workspaces.entry.edit");
        header.Children.Add(editButton);

        // Two dots are placed in the same 12x12 panel with opposite IsActive bindings. The filled
        // green dot shows when the entry is active, and the hollow outlined dot shows when it is
        // not.
        var activeDot = new Ellipse { Width = 10, Height = 10 };
        BindResource(activeDot, Shape.FillProperty, "Green");
        activeDot.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        var inactiveDot = new Ellipse
        {
            Width = 10,
            Height = 10,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent
        };
        BindResource(inactiveDot, Shape.StrokeProperty, "InkFaint");
        inactiveDot.Bind(Visual.IsVisibleProperty, new Binding("!IsActive"));
        var dots = new Panel { Width = 12, Height = 12 };
        dots.Children.Add(activeDot);
        dots.Children.Add(inactiveDot);

        // Clicking the dots runs ToggleEntryActiveCommand with the entry, the same IsActive value
        // the editor's switch is bound to.
        var toggleButton = new Button { Content = dots };
        Grid.SetColumn(toggleButton, 3);
        toggleButton.Classes.Add("entry-icon");
        toggleButton.Bind(Button.CommandProperty, SettingsCommand("ToggleEntryActiveCommand"));
        toggleButton.Bind(Button.CommandParameterProperty, new Binding());
        SetTranslated(toggleButton, ToolTip.TipProperty, "settings.workspaces.entry.toggleActive");
        header.Children.Add(toggleButton);

        var moreButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateIcon("icon-fill", "IconDots", "InkMute")
        };
        Grid.SetColumn(moreButton, 4);
        moreButton.Classes.Add("entry-icon");
        SetTranslated(moreButton, ToolTip.TipProperty, "settings.workspaces.entry.moreActions");
        // Unlike the other header buttons, this one runs a Click handler instead of a bound
        // command.
        moreButton.Click += OnMoreActionsClick;
        header.Children.Add(moreButton);

        // The preview is capped at two wrapped lines, and any further text is cut with an
        // ellipsis.
        var preview = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        preview.Bind(TextBlock.TextProperty, new Binding("ContentPreview"));
        content.Children.Add(preview);

        return card;
    }

    private Control BuildEntryEditor()
    {
        var editor = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12)
        };
        // The editor is shown only while IsEditing is true, the inverse of the card's binding.
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        BindResource(editor, Border.BackgroundProperty, "BgElev");
        BindResource(editor, Border.BorderBrushProperty, "LineStrong");
        BindResource(editor, Border.CornerRadiusProperty, "RField");

        var form = new StackPanel { Spacing = 8 };
        editor.Child = form;

        var categorySection = new StackPanel { Spacing = 4 };
        form.Children.Add(categorySection);

        var categoryHeader = new StackPanel { Orientation = Orientation.Horizontal };
        var categoryLabel = new TextBlock();
        SetTranslated(categoryLabel, TextBlock.TextProperty, "settings.workspaces.entry.category");
        categoryLabel.Classes.Add("mono-label");
        categoryHeader.Children.Add(categoryLabel);
        var categoryHint = new TextBlock();
        categoryHint.Classes.Add("info-hint");
        SetTranslated(categoryHint, ToolTip.TipProperty, "settings.workspaces.entry.category.tooltip");
        categoryHeader.Children.Add(categoryHint);
        categorySection.Children.Add(categoryHeader);

        var categoryRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        categorySection.Children.Add(categoryRow);

        // Both templates render a CategoryPickerItem by its DisplayName, so the open list and the
        // closed picker show the same text.
        var picker = new FlyoutPicker
        {
            ItemTemplate = new FuncDataTemplate<CategoryPickerItem>((_, _) => BuildCategoryPickerItem()),
            SelectedItemTemplate = new FuncDataTemplate<CategoryPickerItem>((_, _) => BuildCategoryPickerSelectedItem())
        };
        picker.Bind(FlyoutPicker.ItemsSourceProperty, new Binding("CategoryPickerItems"));
        picker.Bind(FlyoutPicker.SelectedItemProperty, new Binding("SelectedCategoryItem"));
        categoryRow.Children.Add(picker);

        var activeSwitch = new ToggleSwitch
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(activeSwitch, 1);
        // The switch is bound to the same IsActive property as the card's dots and its inactive
        // class, so changing it here also changes the card's look.
        activeSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsActive"));
        SetTranslated(activeSwitch, ToggleSwitch.OnContentProperty, "settings.workspaces.entry.active");
        SetTranslated(activeSwitch, ToggleSwitch.OffContentProperty, "settings.workspaces.entry.inactive");
        categoryRow.Children.Add(activeSwitch);

        var titleSection = new StackPanel { Spacing = 4 };
        var titleLabel = new TextBlock();
        SetTranslated(titleLabel, TextBlock.TextProperty, "settings.workspaces.entry.title");
        titleLabel.Classes.Add("mono-label");
        titleSection.Children.Add(titleLabel);
        // Titles are limited to 500 characters at input.
        var titleBox = new TextBox { MaxLength = 500 };
        titleBox.Bind(TextBox.TextProperty, new Binding("Title"));
        titleBox.Classes.Add("field");
        SetTranslated(titleBox, TextBox.PlaceholderTextProperty, "settings.workspaces.entry.titleWatermark");
        titleSection.Children.Add(titleBox);
        form.Children.Add(titleSection);

        var contentSection = new StackPanel { Spacing = 4 };
        var contentLabel = new TextBlock();
        SetTranslated(contentLabel, TextBlock.TextProperty, "settings.workspaces.entry.content");
        contentLabel.Classes.Add("mono-label");
        contentSection.Children.Add(contentLabel);
        // The content box accepts Enter for new lines and wraps text. It grows from 200 to at most
        // 500 pixels tall before it scrolls.
        var contentBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 200,
            MaxHeight = 500
        };
        contentBox.Bind(TextBox.TextProperty, new Binding("Content"));
        contentBox.Classes.Add("field");
        SetTranslated(contentBox, TextBox.PlaceholderTextProperty, "settings.workspaces.entry.contentWatermark");
        contentSection.Children.Add(contentBox);
        form.Children.Add(contentSection);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Save and Cancel both get the entry as their parameter through CreateActionButton, so the
        // list-level commands know which entry to act on.
        actions.Children.Add(CreateActionButton("settings.workspaces.entry.save", "SaveEntryCommand"));
        actions.Children.Add(CreateActionButton("common.cancel", "CancelEditEntryCommand"));
        form.Children.Add(actions);

        return editor;
    }

    // Category picker rows and the picked value show the item's DisplayName.
    private static Control BuildCategoryPickerItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(CategoryPickerItem.DisplayName)) };
    /// <summary>
    /// The selected value reuses the list-row visual, so a pick looks the same once the picker is
    /// closed.
    /// </summary>
    private static Control BuildCategoryPickerSelectedItem() => BuildCategoryPickerItem();

    private Button CreateActionButton(string contentKey, string commandName)
    {
        var button = new Button();
        SetTranslated(button, ContentControl.ContentProperty, contentKey);
        button.Classes.Add("btn");
        button.Classes.Add("btn-ghost");
        button.Classes.Add("btn-sm");
        button.Bind(Button.CommandProperty, SettingsCommand(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// The path is drawn on a 24x24 canvas, and the Viewbox scales that canvas to 14x14, a factor
    /// of about 0.58. When fillKey is null, no fill is bound here and the fill is left to the style
    /// class.
    /// </summary>
    private Viewbox CreateIcon(string iconClass, string geometryKey, string? fillKey = null)
    {
        var path = new Path();
        path.Classes.Add(iconClass);
        if (fillKey != null)
            BindResource(path, Shape.FillProperty, fillKey);
        // The geometry is read once at build time. If the key is missing or does not hold a
        // Geometry, the cast yields null and the icon draws nothing.
        path.Data = this.FindResource(geometryKey) as Geometry;

        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox { Width = 14, Height = 14, Child = canvas };
    }

    /// <summary>
    /// For example, "SaveEntryCommand" becomes the path "DataContext.SaveEntryCommand", resolved on
    /// the nearest ItemsControl ancestor rather than on the entry.
    /// </summary>
    private static Binding SettingsCommand(string commandName) => new Binding($"DataContext.{commandName}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
    };

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable keeps the property in step when the resource's value
        // changes, for example after a theme switch, unlike a one-time lookup.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called without a service provider. Its result can be a binding, which is
        // attached so the text can update, or a plain value, which is set once.
        var value = new TranslateExtension { Key = key }.ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
