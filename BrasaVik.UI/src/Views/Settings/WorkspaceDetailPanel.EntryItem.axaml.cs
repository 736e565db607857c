/*
 * Builds in code the visual tree for one workspace entry in a list. It holds a read-only card and
 * an inline editor, and only one of them shows at a time, chosen by IsEditing. Data bindings
 * resolve against the entry's own DataContext. Command bindings instead climb to the nearest
 * ItemsControl and use its DataContext's commands, with the entry itself as the parameter. Theme
 * values are bound through resource observables. Localized strings come from TranslateExtension,
 * which is called by hand with a small service provider that reports the target object and
 * property.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Extensions;
using BrasaVik.UI.Localization;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspaceDetailPanel : UserControl
{
    /// <summary>
    /// Both children share the one cell of a Panel, and their visibility is bound to opposite
    /// values of IsEditing. Toggling editing therefore swaps card and editor in place without
    /// rebuilding either.
    /// </summary>
    private Control CreateEntryItem()
    {
        var root = new Panel { Margin = new Thickness(0, 0, 0, 4) };
        root.Children.Add(CreateEntryCard());
        root.Children.Add(CreateEntryEditor());
        return root;
    }

    private Control CreateEntryCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1)
        };
        // The leading "!" is Avalonia's binding negation, so the card shows exactly when the
        // editor (bound to plain IsEditing) is hidden.
        card.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        BindResource(card, Border.CornerRadiusProperty, "RField");
        BindResource(card, Border.BackgroundProperty, "BgElev");
        BindResource(card, Border.BorderBrushProperty, "Line");
        // Adds the "inactive" style class while IsActive is false and removes it when IsActive
        // turns true, so styles can dim disabled entries.
        card.BindClass("inactive", new Binding("!IsActive"), null);

        var body = new StackPanel { Spacing = 4 };
        card.Child = body;

        // Columns: badge (0, the default since it never calls SetColumn), title (1, star-sized so
        // it takes the remaining width and trims), then edit (2), toggle (3) and more (4), each
        // auto-sized.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        body.Children.Add(header);

        var badgeText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("CategoryLabel"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("CategoryForeground"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText
        };
        badge.Bind(Border.BackgroundProperty, new Binding("CategoryBackground"));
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
        title.Bind(TextBlock.ForegroundProperty, new Binding("CategoryForeground"));
        header.Children.Add(title);

        // Column 2 with an edit command; the button's parameter is this entry, so the list-level
        // command knows which entry to open.
        var editButton = CreateEntryCommandButton(2, "EditEntryCommand", "settings.workspaces.entry.edit");
        var editIcon = new Path();
        editIcon.Classes.Add("icon");
        // The geometry is looked up once here rather than bound. If the lookup yields no Geometry,
        // the cast gives null and the icon draws nothing.
        editIcon.Data = this.FindResource("IconEdit") as Geometry;
        editButton.Content = CreateIconBox(editIcon);
        header.Children.Add(editButton);

        // The toggle shows one of two 10×10 dots inside a fixed 12×12 panel. A green filled dot
        // and an outlined one have opposite IsActive visibility, so exactly one is visible.
        var toggleButton = CreateEntryCommandButton(3, "ToggleActiveCommand", "settings.workspaces.entry.toggleActive");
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
        toggleButton.Content = new Panel
        {
            Width = 12,
            Height = 12,
            Children = { activeDot, inactiveDot }
        };
        header.Children.Add(toggleButton);

        // Unlike the edit and toggle buttons, this one uses a Click handler instead of a command
        // binding, so no CommandParameter is involved and the handler works from the sender.
        var moreButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(moreButton, 4);
        moreButton.Classes.Add("entry-icon");
        SetTranslated(moreButton, ToolTip.TipProperty, "settings.workspaces.entry.moreActions");
        moreButton.Click += OnMoreActionsClick;
        var moreIcon = new Path();
        moreIcon.Classes.Add("icon-fill");
        BindResource(moreIcon, Shape.FillProperty, "InkMute");
        moreIcon.Data = this.FindResource("IconDots") as Geometry;
        moreButton.Content = CreateIconBox(moreIcon);
        header.Children.Add(moreButton);

        // Shows at most two wrapped lines of ContentPreview, cutting the rest with an ellipsis.
        var preview = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        preview.Bind(TextBlock.TextProperty, new Binding("ContentPreview"));
        body.Children.Add(preview);

        var detail = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.4
        };
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        // Hidden while HasDetailText is false, so an empty detail line takes no vertical space in
        // the StackPanel.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetailText"));
        body.Children.Add(detail);

        return card;
    }

    /// <summary>
    /// The editor binds straight to the entry's Title, Content, IsActive and SelectedCategory.
    /// Saving and cancelling are left to list-level commands that receive the entry.
    /// </summary>
    private Control CreateEntryEditor()
    {
        var editor = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12)
        };
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        BindResource(editor, Border.BackgroundProperty, "BgElev");
        BindResource(editor, Border.BorderBrushProperty, "LineStrong");
        BindResource(editor, Border.CornerRadiusProperty, "RField");

        var body = new StackPanel { Spacing = 8 };
        editor.Child = body;

        var categorySection = new StackPanel { Spacing = 4 };
        body.Children.Add(categorySection);

        var categoryHeader = new StackPanel { Orientation = Orientation.Horizontal };
        categoryHeader.Children.Add(CreateLabel("settings.workspaces.entry.category"));
        var categoryHint = new TextBlock();
        categoryHint.Classes.Add("info-hint");
        SetTranslated(categoryHint, ToolTip.TipProperty, "settings.workspaces.entry.category.tooltip");
        categoryHeader.Children.Add(categoryHint);
        categorySection.Children.Add(categoryHeader);

        var categoryRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        categorySection.Children.Add(categoryRow);

        // Two templates: one for rows in the flyout list and one for the compact display of the
        // chosen item. Both lambdas ignore their arguments; the created controls take their data
        // from the inherited DataContext, a CategoryPickerItem.
        var categoryPicker = new FlyoutPicker
        {
            ItemTemplate = new FuncDataTemplate<CategoryPickerItem>((_, _) => CreateCategoryPickerItem()),
            SelectedItemTemplate = new FuncDataTemplate<CategoryPickerItem>((_, _) => CreateSelectedCategoryItem())
        };
        categoryPicker.Bind(FlyoutPicker.ItemsSourceProperty, new Binding("Categories"));
        categoryPicker.Bind(FlyoutPicker.SelectedItemProperty, new Binding("SelectedCategory"));
        categoryRow.Children.Add(categoryPicker);

        var activeSwitch = new ToggleSwitch
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(activeSwitch, 1);
        // This is the same IsActive that drives the card's dot and "inactive" class, so flipping
        // the switch changes how the card looks once editing ends.
        activeSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsActive"));
        SetTranslated(activeSwitch, ToggleSwitch.OnContentProperty, "settings.workspaces.entry.active");
        SetTranslated(activeSwitch, ToggleSwitch.OffContentProperty, "settings.workspaces.entry.inactive");
        categoryRow.Children.Add(activeSwitch);

        var titleSection = new StackPanel { Spacing = 4 };
        titleSection.Children.Add(CreateLabel("settings.workspaces.entry.title"));
        // Caps typed input at 500 characters.
        var titleBox = new TextBox { MaxLength = 500 };
        titleBox.Bind(TextBox.TextProperty, new Binding("Title"));
        titleBox.Classes.Add("field");
        SetTranslated(titleBox, TextBox.PlaceholderTextProperty, "settings.workspaces.entry.titleWatermark");
        titleSection.Children.Add(titleBox);
        body.Children.Add(titleSection);

        var contentSection = new StackPanel { Spacing = 4 };
        contentSection.Children.Add(CreateLabel("settings.workspaces.entry.content"));
        // AcceptsReturn lets Enter insert newlines instead of being passed on. The box's height
        // stays between 200 and 500 pixels, whatever the content length.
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
        body.Children.Add(contentSection);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // Both buttons resolve their commands on the list's DataContext and pass this entry as the
        // parameter (see CreateEditorButton).
        actions.Children.Add(CreateEditorButton("settings.workspaces.entry.save", "SaveEntryCommand"));
        actions.Children.Add(CreateEditorButton("common.cancel", "CancelEditCommand"));
        body.Children.Add(actions);

        return editor;
    }

    /// <summary>
    /// An empty Binding() binds CommandParameter to the current DataContext itself, which is the
    /// entry. For example, clicking edit on the third entry runs the list's EditEntryCommand with
    /// that third entry object.
    /// </summary>
    private Button CreateEntryCommandButton(int column, string commandName, string tooltipKey)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add("entry-icon");
        button.Bind(Button.CommandProperty, CreateListCommandBinding(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());
        SetTranslated(button, ToolTip.TipProperty, tooltipKey);
        return button;
    }

    /// <summary>
    /// Same command pattern as CreateEntryCommandButton, but with translated text content and ghost
    /// button classes instead of an icon and tooltip.
    /// </summary>
    private Button CreateEditorButton(string contentKey, string commandName)
    {
        var button = new Button();
        SetTranslated(button, ContentControl.ContentProperty, contentKey);
        button.Classes.Add("btn");
        button.Classes.Add("btn-ghost");
        button.Classes.Add("btn-sm");
        button.Bind(Button.CommandProperty, CreateListCommandBinding(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private TextBlock CreateLabel(string key)
    {
        var label = new TextBlock();
        SetTranslated(label, TextBlock.TextProperty, key);
        label.Classes.Add("mono-label");
        return label;
    }

    /// <summary>
    /// Icon paths are drawn in a 24×24 coordinate space. The Canvas pins that frame, so the Viewbox
    /// scales the whole 24×24 area down to 14×14 instead of fitting the path to its own bounds.
    /// </summary>
    private static Viewbox CreateIconBox(Path icon)
    {
        return new Viewbox
        {
            Width = 14,
            Height = 14,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children = { icon }
            }
        };
    }

    /// <summary>
    /// Builds a path like "DataContext.SaveEntryCommand" evaluated on the nearest ItemsControl
    /// ancestor. The item's own DataContext is the entry, which does not own these commands.
    /// </summary>
    private static Binding CreateListCommandBinding(string commandName)
    {
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable, rather than reading the resource once, lets the
        // property pick up a new value when the resource changes, such as on a theme switch.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// ProvideValue may return either a binding or a plain value. A binding is attached so the text
    /// can follow later changes; anything else is set once as a fixed value.
    /// </summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var extension = new TranslateExtension { Key = key };
        object value = extension.ProvideValue(new TargetServiceProvider(target, property));
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// A minimal provider that answers only IProvideValueTarget requests, so TranslateExtension can
    /// see which object and property it is filling. Every other service type gets null.
    /// </summary>
    private sealed class TargetServiceProvider : IServiceProvider, IProvideValueTarget
    {
        public TargetServiceProvider(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType)
        {
            return serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }
}
