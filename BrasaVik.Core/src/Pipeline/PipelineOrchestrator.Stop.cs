using BrasaVik.Abstractions.Asr;
using BrasaVik.Core.Asr;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Events;
using BrasaVik.Core.Recording;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;
using Microsoft.Extensions.Logging;
using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Core.Pipeline;

/// <summary>
/// The stop half of dictation: stop capture, transcribe (streaming flush or batch with fallback),
/// clean the text, refine or run the command, deliver (inject, or copy mode when nothing takes the
/// text), then save the audio and the transaction.
/// </summary>
public partial class PipelineOrchestrator
{
    private const int MinAudioBytes = 16000;
    private const float SilenceRms = 0.0005f;

    public async Task<string> StopRecordingAndProcessAsync(CancellationToken cancellationToken = default)
    {
        // This is a non-blocking try: a concurrent stop returns empty at once instead of queueing.
        // The lock is released in the finally.
        if (!await _stopProcessLock.WaitAsync(0, CancellationToken.None))
        {
            _logger.LogWarning("Stop ignored: another stop is already processing");
            return string.Empty;
        }

        try
        {
            if (_currentState != PipelineState.Listening)
            {
                _logger.LogWarning("Cannot stop recording: current state is {State}", _currentState);
                return string.Empty;
            }

            _diag?.Mark("pipeline_stop");
            StopTimeoutTimers();
            _durationTimer.Stop();
            var duration = _durationTimer.Elapsed;
            // The session's command state is copied to locals and the fields cleared before any
            // await, so a later session starts clean even if this one throws.
            bool isCommandMode = _isCommandMode;
            string selectedText = _capturedSelectedText ?? string.Empty;
            var appContext = _capturedAppContext;
            _isCommandMode = false;
            _capturedSelectedText = null;
            // A new id per stop keys the saved audio, the pending record, the history record and
            // trial usage.
            _currentTransactionId = Guid.NewGuid();
            _pendingRecord = null;
            _pendingAudioFilePath = null;
            LastInjectionAborted = false;

            // This must be read before StopCaptureForProcessingAsync, which ends that
            // subscription.
            bool hadSharedStream = _wakeWordService?.HasActivePipelineSubscription ?? false;
            TransitionState(PipelineState.Processing);
            var token = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _processingCts?.Token ?? CancellationToken.None).Token;
            await StopCaptureForProcessingAsync(hadSharedStream);
            _deadAir.Complete();
            _audioDuckingService?.Unduck();
            if (_soundEffectsEnabled)
            {
                _soundEffectService?.PlayStop();
            }
            await _overlayService.UpdateStateAsync(OverlayState.Processing);

            var settings = await _settingsService.LoadAsync();
            // The truncation is read and reset so it cannot carry into the next session. A tail
            // scan is only tried on the shared stream when no live value was set.
            int truncateMs = _finishPhraseTruncateMs;
            _finishPhraseTruncateMs = 0;
            if (truncateMs == 0 && hadSharedStream)
            {
                truncateMs = ScanAudioTailForFinishPhrase(_accumulator.GetAccumulatedAudio(), settings.WakeWord);
            }
            if (truncateMs > 0)
            {
                // Truncation happens before the audio is read out, so the finish phrase is not
                // transcribed.
                _accumulator.TruncateFromEnd(TimeSpan.FromMilliseconds(truncateMs));
            }
            // The audio and raw byte count are taken before Clear empties the accumulator.
            byte[] audio = _accumulator.GetAccumulatedAudio();
            int rawBytes = _accumulator.TotalRawBytes;
            _accumulator.Clear();

            var metadata = new TransactionMetadata
            {
                RecordingDurationSeconds = duration.TotalSeconds,
                ActiveAppName = appContext?.ActiveAppName,
                WindowTitle = appContext?.WindowTitle,
                WasCommandMode = isCommandMode,
                DeadAirSeconds = _deadAir.SignalLossSeconds,
                DeadAirRunCount = _deadAir.SignalLossRunCount,
                TransactionId = _currentTransactionId.ToString(),
                AudioSegmentCount = 1
            };

            var workspace = _streamingWorkspace ?? await LoadResolvedWorkspaceAsync();
            // A workspace picked in the overlay while recording is the one this dictation uses.
            if (_overlayService.SelectedWorkspaceIdOverride is Guid chosenId && chosenId != workspace?.Id)
            {
                _resolvedWorkspaceId = chosenId;
                workspace = await LoadResolvedWorkspaceAsync();
                // Clearing the streaming data makes RefineAsync load content for the newly chosen
                // workspace. Both model overrides follow that workspace and become null when it
                // has none or fails to load.
                _streamingWorkspaceData = null;
                _overrideAsrModelId = workspace?.PreferredAsrModelId;
                _overrideTextModelId = workspace?.PreferredTextModelId;
            }
            metadata.MatchedWorkspaceId = workspace?.Id;
            metadata.MatchedWorkspaceName = workspace?.Name;

            string rawText;
            var asrWatch = System.Diagnostics.Stopwatch.StartNew();
            if (_streamingCoordinator is { } coordinator)
            {
                lock (_sessionAudioLock)
                {
                    // Segments are snapshotted under the session-audio lock.
                    _streamingSegmentsForRetry = _streamingSessionAudio?.ToList();
                }
                _streamingTailForRetry = audio;
                // The streaming path has no minimum-size or silence check; the coordinator
                // receives the remaining tail.
                rawText = await coordinator.FlushAndCompleteAsync(audio, rawBytes);
                metadata.WasStreaming = true;
                metadata.AudioSegmentCount = coordinator.CompletedSegmentCount;
                metadata.AsrCallCount = coordinator.AsrCallCount;
                metadata.AsrFallbackCount = coordinator.AsrFallbackCount;
                metadata.AsrPreviewCallCount = coordinator.AsrPreviewCallCount;
                await CleanupStreamingCoordinatorAsync();
                ResaveFullStreamingAudioForRetry();
            }
            else
            {
                // Batch only: audio under MinAudioBytes, a session with no detected speech, or RMS
                // below SilenceRms ends here with no ASR call and no history record.
                if (audio.Length < MinAudioBytes || !_speechDetectedDuringSession || ComputeRmsEnergy(audio) < SilenceRms)
                {
                    _logger.LogInformation("No speech captured ({Bytes} bytes); nothing to process", audio.Length);
                    await FinishWithoutTextAsync();
                    return string.Empty;
                }
                // Audio and the pending record are saved before transcription, so an ASR failure
                // leaves something to retry.
                _pendingAudioFilePath = _recordingSaver?.Save(_currentTransactionId, audio);
                metadata.AudioFilePath = _pendingAudioFilePath;
                await SavePendingUploadAsync(metadata);
                rawText = await TranscribeBatchAsync(audio, settings, workspace, metadata, token);
            }
            metadata.AsrDurationSeconds = asrWatch.Elapsed.TotalSeconds;
            metadata.AsrModel = _resolvedAsrBackend ?? $"Local/{settings.WhisperModel}";
            metadata.AudioFilePath ??= _pendingAudioFilePath;
            _diag?.Mark("asr_done");
            // A cancellation during ASR stops before refinement.
            token.ThrowIfCancellationRequested();

            // Loops are collapsed before wake-word stripping and dictionary replacement.
            rawText = BatchAudioChunker.CollapseHallucinationLoops(rawText.Trim());
            string text = StripWakeWordPhrases(rawText, settings.WakeWord);
            if (_dictionaryService != null && settings.PersonalDictionaryEnabled && text.Length > 0)
            {
                text = await _dictionaryService.ApplyToTextAsync(text);
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogInformation("Transcription was empty; nothing to deliver");
                // An empty result deletes the Uploading record, so history keeps no entry without
                // text.
                if (_pendingRecord != null)
                {
                    await _historyService!.DeleteAsync(_pendingRecord.Id);
                }
                await FinishWithoutTextAsync();
                return string.Empty;
            }

            string finalText;
            // The watchdog allows the LLM timeout plus 5 s, e.g. 30 → 35 s. The finally exits the
            // phase even on throw.
            _watchdog?.NotifyPhaseEntered(WatchdogPhase.Refining, TimeSpan.FromSeconds(_cachedLlmTimeoutSeconds + 5));
            try
            {
                finalText = isCommandMode && _commandModeService != null
                    ? await RunCommandAsync(text, selectedText, settings, appContext, metadata, token)
                    : await RefineAsync(text, settings, workspace, appContext, metadata, token);
            }
            finally
            {
                _watchdog?.NotifyPhaseExited(WatchdogPhase.Refining);
            }
            token.ThrowIfCancellationRequested();

            TransitionState(PipelineState.Injecting);
            // In command mode with nothing selected, the result is published rather than injected.
            if (isCommandMode && selectedText.Length == 0)
            {
                _eventAggregator?.Publish(new CommandResultReadyEvent(finalText));
                await _overlayService.HideAsync();
            }
            else
            {
                await DeliverAsync(finalText, settings, appContext);
            }

            // Trial usage is recorded only after delivery.
            await RecordTrialUsageAsync(settings, duration.TotalSeconds);
            var record = _pendingRecord ?? new TransactionRecord { Id = _currentTransactionId };
            record.RawTranscription = rawText;
            record.FinalContent = finalText;
            record.TotalDurationSeconds = duration.TotalSeconds;
            record.Metadata = metadata;
            record.Status = TransactionStatus.Completed;
            _pendingRecord = null;
            _diag?.Mark("pipeline_done");
            // Done precedes TransactionCompleted; Idle follows it.
            TransitionState(PipelineState.Done);
            TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs { Record = record });
            TransitionState(PipelineState.Idle);
            return finalText;
        }
        catch (OperationCanceledException) when (_currentState is PipelineState.Cancelled or PipelineState.Idle || cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Processing cancelled");
            await CleanupStreamingCoordinatorAsync();
            if (_pendingRecord != null)
            {
                await _historyService!.DeleteAsync(_pendingRecord.Id);
                _pendingRecord = null;
            }
            // If the cancel already moved the state to Idle or Cancelled, the overlay is left
            // alone.
            if (_currentState != PipelineState.Idle && _currentState != PipelineState.Cancelled)
            {
                await _overlayService.HideAsync();
                TransitionState(PipelineState.Idle);
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Processing the recording failed");
            await CleanupStreamingCoordinatorAsync();
            if (_pendingRecord != null)
            {
                _pendingRecord.Status = TransactionStatus.FailedUpload;
                // Every exception other than FreeTierUploadFailedException is recorded as
                // "client_network".
                _pendingRecord.Metadata.LastErrorCode = ex is FreeTierUploadFailedException freeTier ? freeTier.ErrorCode : "client_network";
                _pendingRecord.Metadata.LastErrorMessage = ex.Message;
                _pendingRecord.Metadata.LastAttemptAt = DateTime.UtcNow;
                try
                {
                    await _historyService!.UpdateStatusAsync(_pendingRecord);
                }
                catch (Exception saveEx)
                {
                    _logger.LogWarning(saveEx, "Failed to mark the upload as failed");
                }
                _pendingRecord = null;
            }
            if (_soundEffectsEnabled)
            {
                _soundEffectService?.PlayError();
            }
            if (_trialExpiredDuringSession && ex is PlatformQuotaExceededException)
            {
                TierGateBlocked?.Invoke(this, TrialExpiredGateMessage);
            }
            TransitionState(PipelineState.Error, ex.Message);
            await _overlayService.UpdateStateAsync(OverlayState.Error);
            // The error state stays visible for 2 s and cannot be cancelled. It then resets to
            // Idle before rethrowing.
            await Task.Delay(2000, CancellationToken.None);
            await _overlayService.HideAsync();
            TransitionState(PipelineState.Idle);
            throw;
        }
        finally
        {
            // This runs on every path, including the early returns, so the lock is always
            // released.
            _streamingSegmentsForRetry = null;
            _streamingTailForRetry = null;
            _capturedAppContext = null;
            _stopProcessLock.Release();
        }
    }

    /// <summary>
    /// Releases only the source this session used: the wake-word tap, the hub borrow, or the mic.
    /// </summary>
    private async Task StopCaptureForProcessingAsync(bool hadSharedStream)
    {
        _receiverPassthrough = false;
        try
        {
            // Only the source this session used is released.
            if (hadSharedStream)
            {
                _wakeWordService?.EndPipelineSubscription();
            }
            else if (_startedHubSubscription)
            {
                EndHubSubscriptionIfStarted();
            }
            else
            {
                await _audioCaptureService.StopCaptureAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so the captured audio is still processed.
            _logger.LogWarning(ex, "Error stopping audio capture");
        }
    }

    private async Task FinishWithoutTextAsync()
    {
        await CleanupStreamingCoordinatorAsync();
        await _overlayService.HideAsync();
        TransitionState(PipelineState.Idle);
    }

    private async Task<Abstractions.Workspaces.Workspace?> LoadResolvedWorkspaceAsync()
    {
        if (_workspaceService == null || _resolvedWorkspaceId is not Guid id)
        {
            return null;
        }
        try
        {
            return await _workspaceService.GetWorkspaceAsync(id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Resolved workspace could not be loaded");
            return null;
        }
    }

    /// <summary>
    /// A cloud transcription is stored as Uploading before it starts, so a crash mid-upload leaves a
    /// record the startup demotion turns into a retryable FailedUpload.
    /// </summary>
    private async Task SavePendingUploadAsync(TransactionMetadata metadata)
    {
        // A pending record is written only for cloud ASR with saved audio. The override ASR model
        // picks the service.
        if (_historyService == null || _pendingAudioFilePath == null
            || await _asrServiceFactory.GetServiceAsync(_overrideAsrModelId) is not ICloudAsrService)
        {
            return;
        }
        metadata.Status = TransactionStatus.Uploading;
        metadata.LastAttemptAt = DateTime.UtcNow;
        metadata.AttemptCount = 1;
        _pendingRecord = new TransactionRecord { Id = _currentTransactionId, Metadata = metadata };
        try
        {
            await _historyService.SaveAsync(_pendingRecord);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to store the pending upload");
            // A failed save is not fatal; the session continues without a record.
            _pendingRecord = null;
        }
    }

    private async Task<string> TranscribeBatchAsync(byte[] audio, AppSettings settings, Abstractions.Workspaces.Workspace? workspace,
        TransactionMetadata metadata, CancellationToken token)
    {
        var (prompt, keywords) = await BuildAsrPromptAsync(settings, workspace, token);
        int maxSeconds = BatchAudioChunker.GetDefaultMaxAudioSeconds(_resolvedAsrBackend ?? settings.WhisperModel.ToString());
        // This compares at 32000 bytes per audio second: maxSeconds 30 → 960,000 bytes. Longer
        // audio is split into chunks.
        if (audio.Length <= maxSeconds * 32000)
        {
            metadata.AsrCallCount = 1;
            var result = await TranscribeWithFallbackAsync(audio, audio.Length, prompt, keywords, token);
            _debugCapture.SaveTranscription(audio, result);
            return result.Text;
        }

        var chunks = BatchAudioChunker.Split(audio, maxSeconds);
        try
        {
            var texts = new List<string>();
            for (int i = 0; i < chunks.Count; i++)
            {
                var result = await TranscribeWithFallbackAsync(chunks[i].PcmData, chunks[i].Length, prompt, keywords, token, i, chunks.Count);
                texts.Add(result.Text);
            }
            // Counts are set only after every chunk succeeds.
            metadata.AsrCallCount = chunks.Count;
            metadata.AudioSegmentCount = chunks.Count;
            return BatchAudioChunker.MergeTranscriptions(texts, chunks.Select(c => c.HasLeadingOverlap).ToList());
        }
        finally
        {
            // Chunks are disposed even when a chunk fails.
            chunks.ForEach(c => c.Dispose());
        }
    }

    private async Task<(string? Prompt, IReadOnlyList<string>? Keywords)> BuildAsrPromptAsync(AppSettings settings,
        Abstractions.Workspaces.Workspace? workspace, CancellationToken token)
    {
        try
        {
            var synced = _syncedSettingsStore != null ? await _syncedSettingsStore.LoadAsync(token) : new SyncedSettingsData();
            // Cloud vs. local vocabulary is decided by the default ASR service, not the override.
            bool defaultIsCloud = await _asrServiceFactory.GetServiceAsync(null) is ICloudAsrService;
            var composition = WorkspaceGlobalLayerExtensions.ResolveVocabularyComposition(workspace, synced, defaultIsCloud);
            List<string>? triggers = null;
            if (_dictionaryService != null && settings.PersonalDictionaryEnabled)
            {
                triggers = (await _dictionaryService.GetEntriesAsync()).Where(e => e.IsEnabled && !e.IsSnippet).Select(e => e.Trigger).ToList();
            }
            return (AsrPromptBuilder.Build(workspace, synced, composition, triggers), AsrPromptBuilder.BuildKeywords(workspace, synced, composition, triggers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "ASR vocabulary prompt could not be built; transcribing without it");
            return (null, null);
        }
    }

    /// <summary>
    /// The refinement gate decides raw vs. workspace vs. global model. A quota refusal keeps the raw
    /// text, remembers when the quota resets and announces the first hit; other failures fall back
    /// to the raw text inside the refinement service.
    /// </summary>
    private async Task<string> RefineAsync(string text, AppSettings settings, Abstractions.Workspaces.Workspace? workspace,
        AppContext? appContext, TransactionMetadata metadata, CancellationToken token)
    {
        var outcome = RefinementGate.Decide(settings.AiRefinementEnabled, workspace?.AiRefinementDisabled ?? false, _overrideTextModelId.HasValue);
        // Until the quota reset time, refinement is skipped without calling the service.
        if (outcome == RefinementOutcome.Raw || (_llmQuotaResetsAt is { } resetsAt && DateTime.UtcNow < resetsAt))
        {
            return text;
        }

        _diag?.Mark("llm_start");
        var ide = appContext != null && settings.IdeIntegrationEnabled ? _ideContextDetector?.DetectContext(appContext) : null;
        string? workspaceData = _streamingWorkspaceData;
        // Streaming-time data is reused when present. A load failure leaves it null and refinement
        // still runs.
        if (workspaceData == null && workspace != null)
        {
            try
            {
                workspaceData = await _workspaceService!.GetWorkspaceContentForInjectionAsync(workspace.Id, settings.Workspaces.MaxContentCharacters);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Workspace content could not be loaded for refinement");
            }
        }
        var context = new RefinementContext(appContext?.ActiveAppName ?? string.Empty, string.Empty, appContext?.WindowTitle,
            ide?.OutputMode ?? OutputMode.Standard, ide?.DetectedLanguage, WorkspaceData: workspaceData,
            WorkspaceSystemPrompt: workspace?.SystemPrompt,
            OverrideModelId: outcome == RefinementOutcome.WorkspaceModel ? _overrideTextModelId : null);
        try
        {
            var result = await _llmRefinementService.RefineAsync(text, context, token);
            metadata.LlmCallCount = 1;
            metadata.LlmDurationSeconds = result.ProcessingTime.TotalSeconds;
            metadata.LlmModel = result.IsRawFallback ? null : await LlmModelNameAsync(context.OverrideModelId ?? settings.ActiveTextProcessingModelId);
            if (result.IsRawFallback && result.FailedModelDisplayName != null)
            {
                // A model error is published only when the fallback names a model.
                _eventAggregator?.Publish(new ModelErrorEvent(ModelErrorKind.Llm, result.FailedModelDisplayName, context.OverrideModelId.HasValue, _resolvedWorkspaceId));
            }
            // A blank refinement delivers the original text.
            return string.IsNullOrWhiteSpace(result.RefinedText) ? text : result.RefinedText.Trim();
        }
        catch (PlatformQuotaExceededException quota)
        {
            var retry = TimeSpan.FromSeconds(quota.RetryAfterSeconds);
            _llmQuotaResetsAt = DateTime.UtcNow + retry;
            _logger.LogWarning("LLM quota reached ({Code}); delivering the raw transcript", quota.ErrorCode);
            if (!_llmQuotaFirstHitFired)
            {
                _llmQuotaFirstHitFired = true;
                // Examples: 5400 s → "1h 30m"; 20 s → "1 min". The flag is not cleared here, so
                // the event fires once.
                LlmQuotaFirstExceeded?.Invoke(this, retry.TotalHours >= 1
                    ? $"{(int)retry.TotalHours}h {retry.Minutes}m"
                    : $"{Math.Max(1, (int)retry.TotalMinutes)} min");
            }
            return text;
        }
        finally
        {
            _diag?.Mark("llm_done");
        }
    }

    /// <summary>History names the text model from "provider/model"; the id stays when the model is gone.</summary>
    private async Task<string?> LlmModelNameAsync(Guid? modelId) =>
        modelId is { } id && _aiProviderService is not null && await _aiProviderService.ResolveModelAsync(id) is { } model
            ? $"{model.ProviderName}/{model.ModelApiId}" : modelId?.ToString();

    private async Task<string> RunCommandAsync(string instruction, string selectedText, AppSettings settings, AppContext? appContext,
        TransactionMetadata metadata, CancellationToken token)
    {
        var context = new RefinementContext(appContext?.ActiveAppName ?? string.Empty, selectedText, appContext?.WindowTitle,
            OverrideModelId: _overrideTextModelId);
        try
        {
            var result = await _commandModeService!.ExecuteAsync(instruction, selectedText, context, token);
            metadata.LlmCallCount = 1;
            metadata.LlmDurationSeconds = result.ProcessingTime.TotalSeconds;
            metadata.LlmModel = result.IsRawFallback ? null : await LlmModelNameAsync(context.OverrideModelId ?? settings.ActiveTextProcessingModelId);
            // The command result is returned untrimmed and without a blank check.
            return result.RefinedText;
        }
        catch (PlatformQuotaExceededException quota)
        {
            // Unlike refinement, a quota refusal here is rethrown and ends in the error path.
            _llmQuotaResetsAt = DateTime.UtcNow.AddSeconds(quota.RetryAfterSeconds);
            throw;
        }
    }

    /// <summary>
    /// Injects into the app captured at start: hiding the overlay gives that window the focus back
    /// first. When injection reports no target (or an elevated one) the result goes to the
    /// overlay's copy mode instead; an abort (Esc during typing) stops without copy mode.
    /// A diagnostic self-test that suppresses injection gets nothing typed.
    /// </summary>
    private async Task DeliverAsync(string text, AppSettings settings, AppContext? appContext)
    {
        // Hiding the overlay first hands the focus back before typing.
        await _overlayService.HideAsync();
        if (_diag?.SuppressInjection == true)
        {
            _logger.LogInformation("Diagnostic self-test: injection suppressed");
            return;
        }
        string memoryKey = GetMemoryKey(appContext);
        char? charBefore = appContext?.CharBeforeCursor;
        // If the app reports no character before the cursor, the last character injected for the
        // same key within the TTL is used.
        if (charBefore == null && _lastInjectedChar.TryGetValue(memoryKey, out var last)
            && DateTime.UtcNow.Ticks - last.Item2 < TimeSpan.FromSeconds(LastInjectedCharTtlSeconds).Ticks)
        {
            charBefore = last.Item1;
        }
        string toInject = settings.SmartSpaceInjectionEnabled ? PrependSpaceIfNeeded(text, charBefore) : text;
        string? process = appContext?.BundleIdOrProcessName;
        // Only Auto lets per-app rules take effect; a fixed global mode overrides them all.
        var rule = settings.TextInjectionMode != TextInjectionMode.Auto ? null : settings.TextInjectionRules?.FirstOrDefault(r => r.IsEnabled && !string.IsNullOrEmpty(process)
            && process.Contains(r.AppIdentifier, StringComparison.OrdinalIgnoreCase)
            && (r.WindowTitleContains == null || (appContext!.WindowTitle ?? "").Contains(r.WindowTitleContains, StringComparison.OrdinalIgnoreCase)));

        var abortToken = _injectionAbortService?.Begin() ?? CancellationToken.None;
        bool injected;
        try
        {
            _diag?.Mark("inject_start");
            // Elevated targets are not attempted; the catch below sends them to copy mode.
            if (_elevationProbe?.Classify() is { Level: ForegroundElevation.Elevated } target)
            {
                throw new ElevatedTargetInjectionException(target);
            }
            injected = await _textInjectionService.InjectTextAsync(toInject, IsRemoteDesktopApp(process), process,
                resolvedMode: rule?.Mode ?? settings.TextInjectionMode, cancellationToken: abortToken);
            _diag?.Mark("inject_done");
        }
        catch (OperationCanceledException) when (abortToken.IsCancellationRequested)
        {
            LastInjectionAborted = true;
            _logger.LogInformation("Injection aborted by the user");
            return;
        }
        catch (ElevatedTargetInjectionException elevated)
        {
            _eventAggregator?.Publish(new ElevatedTargetEncounteredEvent(elevated.Target));
            injected = false;
        }
        finally
        {
            _injectionAbortService?.End(abortToken);
        }

        if (injected)
        {
            // The last character is remembered only after a successful injection.
            _lastInjectedChar[memoryKey] = (toInject[^1], DateTime.UtcNow.Ticks);
            return;
        }

        _logger.LogInformation("No text target accepted the result; showing it in copy mode");
        // Copy mode shows the text without the smart-space prefix.
        await _overlayService.ShowCopyableResultAsync(text);
    }

    /// <summary>
    /// Trial accounts on pro models spend trial audio; free models and paid tiers record nothing.
    /// </summary>
    private async Task RecordTrialUsageAsync(AppSettings settings, double audioSeconds)
    {
        // Only accounts whose tier source is "trial" record usage.
        if (_trialUsageService == null || settings.PlatformAccount?.TierSource != "trial")
        {
            return;
        }
        try
        {
            if (await IsUsingProTierModelsAsync(settings))
            {
                string source = settings.AsrProvider.Mode == AsrProviderMode.Local ? "local" : "cloud";
                await _trialUsageService.RecordUsageAsync(_currentTransactionId.ToString(), audioSeconds, source,
                    _resolvedAsrBackend ?? settings.WhisperModel.ToString());
            }
        }
        catch (Exception ex)
        {
            // A failed usage record does not fail the dictation.
            _logger.LogWarning(ex, "Failed to record trial usage");
        }
    }
}
