/*
 * Immutable view model for one toast: a fixed message and severity, flags the view can bind to for
 * styling, and a DismissCommand that runs the dismiss callback the caller supplies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using BrasaVik.UI.Services;

namespace BrasaVik.UI.ViewModels.Notifications;

public sealed class ToastViewModel : ObservableObject
{
    public ToastViewModel(string message, ToastSeverity severity, System.Action dismiss)
    {
        Message = message;
        Severity = severity;
        DismissCommand = new RelayCommand(dismiss);
    }

    public string Message { get; }
    public ToastSeverity Severity { get; }
    public ICommand DismissCommand { get; }

    /// <summary>
    /// Any other severity leaves all three flags false.
    /// </summary>
    public bool IsSuccess => Severity == ToastSeverity.Success;
    public bool IsError => Severity == ToastSeverity.Error;
    public bool IsWarning => Severity == ToastSeverity.Warning;
}
