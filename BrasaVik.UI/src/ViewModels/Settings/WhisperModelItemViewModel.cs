/*
 * Backs one row of the local speech-recognition model list, exposing download state, progress and
 * byte sizes for the view to bind to. The constructor seeds the downloaded flags from the model
 * info and the Whisper manager; after that only the commands change them, and only when the
 * manager call succeeds. Failures are logged and shown as toasts rather than thrown. Activation is
 * left to listeners of ActivateRequested. A second pair of commands manages an optional Neural
 * Engine encoder, which is keyed by the parsed Whisper size rather than the model Id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Localization;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Per-model item view model for the Local ASR list. Bundles download/progress
/// state, delete/activate commands, and display-only metadata. User-facing strings go through
/// ILocalizationService and error bodies stay verbatim — no translation.
/// </summary>
public partial class WhisperModelItemViewModel : ViewModelBase
{
    private readonly IAsrModelManager _asrModelManager;
    private readonly IWhisperModelManager _whisperModels;
    private readonly ILocalizationService _loc;
    private readonly ILogger _logger;

    public event EventHandler? ActivateRequested;
    public event EventHandler? DownloadCompleted;

    public AsrModelInfo Info { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDownloadEnabled))]
    private bool _isDownloading;

    [ObservableProperty]
    private float _downloadProgress;

    [ObservableProperty]
    private bool _isDownloaded;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDownloadEnabled))]
    private bool _isDownloadLocked;

    /// <summary>
    /// Changing this re-raises IsGpuRequiredWarningVisible, which also depends on the model size.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGpuRequiredWarningVisible))]
    private bool _isGpuAccelerationUnavailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAneDownloadEnabled))]
    private bool _isAneDownloading;

    [ObservableProperty]
    private float _aneDownloadProgress;

    [ObservableProperty]
    private bool _isAneDownloaded;

    /// <summary>
    /// Every size except Tiny, Base and Small counts as GPU-bound; an Id that fails to parse falls
    /// back to Tiny and so never shows the warning.
    /// </summary>
    private bool RequiresGpuAcceleration =>
        WhisperSize is not WhisperModelSize.Tiny and not WhisperModelSize.Base and not WhisperModelSize.Small;

    public bool IsGpuRequiredWarningVisible => IsGpuAccelerationUnavailable && RequiresGpuAcceleration;

    public string GpuRequiredWarningTooltip => "Needs a dedicated GPU (CUDA on Windows, Metal on Mac). "
        + "On CPU this runs slower than you speak — not usable for real-time dictation. "
        + "Use the Small model, or a cloud model, on this device.";

    /// <summary>
    /// Nothing in this class sets IsDownloadLocked; both flags notify this property so the button
    /// re-enables when either clears.
    /// </summary>
    public bool IsDownloadEnabled => !IsDownloading && !IsDownloadLocked;

    /// <summary>Shows the Neural Engine sub-row: CoreML-supported device + this is Whisper.</summary>
    public bool ShowAneAccelerator { get; }

    public string AneSizeDisplay { get; }

    public bool IsAneDownloadEnabled => !IsAneDownloading;

    public string SizeDisplay => FormatBytes(Info.SizeBytes);

    /// <summary>
    /// Parsing ignores case, so an Id of "small" maps to the Small size.
    /// </summary>
    public WhisperModelSize WhisperSize => Enum.TryParse<WhisperModelSize>(Info.Id, ignoreCase: true, out var size)
        ? size
        : WhisperModelSize.Tiny;

    public string Name => CleanDisplayName(Info.DisplayName);

    private static string CleanDisplayName(string name)
    {
        // Strip the quantization variant and any recommendation markers so the Models page
        // shows terse labels.
        var qIdx = name.IndexOf("(quantized", StringComparison.OrdinalIgnoreCase);
        // The check is > 0 rather than >= 0, so a name that starts with the marker is left whole
        // instead of becoming empty. For example, "Small (quantized)" trims to "Small".
        if (qIdx > 0)
        {
            name = name[..qIdx].TrimEnd();
        }

        var recIdx = name.IndexOf("— Recommended", StringComparison.OrdinalIgnoreCase);
        if (recIdx > 0)
        {
            name = name[..recIdx].TrimEnd();
        }

        return name;
    }

    public WhisperModelItemViewModel(
        AsrModelInfo info,
        IAsrModelManager asrModelManager,
        IWhisperModelManager whisperModels,
        ILocalizationService localizationService,
        ILogger logger)
    {
        Info = info;
        _asrModelManager = asrModelManager;
        _whisperModels = whisperModels;
        _loc = localizationService;
        _logger = logger;

        // Writing the backing field avoids raising change notifications during construction.
        _isDownloaded = info.IsDownloaded;

        // Neural Engine sub-row: only for Whisper models whose CoreML encoder is supported
        // and available on this device.
        var isWhisper = string.Equals(info.Engine, "whisper", StringComparison.OrdinalIgnoreCase);
        // Short-circuiting means a non-Whisper model never queries the CoreML manager.
        ShowAneAccelerator = isWhisper && _whisperModels.IsCoreMLSupported
            && _whisperModels.IsCoreMLEncoderAvailable(WhisperSize);
        _isAneDownloaded = ShowAneAccelerator && _whisperModels.IsCoreMLEncoderDownloaded(WhisperSize);
        // When the sub-row is hidden the size text is empty and the encoder size is never looked
        // up.
        AneSizeDisplay = ShowAneAccelerator
            ? FormatBytes(_whisperModels.GetCoreMLEncoderSizeBytes(WhisperSize))
            : string.Empty;
    }

    [RelayCommand]
    private void Activate()
    {
        // Consistency gate: only a downloaded row activates.
        if (!IsDownloaded)
        {
            return;
        }

        // IsActive is not changed here; whoever handles the event decides which row becomes
        // active.
        ActivateRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public async Task DownloadAsync()
    {
        // Re-entry guard: a second invocation while one is in flight returns without starting
        // another download.
        if (IsDownloading)
        {
            return;
        }

        IsDownloading = true;
        DownloadProgress = 0f;

        try
        {
            // Progress<T> posts callbacks to the synchronization context captured at creation, so
            // updates reach the bound property on that context when one exists.
            var progress = new Progress<float>(p => DownloadProgress = p);
            // CancellationToken.None means a started download cannot be cancelled from this row.
            await _asrModelManager.DownloadModelAsync(Info.Id, progress, CancellationToken.None);
            IsDownloaded = true;
            // DownloadCompleted fires only after the download returns normally, never after a
            // failure.
            DownloadCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Surface the failure as a toast. Error body stays verbatim — no translation.
            _logger.LogError(ex, "Failed to download model {Id}", Info.Id);
            ShowErrorToast(_loc.GetString("status.downloadFailed", ex.Message));
        }
        finally
        {
            // Runs on success and failure alike, so IsDownloadEnabled always recomputes to true
            // unless the row is locked.
            IsDownloading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        try
        {
            // No in-flight guard here, and IsDownloaded is cleared only if the delete completes
            // without throwing.
            await _asrModelManager.DeleteModelAsync(Info.Id);
            IsDownloaded = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete model {Id}", Info.Id);
            ShowErrorToast(_loc.GetString("status.deleteFailed", ex.Message));
        }
    }

    [RelayCommand]
    public async Task DownloadAneAsync()
    {
        if (IsAneDownloading)
        {
            return;
        }

        IsAneDownloading = true;
        AneDownloadProgress = 0f;

        try
        {
            var progress = new Progress<float>(p => AneDownloadProgress = p);
            await _whisperModels.DownloadCoreMLEncoderAsync(WhisperSize, progress, CancellationToken.None);
            // Re-check the encoder on disk after the download returns rather than trusting
            // the download alone.
            IsAneDownloaded = _whisperModels.IsCoreMLEncoderDownloaded(WhisperSize);
            if (!IsAneDownloaded)
            {
                // The encoder is still missing even though no exception was thrown, so a fixed
                // label fills the message in place of an exception text.
                ShowErrorToast(_loc.GetString("status.downloadFailed", "Neural Engine encoder"));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download Neural Engine encoder for {Id}", Info.Id);
            ShowErrorToast(_loc.GetString("status.downloadFailed", ex.Message));
        }
        finally
        {
            IsAneDownloading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteAneAsync()
    {
        try
        {
            await _whisperModels.DeleteCoreMLEncoderAsync(WhisperSize);
            // The flag stays true if the delete throws, keeping the row consistent with what is on
            // disk.
            IsAneDownloaded = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete Neural Engine encoder for {Id}", Info.Id);
            ShowErrorToast(_loc.GetString("status.deleteFailed", ex.Message));
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Uses decimal gigabytes and the current culture's number format. For example, 466,000,000
        // bytes gives 0.466, shown as "0.47 GB".
        return $"{bytes / 1e9:F2} GB";
    }
}
