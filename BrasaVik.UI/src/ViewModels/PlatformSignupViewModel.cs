/*
 * Drives a sign-in screen. InitializeAsync raises Completed at once when the auth service reports
 * it is configured. Otherwise the sign-in command calls the service and either raises Completed or
 * shows an error message, and Skip raises Completed without signing in. IsLoading gates the
 * sign-in command through CanSignIn, so each change to it is followed by NotifyCanExecuteChanged.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels;

public partial class PlatformSignupViewModel : ViewModelBase
{
    private readonly IPlatformAuthService _platformAuthService;
    private readonly ILogger<PlatformSignupViewModel> _logger;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public event EventHandler? Completed;

    public PlatformSignupViewModel(
        IPlatformAuthService platformAuthService,
        ILogger<PlatformSignupViewModel> logger)
    {
        _platformAuthService = platformAuthService;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        var isSignedIn = await _platformAuthService.IsConfiguredAsync();
        if (isSignedIn)
            Completed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        IsLoading = true;
        // CanSignIn reads IsLoading, so the command must be told to re-query it or the button
        // would stay enabled during sign-in.
        SignInCommand.NotifyCanExecuteChanged();
        ErrorMessage = string.Empty;

        // Runs on the captured synchronization context and, after ten seconds, clears IsLoading
        // and re-enables the command whether or not the sign-in call has returned.
        _ = Task.Delay(TimeSpan.FromSeconds(10))
            .ContinueWith(_ =>
            {
                IsLoading = false;
                SignInCommand.NotifyCanExecuteChanged();
            }, TaskScheduler.FromCurrentSynchronizationContext());

        try
        {
            var result = await _platformAuthService.SignInAsync();

            if (result.Success)
                Completed?.Invoke(this, EventArgs.Empty);
            else
                ErrorMessage = result.ErrorMessage ?? "Sign-in failed. Please try again.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sign-in failed");
            // Exception details go only to the log, and the user sees a generic message.
            ErrorMessage = "An error occurred. Please try again.";
        }
        finally
        {
            IsLoading = false;
            SignInCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanSignIn() => !IsLoading;

    [RelayCommand]
    private void Skip() => Completed?.Invoke(this, EventArgs.Empty);
}
