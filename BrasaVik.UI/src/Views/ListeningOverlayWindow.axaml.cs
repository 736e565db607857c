/*
 * Keeps an overlay window in step with its view model. Left-button presses on the handles named
 * DragHandle and CapsuleDragHandle start a window drag. Escape and Up/Down are caught before child
 * controls get them. When the DataContext changes, the PropertyChanged subscription moves to the
 * new view model. Text changes then scroll the matching pair of scrollers to their end.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace BrasaVik.UI.Views;

public partial class ListeningOverlayWindow : Window
{
    private void InitializeComponent() => PopulateLayout(new LayoutTarget(this), this);

    /// <summary>
    /// Remembers which view model carries the handler so it can be detached later; null when the
    /// DataContext lacks INotifyPropertyChanged.
    /// </summary>
    private INotifyPropertyChanged? _subscribedVm;

    public ListeningOverlayWindow()
    {
        InitializeComponent();

        // A handle missing from the layout is skipped, so only handles that exist start a drag.
        foreach (var name in new[] { "DragHandle", "CapsuleDragHandle" })
        {
            if (this.FindControl<Border>(name) is { } handle)
            {
                handle.PointerPressed += (_, e) =>
                {
                    if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                        BeginMoveDrag(e);
                };
            }
        }

        // Tunnel routing lets the window see keys before the focused child can handle them.
        AddHandler(
            InputElement.KeyDownEvent,
            OnPreviewKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: false);

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from the previous VM (if any)
        if (_subscribedVm is not null)
            _subscribedVm.PropertyChanged -= OnVmPropertyChanged;

        _subscribedVm = DataContext as INotifyPropertyChanged;

        if (_subscribedVm is not null)
            _subscribedVm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewModels.ListeningOverlayViewModel.ResultText):
                ScrollToEnd("StreamingScroller", "CapsuleResultScroller");
                break;
            case nameof(ViewModels.ListeningOverlayViewModel.DraftTranscriptionText):
            case nameof(ViewModels.ListeningOverlayViewModel.FinalizedTranscriptionText):
                ScrollToEnd("LiveTranscriptScroller", "CapsuleLiveTranscriptScroller");
                break;
        }
    }

    private void ScrollToEnd(params string[] names)
    {
        foreach (var name in names)
        {
            // Posting at Background priority lets pending layout of the new text run before
            // scrolling; scrollers absent from the layout are ignored.
            if (this.FindControl<ScrollViewer>(name) is { } sv)
                Dispatcher.UIThread.Post(sv.ScrollToEnd, DispatcherPriority.Background);
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Every close request is cancelled, so the window instance stays alive.
        e.Cancel = true;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ViewModels.ListeningOverlayViewModel vm)
            return;

        if (e.Key == Key.Escape)
        {
            vm.CancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key is Key.Up or Key.Down)
        {
            // Don't steal Up/Down when a combo box has focus
            if (FocusManager?.GetFocusedElement() is ComboBox)
                return;
            // Up passes -1 and Down passes +1 to CycleLanguage.
            vm.CycleLanguage(e.Key == Key.Up ? -1 : 1);
            e.Handled = true;
        }
    }
}
