using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.UI.Services;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// Abstract base class for all view models.
/// </summary>
/// <remarks>
/// Provides common changing functionality via CommunityToolkit MVVM.
/// </remarks>
public abstract partial class ViewModelBase : ObservableObject
{
  /// <summary>
  /// Generated IsBusy property shared by all view models for loading indicators.
  /// </summary>
  [ObservableProperty]
  private bool _isBusy;

  [ObservableProperty]
  [NotNull]
  private string _statusMessage = string.Empty;

  private IToastService? _toastService;

  /// <summary>
  /// Gets the toast service instance resolved from the DI container.
  /// </summary>
  protected IToastService? ToastService => _toastService ??=
    App.Services?.GetService(typeof(IToastService)) as IToastService;

  /// <summary>
  /// Shows a toast notification with the specified message and severity.
  /// </summary>
  /// <param name="message">The message text to display.</param>
  /// <param name="severity">The severity level for styling.</param>
  protected void ShowToast(string message, ToastSeverity severity = ToastSeverity.Info)
  {
    // Toasts are silently dropped when no toast service is available.
    ToastService?.Show(message, severity);
  }

  /// <summary>
  /// Shows a success toast notification (green ✅).
  /// </summary>
  /// <param name="message">The success message to display.</param>
  protected void ShowSuccessToast(string message)
  {
    ToastService?.ShowSuccess(message);
  }

  /// <summary>
  /// Shows an error toast notification (red ⛔).
  /// </summary>
  /// <param name="message">The error message to display.</param>
  protected void ShowErrorToast(string message)
  {
    ToastService?.ShowError(message);
  }
}
