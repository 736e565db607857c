/*
 * Opens meeting-related windows on the Avalonia UI thread, resolving each window's view model from
 * the service provider and anchoring the window at the cursor when a cursor provider is
 * registered. Each call to the meeting overlay opens a new window with its own view model, which
 * is disposed when that window closes. The file import window is kept to a single instance tracked
 * in _activeFileImportWindow. Import completion and viewer requests send the user to the
 * application's Settings window at its history page.
 */
using Microsoft.Extensions.DependencyInjection;
using BrasaVik.Core.Services;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.ViewModels.Recording;
using BrasaVik.UI.Views.Recording;
using Avalonia;
using Avalonia.Threading;

namespace BrasaVik.UI.Services;

public sealed class MeetingUiLauncher : IMeetingUiLauncher
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Set while an import window is open and cleared in its Closed handler; while it is set, a new
    /// request only brings that window forward.
    /// </summary>
    private FileImportWindow? _activeFileImportWindow;

    public MeetingUiLauncher(IServiceProvider services)
    {
        _services = services;
    }

    public void ShowMeetingOverlay()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            var vm = _services.GetRequiredService<MeetingOverlayViewModel>();
            var window = new MeetingOverlayWindow
            {
                DataContext = vm,
                CursorAnchor = CurrentCursorAnchor()
            };
            window.ViewerRequested += OnViewerRequested;
            window.Closed += (_, _) =>
            {
                window.ViewerRequested -= OnViewerRequested;
                vm.Dispose();
            };
            window.Show();
            // Initialization starts only after the window is shown, and any exception it throws is
            // swallowed so the posted callback does not fault.
            try { await vm.InitializeAsync(); } catch { }
        });
    }

    /// <summary>Where to anchor the overlay: the live cursor at open time.</summary>
    private PixelPoint? CurrentCursorAnchor()
    {
        var provider = _services.GetService<ICursorPositionProvider>();
        if (provider is null) return null;
        var (cx, cy) = provider.GetCursorPosition();
        return new PixelPoint(cx, cy);
    }

    public void ShowFileImport(Action<Guid>? onCompleted = null)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            // Re-selecting "Import audio file" while the window is already
            // open brings it to the foreground rather than stacking a second
            // independent import.
            if (_activeFileImportWindow is { } existing)
            {
                existing.Activate();
                return;
            }

            var vm = _services.GetRequiredService<FileImportViewModel>();
            var window = new FileImportWindow
            {
                DataContext = vm,
                CursorAnchor = CurrentCursorAnchor()
            };
            // Recorded before Show and before the await, so a later posted request on the UI
            // thread finds it and only activates the open window.
            _activeFileImportWindow = window;

            void OnImportCompleted(Guid sessionId)
            {
                // Detaches first so the handler runs once, then closes the window, which also runs
                // the Closed handler below; a caller-supplied callback replaces the default jump
                // to history.
                vm.ImportCompleted -= OnImportCompleted;
                window.Close();
                if (onCompleted is not null) onCompleted(sessionId);
                else if (Avalonia.Application.Current is App completedApp) completedApp.ShowSettingsWindowAtHistory();
            }

            vm.ImportCompleted += OnImportCompleted;
            window.Closed += (_, _) =>
            {
                vm.ImportCompleted -= OnImportCompleted;
                // Closing the window by any means runs the cancel command whenever it can still
                // execute, then lifts the Settings dimming and frees the single-instance slot.
                if (vm.CancelCommand.CanExecute(null)) vm.CancelCommand.Execute(null);
                if (Avalonia.Application.Current is App closedApp) closedApp.HideSettingsWindowDimming();
                _activeFileImportWindow = null;
            };
            // Dim Settings while the import window is open.
            if (Avalonia.Application.Current is App app) app.ShowSettingsWindowDimming();
            window.Show();
            try { await vm.InitializeAsync(); } catch { }
        });
    }

    public void ShowHistory()
    {
        if (Avalonia.Application.Current is App app)
            app.ShowSettingsWindowAtHistory();
    }

    /// <summary>
    /// The session id is not used; the Settings window is opened at its history page.
    /// </summary>
    private void OnViewerRequested(Guid sessionId)
    {
        if (Avalonia.Application.Current is App app)
            app.ShowSettingsWindowAtHistory();
    }
}
