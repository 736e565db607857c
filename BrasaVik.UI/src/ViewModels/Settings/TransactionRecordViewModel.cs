/*
 * Wraps one TransactionRecord as a history row, turning its content, metadata and upload status
 * into display strings, flags and commands for the view. Every derived property reads the record
 * on each access and nothing is cached, so bindings see a change only when a generated setter
 * fires or NotifyRecordUpdated is called after the record changes. Shared static hooks are set
 * once by the host: playback, path resolution, localization and a clipboard writer. When any of
 * these is null, its feature quietly falls back to English text, the raw stored path, or doing
 * nothing.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.ViewModels.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class TransactionRecordViewModel : ObservableObject, IHistoryRow
{
    /// <summary>
    /// Every property dereferences this without a null check, so the record passed to the
    /// constructor must be non-null.
    /// </summary>
    private readonly TransactionRecord _record;

    /// <summary>
    /// The generator turns these fields into IsExpanded, IsPlaying and IsReprocessing, which raise
    /// change notifications. IsPlaying and IsReprocessing also call the partial hooks near the end
    /// of the class.
    /// </summary>
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isReprocessing;

    // Optional playback service injected after resolving the singleton in DI.
    // If null, TogglePlaybackCommand does nothing.
    public static IAudioPlaybackService? PlaybackService { get; set; }

    // Optional: resolves the portable recording path to an absolute path
    // for playback. Falls back to the raw stored path if null.
    public static IStoragePathResolver? StorageResolver { get; set; }

    // Localization service -- injected from DI. Static so all ViewModels
    // can share the same instance. Null means fall back to English defaults.
    public static ILocalizationService? Loc { get; set; }

    public TransactionRecordViewModel(TransactionRecord record)
        => _record = record;

    // IHistoryRow
    public Guid Id => _record.Id;
    public TransactionRecord Record => _record;
    public DateTime TimestampUtc => Record.TimestampUtc;
    /// <summary>
    /// Every row of this type reports Dictation, whatever the record holds.
    /// </summary>
    public HistoryItemKind Kind => HistoryItemKind.Dictation;

    // Display for the list header
    public string TimestampDisplay
    {
        get
        {
            // The age is measured against UtcNow when the property is read, so it goes stale until
            // a binding reads it again. For example, 30 seconds gives "Just now", 90 minutes gives
            // TotalHours 1.5 and so "1h ago", and 25 hours falls through to the date format. A
            // timestamp in the future makes the difference negative, so it also shows "Just now".
            var diff = DateTime.UtcNow - _record.TimestampUtc;
            if (diff.TotalMinutes < 1) return Loc?.GetString("time.justNow") ?? "Just now";
            // The cast truncates, so 59.9 minutes reads "59 min ago".
            if (diff.TotalMinutes < 60) return Loc?.GetString("time.minutesAgo", (int)diff.TotalMinutes) ?? $"{(int)diff.TotalMinutes} min ago";
            if (diff.TotalHours < 24) return Loc?.GetString("time.hoursAgo", (int)diff.TotalHours) ?? $"{(int)diff.TotalHours}h ago";
            // Older rows use local time and the current culture's month abbreviation, with no
            // localization key.
            return _record.TimestampUtc.ToLocalTime().ToString("MMM dd, HH:mm");
        }
    }

    /// <summary>
    /// F1 keeps one decimal, so 3.44 becomes "3.4s".
    /// </summary>
    public string TotalDurationDisplay => $"{_record.TotalDurationSeconds:F1}s";

    public string AsrSummary
    {
        get
        {
            var m = _record.Metadata;
            // The preview count is added only when it is non-zero. For example, 3 calls, 2
            // previews, model "x/y" and 4.0 seconds give "3 calls (2 preview), y, 4.0s".
            var previewInfo = m.AsrPreviewCallCount > 0 ? $" ({m.AsrPreviewCallCount} preview)" : "";
            return $"{m.AsrCallCount} calls{previewInfo}, {ShortModelName(m.AsrModel)}, {m.AsrDurationSeconds:F1}s";
        }
    }

    public string LlmSummary
    {
        get
        {
            var m = _record.Metadata;
            // A count of zero is shown as the skipped text. Any non-zero count uses the singular
            // word "call", and a null model shows "unknown".
            if (m.LlmCallCount == 0) return Loc?.GetString("history.skipped") ?? "Skipped";
            return $"{m.LlmCallCount} call, {ShortModelName(m.LlmModel ?? "unknown")}, {m.LlmDurationSeconds:F1}s";
        }
    }

    private static string ShortModelName(string modelId)
    {
        // Keeps only the text after the last slash, so "a/b/c" becomes "c". An id with no slash is
        // returned unchanged, and a trailing slash leaves an empty string.
        var slash = modelId.LastIndexOf('/');
        return slash >= 0 ? modelId[(slash + 1)..] : modelId;
    }

    public string AsrModelDisplay => _record.Metadata.AsrModel;
    /// <summary>
    /// Shows the full model id, unlike the shortened name used in LlmSummary.
    /// </summary>
    public string LlmModelDisplay => _record.Metadata.LlmCallCount > 0 ? _record.Metadata.LlmModel ?? "unknown" : (Loc?.GetString("history.skipped") ?? "Skipped");

    public string DisplayText
    {
        get
        {
            // Final content is preferred, then the raw transcription, then a placeholder, so
            // DisplayText is never empty.
            var text = !string.IsNullOrEmpty(_record.FinalContent)
                ? _record.FinalContent
                : _record.RawTranscription;
            return !string.IsNullOrEmpty(text) ? text : (Loc?.GetString("history.noTranscription") ?? "(no transcription)");
        }
    }

    public string ContentPreview
    {
        get
        {
            var text = DisplayText;
            // Text of exactly 120 characters is shown whole with no ellipsis. Only 121 characters
            // or more are cut to 120 plus "...".
            return text.Length > 120 ? text[..120] + "..." : text;
        }
    }

    /// <summary>
    /// Uses the same 120 threshold as ContentPreview, so the expand controls appear exactly when
    /// the preview was cut.
    /// </summary>
    public bool CanExpand => DisplayText.Length > 120;

    /// <summary>
    /// The labels are empty when the text cannot expand, so the links render as nothing.
    /// </summary>
    public string MoreLabel => CanExpand ? (Loc?.GetString("history.more") ?? "more") : string.Empty;
    public string LessLabel => CanExpand ? (Loc?.GetString("history.less") ?? "less") : string.Empty;

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    // Optional clipboard writer injected by the view layer. Decouples the
    // ViewModel from TopLevel lookup.
    public static Func<string, Task>? CopyToClipboard { get; set; }

    /// <summary>
    /// Unlike DisplayText, there is no placeholder here, so this may be empty; the copy command
    /// then skips the clipboard call.
    /// </summary>
    public string CopyableFinalText => string.IsNullOrEmpty(FinalContent) ? RawTranscription : FinalContent;

    [RelayCommand]
    private async Task CopyFinalContentAsync()
    {
        var text = CopyableFinalText;
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(text))
            await CopyToClipboard(text);
    }

    [RelayCommand]
    private async Task CopyRawTranscriptionAsync()
    {
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(RawTranscription))
            await CopyToClipboard(RawTranscription);
    }

    [RelayCommand]
    private async Task CopyWindowTitleAsync()
    {
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(WindowTitle))
            await CopyToClipboard(WindowTitle);
    }

    [RelayCommand]
    private async Task CopyAppNameAsync()
    {
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(AppName))
            await CopyToClipboard(AppName);
    }

    [RelayCommand]
    private async Task CopyAllMetadataAsync()
    {
        // With no clipboard writer the report is never built.
        if (CopyToClipboard is null) return;
        var meta = _record.Metadata;
        var sb = new StringBuilder();
        // Builds a plain-text report with fixed English labels; only the status line is localized.
        // Context lines and the preview and fallback counts appear only when set. The LLM section
        // appears only when calls are above zero, and each content block only when it is
        // non-empty.
        sb.AppendLine("--- Transaction Record ---");
        sb.AppendLine($"Timestamp:     {_record.TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Duration:      {_record.TotalDurationSeconds:F1}s");
        sb.AppendLine($"Status:        {StatusDisplay}");
        sb.AppendLine();
        sb.AppendLine("-- Context --");
        if (!string.IsNullOrEmpty(meta.ActiveAppName)) sb.AppendLine($"App:           {meta.ActiveAppName}");
        if (!string.IsNullOrEmpty(meta.WindowTitle)) sb.AppendLine($"Window Title:  {meta.WindowTitle}");
        if (!string.IsNullOrEmpty(meta.MatchedWorkspaceName)) sb.AppendLine($"Matched Workspace: {meta.MatchedWorkspaceName}");
        if (meta.WasCommandMode) sb.AppendLine("Mode:          Command");
        if (meta.WasStreaming) sb.AppendLine("Streaming:     Yes");
        sb.AppendLine();
        sb.AppendLine("-- ASR --");
        sb.AppendLine($"Model:         {meta.AsrModel}");
        sb.AppendLine($"Calls:         {meta.AsrCallCount}");
        if (meta.AsrPreviewCallCount > 0)
            sb.AppendLine($"Preview Calls: {meta.AsrPreviewCallCount}");
        if (meta.AsrFallbackCount > 0)
            sb.AppendLine($"Fallbacks:     {meta.AsrFallbackCount}");
        sb.AppendLine($"Duration:      {meta.AsrDurationSeconds:F1}s");
        sb.AppendLine($"Segments:      {meta.AudioSegmentCount}");
        sb.AppendLine($"Recording:     {meta.RecordingDurationSeconds:F1}s");
        if (meta.LlmCallCount > 0)
        {
            sb.AppendLine();
            sb.AppendLine("-- LLM --");
            sb.AppendLine($"Model:         {meta.LlmModel ?? "unknown"}");
            sb.AppendLine($"Calls:         {meta.LlmCallCount}");
            sb.AppendLine($"Duration:      {meta.LlmDurationSeconds:F1}s");
        }
        sb.AppendLine();
        sb.AppendLine("-- Content --");
        if (!string.IsNullOrEmpty(_record.RawTranscription))
        {
            sb.AppendLine("Raw Transcription:");
            sb.AppendLine(_record.RawTranscription);
        }
        if (!string.IsNullOrEmpty(_record.FinalContent))
        {
            sb.AppendLine("Final Content:");
            sb.AppendLine(_record.FinalContent);
        }
        // TrimEnd removes the newline left by the last AppendLine.
        await CopyToClipboard(sb.ToString().TrimEnd());
    }

    public string RawTranscription => _record.RawTranscription;
    public string FinalContent => _record.FinalContent;

    /// <summary>
    /// Text reprocessing needs a raw transcription and is blocked while reprocessing, for cancelled
    /// rows and for command mode. CanReprocessAsr instead needs the audio file to exist on disk.
    /// </summary>
    public bool CanReprocess => !IsReprocessing && !WasCancelled
        && !WasCommandMode && !string.IsNullOrEmpty(_record.RawTranscription);

    public bool CanReprocessAsr => !IsReprocessing && !WasCancelled && HasAudio;

    /// <summary>
    /// The raw text is shown beside the final text only when both exist and at least one LLM call
    /// ran.
    /// </summary>
    public bool ShowRawTranscription =>
        !string.IsNullOrEmpty(_record.RawTranscription)
        && !string.IsNullOrEmpty(_record.FinalContent)
        && _record.Metadata.LlmCallCount > 0;

    /// <summary>
    /// Uses ordinal string equality, and can be true only when ShowRawTranscription is.
    /// </summary>
    public bool IsRawSameAsFinal => ShowRawTranscription
        && _record.RawTranscription == _record.FinalContent;

    /// <summary>
    /// Raises change notifications for the derived content, model, reprocess and upload-status
    /// properties. Call it after the record is changed in place, because these properties cannot
    /// detect the change themselves.
    /// </summary>
    public void NotifyRecordUpdated()
    {
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(ContentPreview));
        OnPropertyChanged(nameof(CanExpand));
        OnPropertyChanged(nameof(MoreLabel));
        OnPropertyChanged(nameof(LessLabel));
        OnPropertyChanged(nameof(FinalContent));
        OnPropertyChanged(nameof(CopyableFinalText));
        OnPropertyChanged(nameof(RawTranscription));
        OnPropertyChanged(nameof(LlmSummary));
        OnPropertyChanged(nameof(AsrSummary));
        OnPropertyChanged(nameof(AsrModelDisplay));
        OnPropertyChanged(nameof(LlmModelDisplay));
        OnPropertyChanged(nameof(CanReprocess));
        OnPropertyChanged(nameof(ShowRawTranscription));
        OnPropertyChanged(nameof(IsRawSameAsFinal));
        // Upload-status properties — re-raised so the badge and any
        // bound row visuals refresh on status transitions.
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(IsPendingUpload));
        OnPropertyChanged(nameof(IsUploading));
        OnPropertyChanged(nameof(IsFailedUpload));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(LastErrorCode));
        OnPropertyChanged(nameof(LastErrorMessage));
        OnPropertyChanged(nameof(LastAttemptAt));
        OnPropertyChanged(nameof(AttemptCount));
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(ShowStatusBadge));
        OnPropertyChanged(nameof(ShowLongUploadAffordance));
    }

    // --- Metadata properties for expanded detail view ---

    public int SegmentCount => _record.Metadata.AudioSegmentCount;
    public string? AppName => _record.Metadata.ActiveAppName;
    public string? WindowTitle => _record.Metadata.WindowTitle;
    public string? MatchedWorkspaceName => _record.Metadata.MatchedWorkspaceName;
    public bool WasStreaming => _record.Metadata.WasStreaming;
    public bool WasCancelled => _record.Metadata.WasCancelled;
    /// <summary>
    /// Reflects only the cancellation flag, not the upload Status.
    /// </summary>
    public string StatusDisplay => !_record.Metadata.WasCancelled
        ? (Loc?.GetString("history.completed") ?? "Completed")
        : (Loc?.GetString("history.cancelled") ?? "Cancelled");

    public bool WasCommandMode => _record.Metadata.WasCommandMode;

    // Upload lifecycle. Mirrors the persisted TransactionStatus enum.
    public TransactionStatus Status => _record.Status;
    /// <summary>
    /// Each flag tests one TransactionStatus value, so at most one of the four is true at a time.
    /// </summary>
    public bool IsPendingUpload => Status == TransactionStatus.PendingUpload;
    public bool IsUploading => Status == TransactionStatus.Uploading;
    public bool IsFailedUpload => Status == TransactionStatus.FailedUpload;
    public bool IsCompleted => Status == TransactionStatus.Completed;
    public string? LastErrorCode => _record.Metadata.LastErrorCode;
    public string? LastErrorMessage => _record.Metadata.LastErrorMessage;
    public DateTime? LastAttemptAt => _record.Metadata.LastAttemptAt;
    public int AttemptCount => _record.Metadata.AttemptCount;

    // Long-upload affordance: true once an in-flight upload has been
    // running for more than 10s since the last attempt.
    public bool ShowLongUploadAffordance =>
        IsUploading && LastAttemptAt is { } at &&
        (DateTime.UtcNow - at) > TimeSpan.FromSeconds(10);

    // Status text. Empty when the row is in a non-badge state
    // (Completed) so the XAML can use this as a Visibility predicate
    // without a separate IsCompleted check.
    public string StatusBadgeText => Status switch
    {
        TransactionStatus.PendingUpload => "Saved",
        TransactionStatus.Uploading => "Uploading",
        TransactionStatus.FailedUpload => "Upload failed",
        _ => string.Empty,
    };

    public bool ShowStatusBadge => Status != TransactionStatus.Completed;

    // Dead-air metadata: lets the detail view warn that part of the audio
    // was lost and the transcript may be incomplete. Records created before
    // the metadata existed show nothing.
    public double DeadAirSeconds => _record.Metadata.DeadAirSeconds;
    /// <summary>
    /// Both the run count and the seconds must be positive, so zeros from records without this
    /// metadata show no warning.
    /// </summary>
    public bool HasDeadAir =>
        _record.Metadata.DeadAirRunCount > 0 && DeadAirSeconds > 0;

    public string DeadAirWarning
    {
        get
        {
            if (!HasDeadAir) return string.Empty;
            // The seconds are formatted to one decimal before being passed to localization, so
            // 1.26 becomes "1.3".
            return Loc?.GetString("history.deadAirWarning", DeadAirSeconds.ToString("0.0"))
                ?? $"{DeadAirSeconds:0.0}s of audio was lost — the microphone stalled, so this transcript may be incomplete";
        }
    }

    /// <summary>
    /// When the resolver is unset or returns null, the raw stored path is used instead.
    /// </summary>
    public string AudioFilePath => StorageResolver?.ResolveRecordingPath(_record.Metadata.AudioFilePath) ?? _record.Metadata.AudioFilePath;
    public bool HasAudio
    {
        get
        {
            var path = AudioFilePath;
            // Checks the file system on every read; the result is not cached.
            return !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
        }
    }
    public string PlayButtonLabel => IsPlaying ? "■" : "▶";

    /// <summary>
    /// These hooks are called by the generated setters, keeping the label and the reprocess flags
    /// in step with their source fields.
    /// </summary>
    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(PlayButtonLabel));
    partial void OnIsReprocessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanReprocess));
        OnPropertyChanged(nameof(CanReprocessAsr));
    }

    [RelayCommand]
    private void TogglePlayback()
    {
        if (PlaybackService is null)
            return;

        // While playing, a press stops playback and clears the flag right away.
        if (IsPlaying)
        {
            PlaybackService.Stop();
            IsPlaying = false;
            return;
        }

        if (HasAudio)
        {
            // The service is static and shared by all rows, so Stop is called before starting, to
            // halt playback begun from another row.
            PlaybackService.Stop();
            IsPlaying = true;
            // ContinueWith runs whether playback completes, faults or is cancelled. It posts the
            // flag reset to the UI thread because the continuation may run on another thread, and
            // the returned task is discarded.
            _ = PlaybackService.PlayFileAsync(AudioFilePath)
                .ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => IsPlaying = false));
        }
    }
}
