using System.Collections.ObjectModel;
using BrasaVik.UI.ViewModels.Notifications;

namespace BrasaVik.UI.Services;

public enum ToastSeverity { Info, Success, Warning, Error }

/// <summary>In-app toasts shown by the settings window's toast host.</summary>
public interface IToastService
{
    ObservableCollection<ToastViewModel> Toasts { get; }
    void Show(string message, ToastSeverity severity = ToastSeverity.Info, TimeSpan? duration = null);
    void ShowSuccess(string message);
    void ShowError(string message);
    void ShowInfo(string message);
    void ShowWarning(string message);
}
