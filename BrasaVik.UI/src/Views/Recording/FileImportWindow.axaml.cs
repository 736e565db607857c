using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views.Recording;

/// <summary>
/// Hosts the <see cref="FileImportView"/> inside a frameless popup window.
/// Dismissed by clicking the close button or pressing Escape.
/// </summary>
public partial class FileImportWindow : Window
{
    /// <summary>
    /// Position used to anchor the window on the active monitor when it opens.
    /// </summary>
    public PixelPoint? CursorAnchor { get; set; }

    public FileImportWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Startup location is Manual, so placement happens here once the window exists; CursorAnchor
    /// may be null.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        WindowPositioning.CenterOnActiveMonitor(this, CursorAnchor);
    }

    /// <summary>
    /// The handle stops 40 pixels short of the right edge, leaving the close button clickable.
    /// </summary>
    private void OnDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a move-drag, so other buttons never begin one.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
