using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrasaVik.Abstractions.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views;

/// <summary>
/// Confirmation dialog for destructive actions (delete, remove, etc.).
/// </summary>
public partial class ConfirmationDialog : Window
{
    private readonly string? _requiredConfirmText;

    /// <summary>
    /// Whether the user confirmed the action.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    public ConfirmationDialog() => InitializeComponent();

    /// <summary>
    /// Create a new confirmation dialog.
    /// </summary>
    public ConfirmationDialog(
        string title,
        string message,
        string confirmText = "Delete",
        bool isDestructive = true,
        string? cancelText = null,
        double? width = null,
        double? height = null,
        string? typeToConfirm = null) : this()
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        // Uses the caller's text first, then the localized string, then the literal "Cancel" when
        // no services or translation are available.
        CancelButton.Content = cancelText ?? App.Services?.GetService<ILocalizationService>()?.GetString("common.cancel") ?? "Cancel";
        // MinWidth is set to the same value, because the XAML minimum of 420 would otherwise stop
        // a narrower width from taking effect.
        if (width.HasValue) { Width = width.Value; MinWidth = width.Value; }
        // An explicit height switches to manual sizing, so SizeToContent no longer recalculates
        // the height from the content. MinHeight is raised to match.
        if (height.HasValue) { SizeToContent = SizeToContent.Manual; Height = height.Value; MinHeight = height.Value; }

        // Non-destructive confirms get the neutral primary style instead of the red danger styling.
        if (!isDestructive)
        {
            ConfirmButton.Classes.Remove("btn-danger");
            ConfirmButton.Classes.Add("btn-primary");
        }

        // Type-to-confirm: reveal a text box and require the exact string (case-sensitive) before Confirm enables
        if (!string.IsNullOrEmpty(typeToConfirm))
        {
            // This is set only here, so it stays null when type-to-confirm is off.
            _requiredConfirmText = typeToConfirm;
            TypeToConfirmPanel.IsVisible = true;
            var loc = App.Services?.GetService<ILocalizationService>();
            var labelTemplate = loc?.GetString("dialog.confirm.typeToConfirmLabel") ?? "Type {0} to confirm:";
            // The template may use only placeholder {0}, since string.Format throws if it
            // references a higher index.
            TypeToConfirmLabel.Text = string.Format(labelTemplate, typeToConfirm);
            // Confirm stays disabled until the typed text matches.
            ConfirmButton.IsEnabled = false;
            TypeToConfirmInput.TextChanged += OnTypeToConfirmTextChanged;
        }
    }

    /// <summary>
    /// Apply the native window corner treatment (see <see cref="NativeWindowCorners"/>).
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        NativeWindowCorners.Apply(this);
    }

    /// <summary>
    /// Show a confirmation dialog and wait for user response.
    /// </summary>
    public static async Task<bool> ShowAsync(
        Window owner,
        string title,
        string message,
        string confirmText = "Delete",
        bool isDestructive = true,
        string? cancelText = null,
        double? width = null,
        double? height = null,
        string? typeToConfirm = null,
        bool showCancel = true)
    {
        var dialog = new ConfirmationDialog(title, message, confirmText, isDestructive, cancelText, width, height, typeToConfirm);
        dialog.CancelButton.IsVisible = showCancel;
        await dialog.ShowDialog(owner);
        // This stays false unless the Confirm button closed the dialog; Cancel or any other close
        // returns false.
        return dialog.IsConfirmed;
    }

    private void OnTypeToConfirmTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Leading and trailing spaces are ignored, but the comparison is ordinal and
        // case-sensitive. Empty input leaves Confirm disabled, because the required text is never
        // empty.
        ConfirmButton.IsEnabled = string.Equals(TypeToConfirmInput.Text?.Trim(), _requiredConfirmText, StringComparison.Ordinal);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnCancelClick(sender, e);
        }
    }
}
