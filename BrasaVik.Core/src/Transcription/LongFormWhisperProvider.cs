/*
 * Supplies the long-form ITimestampedAsrService as one dedicated Whisper engine, whose loaded
 * model size is tracked in _initializedSize. Each GetAsync resolves a target size from the
 * override GUID when it maps to an on-device Whisper model, and from the active settings
 * otherwise. It returns the engine straight away when that size is already loaded. Otherwise,
 * under _initLock, it unloads the current model, finds or downloads the model file, initializes
 * the engine and only then records the new size.
 */
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Core.Asr;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Dedicated (non-singleton) Whisper engine for long-form. Honors <see cref="LongFormRequest.OverrideModelId"/>
/// without mutating <see cref="AppSettings.SelectedAsrModelId"/>. Downloads the model on first use
/// and keeps it loaded until a different model is requested.
/// </summary>
public sealed class LongFormWhisperProvider : ILongFormAsrProvider, IDisposable
{
    private readonly WhisperEngine              _engine;
    private readonly IWhisperModelManager       _whisperModels;
    private readonly ISettingsService           _settingsService;
    private readonly ILogger<LongFormWhisperProvider> _logger;
    /// <summary>
    /// Null until a model is loaded and reset to null before each reload, so a failed download or
    /// initialization makes the next call try again.
    /// </summary>
    private WhisperModelSize? _initializedSize;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public LongFormWhisperProvider(
        WhisperEngine                        dedicatedEngine,
        IWhisperModelManager                 whisperModels,
        ISettingsService                     settingsService,
        ILogger<LongFormWhisperProvider>     logger)
    {
        _engine           = dedicatedEngine;
        _whisperModels    = whisperModels;
        _settingsService  = settingsService;
        _logger           = logger;
    }

    public async Task<ITimestampedAsrService> GetAsync(
        Guid?                               overrideModelId   = null,
        IProgress<LongFormProgress>?        progress          = null,
        CancellationToken                   cancellationToken = default)
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        WhisperModelSize target;
        if (overrideModelId is Guid id &&
            LongFormModelResolver.TryResolveOnDeviceWhisper(id, out var onDevice))
        {
            target = onDevice;
        }
        else
        {
            // An override GUID that is not an on-device Whisper id is logged and ignored rather
            // than rejected.
            if (overrideModelId.HasValue)
            {
                _logger.LogWarning(
                    "Override model {ModelId} is not an on-device Whisper model; using the active local model (cloud/BYOK long-form routing is not enabled yet)",
                    overrideModelId);
            }

            target = LongFormModelResolver.ResolveActive(settings);
        }

        // Unlocked fast path: callers asking for the size that is already loaded return without
        // waiting on the lock.
        if (_engine.IsInitialized && _initializedSize == target)
            return _engine;

        await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check after acquiring the lock in case another caller just initialized it.
            if (_engine.IsInitialized && _initializedSize == target)
                return _engine;

            if (_engine.IsInitialized)
            {
                _logger.LogInformation("Switching long-form Whisper model {From} -> {To}",
                    _initializedSize,
                    target);
                // Only the model is released; the same engine object is reinitialized with the new
                // size below.
                _engine.DisposeModel();
            }

            _initializedSize = null;
            string? modelPath = await _whisperModels.GetLocalModelPathAsync(target).ConfigureAwait(false);
            if (modelPath is null)
            {
                _logger.LogInformation("Long-form model {Model} not present; downloading", target);
                // Download fractions are forwarded unchanged under the "download" phase, which
                // LongFormStatus shows as a percentage.
                var progressAdapter = progress is null
                    ? null
                    : new Progress<float>(f => progress.Report(new LongFormProgress(f, "download")));
                modelPath = await _whisperModels
                    .DownloadModelAsync(target, progressAdapter, cancellationToken)
                    .ConfigureAwait(false);
            }

            await _engine.InitializeAsync(modelPath, cancellationToken).ConfigureAwait(false);
            _initializedSize = target;
            _logger.LogInformation("Initialized dedicated long-form Whisper engine with model {WhisperModel}",
                target);

            return _engine;
        }
        finally
        {
            _initLock.Release();
        }
    }

    public void Dispose()
    {
        // The injected engine is disposed here together with the lock.
        _engine.Dispose();
        _initLock.Dispose();
    }
}
