/*
 * Backs one local LLM catalog entry in settings. It downloads and deletes the model through the
 * model manager, logging failures and showing an error toast. It raises ActivateRequested only
 * when the model is downloaded, so an owner handles activation. Button availability comes from
 * IsDownloading and IsDownloadLocked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Localization;
using Microsoft.Extensions.Logging;

using BrasaVik.UI.ViewModels;
namespace BrasaVik.UI.ViewModels.Settings;

public partial class LlmModelItemViewModel : ViewModelBase
{
    private readonly ILocalModelManager _modelManager;
    private readonly ILocalizationService _loc;
    private readonly ILogger _logger;

    [ObservableProperty] private bool _isDownloading;
    public bool IsDownloadEnabled => !IsDownloading && !IsDownloadLocked;
    [ObservableProperty] private float _downloadProgress;
    [ObservableProperty] private bool _isDownloaded;
    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// True keeps the card's Download button disabled (see <see cref="IsDownloadEnabled"/>),
    /// so a download can't be started while another one is in flight.
    /// </summary>
    [ObservableProperty] private bool _isDownloadLocked;

    /// <summary>
    /// IsDownloadEnabled is computed, so both change hooks must raise its notification or bound
    /// buttons would not refresh.
    /// </summary>
    partial void OnIsDownloadingChanged(bool value) => OnPropertyChanged(nameof(IsDownloadEnabled));
    partial void OnIsDownloadLockedChanged(bool value) => OnPropertyChanged(nameof(IsDownloadEnabled));

    public LlmModelInfo Info { get; }
    public string SizeDisplay => FormatBytes(Info.SizeBytes);

    public event EventHandler? ActivateRequested;

    public LlmModelItemViewModel(LlmModelInfo info, ILocalModelManager modelManager, ILocalizationService localizationService, ILogger logger)
    {
        Info = info;
        _modelManager = modelManager;
        _loc = localizationService;
        _logger = logger;
        // Sets the backing field directly, so construction raises no change notification.
        _isDownloaded = info.IsDownloaded;
    }

    [RelayCommand]
    private void Activate()
    {
        if (IsDownloaded)
            ActivateRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public async Task DownloadAsync()
    {
        // Stops a second run while one is active; the command can still be invoked directly.
        if (IsDownloading) return;
        IsDownloading = true;
        DownloadProgress = 0;

        try
        {
            // Progress<T> captures the current synchronization context when created, so reports
            // reach DownloadProgress on that context.
            var progress = new Progress<float>(p => DownloadProgress = p);
            await _modelManager.DownloadModelAsync(Info.Id, progress);
            IsDownloaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download model {ModelId}", Info.Id);
            ShowErrorToast(_loc.GetString("status.downloadFailed", ex.Message));
        }
        finally
        {
            // Runs on success and failure alike, so the Download button re-enables either way.
            IsDownloading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        try
        {
            // With no local path nothing is deleted, IsDownloaded stays as it is and no toast
            // appears.
            if (Info.LocalPath != null)
            {
                await _modelManager.DeleteModelAsync(Info.LocalPath);
                IsDownloaded = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete model {ModelId}", Info.Id);
            ShowErrorToast(_loc.GetString("status.deleteFailed", ex.Message));
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Uses decimal gigabytes, so 1,500,000,000 bytes becomes "1.50 GB" in the current
        // culture's number format.
        return $"{bytes / 1_000_000_000.0:F2} GB";
    }
}
