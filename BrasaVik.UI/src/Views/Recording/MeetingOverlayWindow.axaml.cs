using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrasaVik.Core.ViewModels.Recording;

namespace BrasaVik.UI.Views.Recording;

/// <summary>Floating live-meeting recorder: options, levels, partial text, start/stop/cancel.</summary>
public partial class MeetingOverlayWindow : Window
{
    private MeetingOverlayViewModel? _vm;

    public PixelPoint? CursorAnchor { get; set; }

    /// <summary>Forwards the view model's request to open the finished session.</summary>
    public event Action<Guid>? ViewerRequested;

    public MeetingOverlayWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (_vm is not null) _vm.OpenViewerRequested -= OnOpenViewerRequested;
            _vm = DataContext as MeetingOverlayViewModel;
            if (_vm is not null) _vm.OpenViewerRequested += OnOpenViewerRequested;
        };
        Closed += (_, _) => { if (_vm is not null) _vm.OpenViewerRequested -= OnOpenViewerRequested; };
    }

    private void OnOpenViewerRequested(Guid sessionId)
    {
        ViewerRequested?.Invoke(sessionId);
        Close();
    }

    private void OnOpened(object? sender, EventArgs e) => WindowPositioning.CenterOnActiveMonitor(this, CursorAnchor);

    private void OnDragPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes only while idle, so a running meeting is never dropped by a stray key.
        if (e.Key == Key.Escape && _vm is not { IsRecording: true } and not { IsProcessing: true }) Close();
    }
}
