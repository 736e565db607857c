/*
 * Builds, in code, the control tree for one workspace entry: a compact card and an inline editor
 * placed in the same Panel, with opposite bindings on PanelVisible deciding which one shows. Data
 * bindings resolve against the entry's DataContext, while command bindings go through
 * AncestorCommand to the nearest ItemsControl's DataContext and pass the entry itself as the
 * parameter. Theme values are attached with BindResource so they follow resource changes, and
 * user-facing strings go through SetTranslation. IsActive drives the card's inactive class, the
 * dot indicator and the editor's switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;
namespace BrasaVik.UI.Views.Settings;

partial class WorkspaceDetailPanel
{
    /// <summary>
    /// Each call builds a fresh, unshared tree and returns its root Panel; nothing here sets a
    /// DataContext, so every binding below waits for the one the host assigns.
    /// </summary>
    private Control CreateEntryView()
    {
        // A Panel stacks its children on top of each other, so the card and the editor share one
        // spot; their opposite IsVisible bindings leave only one of them showing at a time.
        var root = new Panel();
        root.Margin = new Thickness(0, 0, 4, 4);

        var card = new Border();
        // The leading "!" negates the bound value, so the card hides exactly when the editor below
        // becomes visible.
        card.Bind(IsVisibleProperty, new Binding("!PanelVisible"));
        BindResource(card, Border.CornerRadiusProperty, "RField");
        card.Padding = new Thickness(10, 10, 10, 10);
        BindResource(card, Border.BackgroundProperty, "BgElev");
        BindResource(card, Border.BorderBrushProperty, "Line");
        card.BorderThickness = new Thickness(1, 1, 1, 1);
        // Adds the "inactive" style class while IsActive is false and removes it when it turns
        // true, so styles keyed on that class apply only to inactive entries.
        card.BindClass("inactive", new Binding("!IsActive"), null);
        root.Children.Add(card);

        var cardStack = new StackPanel();
        cardStack.Spacing = 4;
        card.Child = cardStack;

        var header = new Grid();
        // Column map: 0 holds the category badge, 1 the title, which takes the remaining width,
        // then 2 edit, 3 active toggle and 4 more-actions, each sized to its content.
        header.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto");
        cardStack.Children.Add(header);

        var badge = new Border();
        badge.CornerRadius = new CornerRadius(3, 3, 3, 3);
        badge.Padding = new Thickness(5, 1, 5, 1);
        badge.Margin = new Thickness(0, 0, 6, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        // Badge colours come from the entry's category, and the title below reuses
        // CategoryForeground so the two stay matched.
        badge.Bind(Border.BackgroundProperty, new Binding("CategoryBackground"));
        header.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("CategoryLabel"));
        badgeText.FontSize = 9;
        badgeText.FontWeight = FontWeight.SemiBold;
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("CategoryForeground"));
        badge.Child = badgeText;

        var title = new TextBlock();
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 12;
        title.Bind(TextBlock.ForegroundProperty, new Binding("CategoryForeground"));
        // The title sits in the star column, so a long title is cut with an ellipsis instead of
        // pushing the icon buttons out of the header.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);

        var editButton = new Button();
        Grid.SetColumn(editButton, 2);
        editButton.Classes.Add("entry-icon");
        // The command is looked up on the list's view model; the empty Binding() passes the
        // entry's own DataContext as the parameter, so the command knows which entry to act on.
        editButton.Bind(Button.CommandProperty, AncestorCommand("StartEdit"));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        SetTranslation(editButton, ToolTip.TipProperty, "settings.workspaces.entry.edit");
        {
            // The icon geometry is drawn on a 24 by 24 canvas, and the Viewbox scales it to 14 by
            // 14, a factor of 14/24.
            var viewbox = new Viewbox();
            viewbox.Width = 14;
            viewbox.Height = 14;
            var canvas = new Canvas();
            canvas.Width = 24;
            canvas.Height = 24;
            viewbox.Child = canvas;
            var icon = new Path();
            icon.Classes.Add("icon");
            // FindResource reads the geometry once at build time; the "as" cast yields null if the
            // key is missing or is not a Geometry, leaving the icon blank.
            icon.Data = this.FindResource("IconEdit") as Geometry;
            canvas.Children.Add(icon);
            editButton.Content = viewbox;
        }
        header.Children.Add(editButton);

        var toggleButton = new Button();
        Grid.SetColumn(toggleButton, 3);
        toggleButton.Classes.Add("entry-icon");
        toggleButton.Bind(Button.CommandProperty, AncestorCommand("ToggleActive"));
        toggleButton.Bind(Button.CommandParameterProperty, new Binding());
        SetTranslation(toggleButton, ToolTip.TipProperty, "settings.workspaces.entry.toggleActive");
        {
            // Both dots sit in the same 12 by 12 panel; their IsVisible bindings are opposites, so
            // exactly one shows for any IsActive value.
            var dots = new Panel();
            dots.Width = 12;
            dots.Height = 12;

            var activeDot = new Ellipse();
            activeDot.Width = 10;
            activeDot.Height = 10;
            BindResource(activeDot, Shape.FillProperty, "Green");
            activeDot.Bind(IsVisibleProperty, new Binding("IsActive"));
            dots.Children.Add(activeDot);

            var inactiveDot = new Ellipse();
            inactiveDot.Width = 10;
            inactiveDot.Height = 10;
            BindResource(inactiveDot, Shape.StrokeProperty, "InkFaint");
            inactiveDot.StrokeThickness = 1.5;
            inactiveDot.Fill = new ImmutableSolidColorBrush(16777215);
            inactiveDot.Bind(IsVisibleProperty, new Binding("!IsActive"));
            dots.Children.Add(inactiveDot);

            toggleButton.Content = dots;
        }
        header.Children.Add(toggleButton);

        var moreButton = new Button();
        Grid.SetColumn(moreButton, 4);
        moreButton.Classes.Add("entry-icon");
        moreButton.VerticalAlignment = VerticalAlignment.Center;
        SetTranslation(moreButton, ToolTip.TipProperty, "settings.workspaces.entry.moreActions");
        // This button has no command binding; clicks go to OnMoreActionsClick, registered for the
        // direct and bubbling phases of the click event.
        moreButton.AddHandler(Button.ClickEvent, OnMoreActionsClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        {
            var viewbox = new Viewbox();
            viewbox.Width = 14;
            viewbox.Height = 14;
            var canvas = new Canvas();
            canvas.Width = 24;
            canvas.Height = 24;
            viewbox.Child = canvas;
            var icon = new Path();
            icon.Classes.Add("icon-fill");
            // Fill follows the InkMute resource through an observable, so it updates when that
            // resource changes.
            BindResource(icon, Shape.FillProperty, "InkMute");
            icon.Data = this.FindResource("IconDots") as Geometry;
            canvas.Children.Add(icon);
            moreButton.Content = viewbox;
        }
        header.Children.Add(moreButton);

        var content = new TextBlock();
        content.Bind(TextBlock.TextProperty, new Binding("Content"));
        content.FontSize = 11;
        content.Opacity = 0.5;
        content.TextWrapping = TextWrapping.Wrap;
        // Wrapping is limited to two lines, and anything past them ends in an ellipsis, so long
        // content stays a short preview.
        content.MaxLines = 2;
        content.TextTrimming = TextTrimming.CharacterEllipsis;
        cardStack.Children.Add(content);

        var group = new TextBlock();
        group.Bind(TextBlock.TextProperty, new Binding("DisplayGroup"));
        group.FontSize = 11;
        group.Opacity = 0.4;
        // The group line is hidden when HasDisplayGroup is false, so an entry without a group
        // leaves no empty row.
        group.Bind(IsVisibleProperty, new Binding("HasDisplayGroup"));
        cardStack.Children.Add(group);

        var editor = new Border();
        // Shown only while PanelVisible is true, the inverse of the card's binding.
        editor.Bind(IsVisibleProperty, new Binding("PanelVisible"));
        BindResource(editor, Border.BackgroundProperty, "BgElev");
        BindResource(editor, Border.BorderBrushProperty, "LineStrong");
        editor.BorderThickness = new Thickness(1, 1, 1, 1);
        BindResource(editor, Border.CornerRadiusProperty, "RField");
        editor.Padding = new Thickness(12, 12, 12, 12);
        root.Children.Add(editor);

        var editorStack = new StackPanel();
        editorStack.Spacing = 8;
        editor.Child = editorStack;

        var categorySection = new StackPanel();
        categorySection.Spacing = 4;
        editorStack.Children.Add(categorySection);

        var categoryHeader = new StackPanel();
        categoryHeader.Orientation = Orientation.Horizontal;
        categorySection.Children.Add(categoryHeader);

        var categoryLabel = new TextBlock();
        SetTranslation(categoryLabel, TextBlock.TextProperty, "settings.workspaces.entry.category");
        categoryLabel.Classes.Add("mono-label");
        categoryHeader.Children.Add(categoryLabel);

        var categoryHint = new TextBlock();
        categoryHint.Classes.Add("info-hint");
        SetTranslation(categoryHint, ToolTip.TipProperty, "settings.workspaces.entry.category.tooltip");
        categoryHeader.Children.Add(categoryHint);

        var categoryRow = new Grid();
        categoryRow.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        categorySection.Children.Add(categoryRow);

        var categoryPicker = new FlyoutPicker();
        categoryPicker.Bind(FlyoutPicker.ItemsSourceProperty, new Binding("CategoryOptions"));
        // Selection is bound to EditingCategory, not to the category properties the card shows, so
        // picking a category here stages it for the edit.
        categoryPicker.Bind(FlyoutPicker.SelectedItemProperty, new Binding("EditingCategory"));
        // The item argument is ignored; each call returns new content from the helper, and the
        // presenter hosting it supplies the item as its data context.
        categoryPicker.ItemTemplate = new FuncDataTemplate<CategoryPickerItem>((item, _) => BuildCategoryItemContent());
        categoryPicker.SelectedItemTemplate = new FuncDataTemplate<CategoryPickerItem>((item, _) => BuildSelectedCategoryContent());
        categoryRow.Children.Add(categoryPicker);

        var activeSwitch = new ToggleSwitch();
        Grid.SetColumn(activeSwitch, 1);
        // IsActive is bound directly instead of through an Editing property like the category and
        // content, so the switch writes to the same value the card's dot and class read.
        activeSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsActive"));
        SetTranslation(activeSwitch, ToggleSwitch.OnContentProperty, "settings.workspaces.entry.active");
        SetTranslation(activeSwitch, ToggleSwitch.OffContentProperty, "settings.workspaces.entry.inactive");
        activeSwitch.HorizontalAlignment = HorizontalAlignment.Right;
        activeSwitch.VerticalAlignment = VerticalAlignment.Center;
        categoryRow.Children.Add(activeSwitch);

        var titleSection = new StackPanel();
        titleSection.Spacing = 4;
        editorStack.Children.Add(titleSection);

        var titleLabel = new TextBlock();
        SetTranslation(titleLabel, TextBlock.TextProperty, "settings.workspaces.entry.title");
        titleLabel.Classes.Add("mono-label");
        titleSection.Children.Add(titleLabel);

        var titleBox = new TextBox();
        // Title is bound directly as well, so typing updates the card's title binding; input is
        // capped at 500 characters.
        titleBox.Bind(TextBox.TextProperty, new Binding("Title"));
        titleBox.Classes.Add("field");
        titleBox.MaxLength = 500;
        SetTranslation(titleBox, TextBox.PlaceholderTextProperty, "settings.workspaces.entry.titleWatermark");
        titleSection.Children.Add(titleBox);

        var contentSection = new StackPanel();
        contentSection.Spacing = 4;
        editorStack.Children.Add(contentSection);

        var contentLabel = new TextBlock();
        SetTranslation(contentLabel, TextBlock.TextProperty, "settings.workspaces.entry.content");
        contentLabel.Classes.Add("mono-label");
        contentSection.Children.Add(contentLabel);

        var contentBox = new TextBox();
        // Content is edited through EditingContent, a separate property from the Content the card
        // previews.
        contentBox.Bind(TextBox.TextProperty, new Binding("EditingContent"));
        contentBox.Classes.Add("field");
        contentBox.AcceptsReturn = true;
        contentBox.TextWrapping = TextWrapping.Wrap;
        // The box grows with its text from 200 up to 500 pixels high; beyond that its own
        // scrolling takes over.
        contentBox.MinHeight = 200;
        contentBox.MaxHeight = 500;
        SetTranslation(contentBox, TextBox.PlaceholderTextProperty, "settings.workspaces.entry.contentWatermark");
        contentSection.Children.Add(contentBox);

        var actions = new StackPanel();
        actions.Orientation = Orientation.Horizontal;
        actions.Spacing = 8;
        editorStack.Children.Add(actions);

        var saveButton = new Button();
        SetTranslation(saveButton, ContentControl.ContentProperty, "settings.workspaces.entry.save");
        saveButton.Classes.Add("btn");
        saveButton.Classes.Add("btn-ghost");
        saveButton.Classes.Add("btn-sm");
        // Save and Cancel both resolve their commands on the list's view model and pass this entry
        // as the parameter.
        saveButton.Bind(Button.CommandProperty, AncestorCommand("CommitEdit"));
        saveButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(saveButton);

        var cancelButton = new Button();
        SetTranslation(cancelButton, ContentControl.ContentProperty, "common.cancel");
        cancelButton.Classes.Add("btn");
        cancelButton.Classes.Add("btn-ghost");
        cancelButton.Classes.Add("btn-sm");
        cancelButton.Bind(Button.CommandProperty, AncestorCommand("CancelEdit"));
        cancelButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(cancelButton);

        return root;
    }

    /// <summary>
    /// Builds a binding to the path "DataContext." plus the command name, evaluated on the nearest
    /// ancestor of type ItemsControl; for "StartEdit" the path is DataContext.StartEdit. If no such
    /// ancestor or member exists, the binding has no value and the button gets no command.
    /// </summary>
    private static Binding AncestorCommand(string command)
    {
        return new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };
    }

    private static void BindResource<T>(Control target, StyledProperty<T> property, string key)
    {
        // GetResourceObservable emits the resource's current value and any later change, so the
        // property follows it, unlike the one-time FindResource reads above.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetTranslation(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is called with a null service provider; a binding result is attached so
        // its updates reach the property, while any other result is set once as a fixed value.
        var value = new TranslateExtension { Key = key }.ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
