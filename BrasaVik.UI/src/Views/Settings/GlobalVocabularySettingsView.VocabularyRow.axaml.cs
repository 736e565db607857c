/*
 * Builds the rows of the global vocabulary table in code and handles deleting a term from them.
 * Each row takes a row view model as its data context. Its two text boxes edit Term and
 * Replacement two-way and save through the page view model when focus leaves them. Its move
 * buttons reach the page's commands through this control's DataContext and pass the row as
 * parameter. Deleting asks for confirmation over a dimmed owner window before the remove command
 * runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrasaVik.Core.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// View for the Global vocabulary settings page.
/// </summary>
public partial class GlobalVocabularySettingsView : UserControl
{
    private void InitializeComponent() => BuildLayout(new LayoutTarget(this));

    /// <summary>
    /// The strings are SVG path syntax; a Path that uses them with Stretch.Uniform scales them to
    /// its own size.
    /// </summary>
    private static Geometry CreateVocabArrowUp() => Geometry.Parse("M6 15l6-6 6 6");
    private static Geometry CreateVocabArrowDown() => Geometry.Parse("M6 9l6 6 6-6");
    private static Geometry CreateVocabArrowTop() => Geometry.Parse("M6 5h12M6 17l6-6 6 6");
    private static Geometry CreateVocabArrowBottom() => Geometry.Parse("M6 19h12M6 7l6 6 6-6");

    /// <summary>One table row: position, editable term and replacement (saved on leaving the field), move and delete buttons.</summary>
    private Control CreateVocabularyRow()
    {
        // Columns: 32 pixels for the position, two equal shares for term and replacement, 172
        // pixels for the five action buttons.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*,*,172"), Margin = new Thickness(0, 2, 0, 2) };
        // Rows whose IsEffective is false are drawn at half opacity.
        row.Bind(Visual.OpacityProperty, new Binding("IsEffective") { Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, double>(e => e ? 1 : 0.5) });
        var position = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        position.Bind(TextBlock.TextProperty, new Binding("Position"));
        row.Children.Add(position);
        for (var i = 1; i <= 2; i++)
        {
            // The loop index doubles as the grid column, so the term box lands in column 1 and the
            // replacement box, offset by 12, in column 2.
            var box = new TextBox { Margin = new Thickness(i == 1 ? 0 : 12, 0, 0, 0) };
            box.Classes.Add("field");
            box.Bind(TextBox.TextProperty, new Binding(i == 1 ? "Term" : "Replacement") { Mode = BindingMode.TwoWay });
            // If the page DataContext is not a GlobalVocabularyViewModel, the cast gives null and
            // nothing is saved.
            box.LostFocus += (_, _) => (DataContext as GlobalVocabularyViewModel)?.SaveCommand.Execute(null);
            Grid.SetColumn(box, i);
            row.Children.Add(box);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(actions, 3);
        // Top and up share the CanMoveUp flag; down and bottom share CanMoveDown.
        foreach (var (icon, command, enabled) in new[] { ("VocabArrowTop", "MoveToTopCommand", "CanMoveUp"), ("VocabArrowUp", "MoveUpCommand", "CanMoveUp"),
                     ("VocabArrowDown", "MoveDownCommand", "CanMoveDown"), ("VocabArrowBottom", "MoveToBottomCommand", "CanMoveDown") })
        {
            var path = new Avalonia.Controls.Shapes.Path { Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 2 };
            path.Bind(Avalonia.Controls.Shapes.Path.DataProperty, this.GetResourceObservable(icon));
            BindResource(path, Avalonia.Controls.Shapes.Shape.StrokeProperty, "InkMute");
            var button = new Button { Content = path, Classes = { "row-icon" } };
            // The row's own DataContext is the row item, so Source = this reaches the page view
            // model's command, while the empty binding below passes the row item as parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + command) { Source = this });
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(IsEnabledProperty, new Binding(enabled));
            actions.Children.Add(button);
        }
        var delete = new Button { Content = "✕", Classes = { "row-icon", "btn-danger" } };
        // The Tag carries the row item so the click handler can recover which term to remove.
        delete.Bind(Button.TagProperty, new Binding());
        delete.Click += OnRemoveTermClicked;
        actions.Children.Add(delete);
        row.Children.Add(actions);
        return row;
    }

    private async void OnRemoveTermClicked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not GlobalVocabularyViewModel vm) return;
        if (OwnerWindow is not { } owner) return;
        if (sender is not Button { Tag: VocabularyRowViewModel term }) return;

        var loc = App.Services.GetRequiredService<BrasaVik.Abstractions.Localization.ILocalizationService>();
        // For example, Term "teh" with Replacement "the" shows "teh -> the"; a blank replacement
        // shows just "teh".
        string display = string.IsNullOrWhiteSpace(term.Replacement)
            ? term.Term
            : $"{term.Term} -> {term.Replacement}";
        owner.ShowDimming();
        bool confirmed;
        try
        {
            confirmed = await ConfirmationDialog.ShowAsync(
                owner,
                loc.GetString("settings.vocabulary.deleteConfirm.title"),
                loc.GetString("settings.vocabulary.deleteConfirm.message", display),
                loc.GetString("common.delete"),
                isDestructive: true,
                cancelText: loc.GetString("common.cancel"));
        }
        finally
        {
            owner.HideDimming();
        }
        if (!confirmed) return;
        await vm.RemoveCommand.ExecuteAsync(term);
    }
}
