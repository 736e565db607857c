/*
 * Keeps the local speech-recognition engines and the local language model loaded or unloaded to
 * match the saved settings. InitializeAsync caches the settings and, under the AlwaysLoaded
 * strategy, loads both kinds at once; otherwise EnsureLoadedAsync loads a kind on first demand.
 * Each kind has its own one-permit lock, and the engine's IsInitialized flag is checked before and
 * after taking it, so concurrent callers load a model once. A failed load sets a flag that blocks
 * further attempts until ReloadSettingsAsync runs. Under AutoUnload, RecordActivity re-arms a
 * one-shot idle timer whose callback unloads everything; events report loading, load results and
 * unloads.
 */
using System.Diagnostics;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Llm;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrasaVik.Core.Services;

public record ModelDownloadSummary(string Title, string Message, bool IsFailure);

/// <summary>
/// The Parakeet, Qwen and Whisper engines are all reported and unloaded under
/// ManagedModelKind.Whisper. The ASR model manager and the two alternate engines may be null, in
/// which case only the Whisper engine is ever loaded.
/// </summary>
public sealed class ModelLifecycleManager : IModelLifecycleManager, IDisposable
{
    private readonly WhisperEngine _whisperService;
    private readonly LlamaSharpLocalService _llamaService;
    private readonly ISettingsService _settingsService;
    private readonly IWhisperModelManager _whisperModelManager;
    /// <summary>
    /// When null, the selected ASR model id is ignored and the Whisper model comes from the
    /// WhisperModel setting alone.
    /// </summary>
    private readonly IAsrModelManager? _asrModelManager;
    private readonly ParakeetEngine? _parakeetEngine;
    private readonly global::BrasaVik.Core.Asr.QwenAsrEngine? _qwenAsrEngine;
    private readonly ILocalModelManager _localModelManager;
    private readonly ILogger<ModelLifecycleManager> _logger;
    /// <summary>
    /// Serialises loading and unloading of every ASR engine, not only Whisper, so an unload cannot
    /// run during a load.
    /// </summary>
    private readonly SemaphoreSlim _whisperLock = new(1, 1);
    /// <summary>
    /// Serialises loading and unloading of the local LLM, independently of the ASR lock.
    /// </summary>
    private readonly SemaphoreSlim _llmLock = new(1, 1);

    /// <summary>
    /// Created with infinite due time and period, so it stays disarmed until RecordActivity arms
    /// it. Each arming fires once.
    /// </summary>
    private System.Threading.Timer? _idleTimer;
    private ModelMemoryStrategy _strategy;
    /// <summary>
    /// Milliseconds derived from minutes; for example, 10 minutes gives 10 × 60 × 1000 = 600000.
    /// </summary>
    private int _idleTimeoutMs;
    /// <summary>
    /// Null until InitializeAsync, EnsureLoadedAsync or ReloadSettingsAsync loads it. While null,
    /// IsAsrCloud and IsLlmLocal both return false.
    /// </summary>
    private AppSettings? _settings;
    private bool _disposed;
    /// <summary>
    /// Set in the catch blocks and read without a lock, hence volatile. One flag covers all three
    /// ASR engines, so a Parakeet failure also blocks Whisper. Only ReloadSettingsAsync clears it.
    /// </summary>
    private volatile bool _whisperLoadFailed;
    private volatile bool _llmLoadFailed;

    /// <summary>
    /// All three events are raised synchronously while the matching lock is held, so handlers run
    /// on the loading thread before the lock is released.
    /// </summary>
    public event EventHandler<ModelLoadingEventArgs>? ModelLoading;
    public event EventHandler<ModelStateChangedEventArgs>? ModelStateChanged;
    public event EventHandler<ModelLoadFailedEventArgs>? ModelLoadFailed;

    public ModelLifecycleManager(
        WhisperEngine whisperService,
        LlamaSharpLocalService llamaService,
        ISettingsService settingsService,
        IWhisperModelManager whisperModelManager,
        ILocalModelManager localModelManager,
        ILogger<ModelLifecycleManager> logger,
        IAsrModelManager? asrModelManager = null,
        ParakeetEngine? parakeetEngine = null,
        global::BrasaVik.Core.Asr.QwenAsrEngine? qwenAsrEngine = null)
    {
        _whisperService = whisperService;
        _llamaService = llamaService;
        _settingsService = settingsService;
        _whisperModelManager = whisperModelManager;
        _asrModelManager = asrModelManager;
        _parakeetEngine = parakeetEngine;
        _qwenAsrEngine = qwenAsrEngine;
        _localModelManager = localModelManager;
        _logger = logger;
        _idleTimer = new System.Threading.Timer(OnIdleTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Call once at startup. The failure flags are not touched here, so a load that fails during
    /// startup stays blocked until settings are reloaded.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        _settings = await _settingsService.LoadAsync();
        _strategy = _settings.ModelMemory.Strategy;
        _idleTimeoutMs = _settings.ModelMemory.IdleTimeoutMinutes * 60 * 1000;

        _logger.LogInformation("ModelLifecycleManager initialized — strategy: {Strategy}, idle timeout: {TimeoutMin} min",
            _strategy, _settings.ModelMemory.IdleTimeoutMinutes);

        if (_strategy == ModelMemoryStrategy.AlwaysLoaded)
        {
            // Any ASR mode other than CloudApi counts as local, while the LLM loads only when its
            // mode is exactly Local.
            if (!IsAsrCloud())
                await EnsureLoadedAsync(ManagedModelKind.Whisper, ct);
            if (IsLlmLocal())
                await EnsureLoadedAsync(ManagedModelKind.Llm, ct);
        }
        else if (_strategy == ModelMemoryStrategy.AutoUnload)
        {
            _logger.LogDebug("AutoUnload strategy active — models will load on first demand");
        }
    }

    public async Task EnsureLoadedAsync(ManagedModelKind model, CancellationToken ct = default)
    {
        // Lets callers use this method before InitializeAsync; settings then load once and stay
        // cached.
        _settings ??= await _settingsService.LoadAsync();

        if (model == ManagedModelKind.Whisper)
        {
            if (IsAsrCloud())
            {
                _logger.LogDebug("ASR provider is CloudApi — skipping ASR model load");
                return;
            }

            // Looks up the selected model first, because it may belong to a non-Whisper engine. A
            // model whose engine is "whisper", an unknown engine, or a missing alternate engine
            // falls through to the Whisper path below.
            if (_settings.SelectedAsrModelId is not null && _asrModelManager is not null)
            {
                var modelInfo = await _asrModelManager.GetModelAsync(_settings.SelectedAsrModelId);
                IAsrService? alternateEngine = modelInfo?.Engine switch
                {
                    "parakeet" => _parakeetEngine,
                    "qwen3-asr" => _qwenAsrEngine,
                    _ => null
                };

                if (modelInfo is not null && alternateEngine is not null)
                {
                    // Fast check without the lock; it is repeated after acquiring the lock because
                    // another caller may have finished loading while this one waited.
                    if (alternateEngine.IsInitialized) return;

                    // Returns silently, without a log entry or event, unlike the Whisper path.
                    if (_whisperLoadFailed)
                        return;
                    await _whisperLock.WaitAsync(ct);
                    try
                    {
                        if (alternateEngine.IsInitialized) return;
                        // A missing download is not recorded as a failure, so a later call tries
                        // again once the file exists.
                        if (modelInfo.LocalPath is null)
                        {
                            _logger.LogWarning("ASR model {Model} is not downloaded — cannot load", _settings.SelectedAsrModelId);
                            return;
                        }

                        ModelLoading?.Invoke(this, new ModelLoadingEventArgs
                        {
                            Model = ManagedModelKind.Whisper,
                            DisplayName = modelInfo.DisplayName
                        });

                        var sw = Stopwatch.StartNew();
                        // Awaited while holding the ASR lock, so UnloadAsync(Whisper) and other
                        // loads wait until initialisation finishes.
                        await alternateEngine.InitializeAsync(modelInfo.LocalPath, ct);
                        sw.Stop();

                        _logger.LogInformation("{Engine} model loaded in {ElapsedMs}ms",
                            modelInfo.Engine, sw.ElapsedMilliseconds);

                        ModelStateChanged?.Invoke(this, new ModelStateChangedEventArgs
                        {
                            Model = ManagedModelKind.Whisper,
                            IsLoaded = true,
                            LoadDuration = sw.Elapsed
                        });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation is excluded by the filter, so it propagates without
                        // blocking future loads; the finally still releases the lock.
                        _whisperLoadFailed = true;
                        _logger.LogError(ex, "Failed to load {Engine} model", modelInfo.Engine);
                        ModelLoadFailed?.Invoke(this, new ModelLoadFailedEventArgs
                        {
                            Model = ManagedModelKind.Whisper,
                            DisplayName = modelInfo.DisplayName,
                            ErrorMessage = ex.Message,
                            IsMemoryRelated = IsMemoryRelated(ex)
                        });
                    }
                    finally
                    {
                        _whisperLock.Release();
                    }
                    // The alternate-engine path always ends here, so the Whisper engine is never
                    // also loaded for a Parakeet or Qwen selection.
                    return;
                }
            }

            // Checked before the lock and again inside it, for the same reason as the
            // alternate-engine path.
            if (_whisperService.IsInitialized) return;

            if (_whisperLoadFailed)
            {
                _logger.LogDebug("Whisper load skipped — previous load failed, waiting for settings change");
                return;
            }

            string? resolvedModelPath = null;
            // Default label built from the WhisperModel setting; it is replaced when a selected
            // model with engine "whisper" exists.
            string displayName = $"Whisper {_settings.WhisperModel}";

            if (_settings.SelectedAsrModelId is not null && _asrModelManager is not null)
            {
                var modelInfo = await _asrModelManager.GetModelAsync(_settings.SelectedAsrModelId);
                // Only a selected model whose engine is "whisper" supplies the path and name. If
                // that model has a null LocalPath, the path below still falls back to the
                // WhisperModel setting, while the display name keeps the selected model's name.
                if (modelInfo is not null && modelInfo.Engine == "whisper")
                {
                    resolvedModelPath = modelInfo.LocalPath;
                    displayName = modelInfo.DisplayName;
                }
            }

            // Resolved before taking the lock, so these lookups can run alongside another load.
            resolvedModelPath ??= await _whisperModelManager.GetLocalModelPathAsync(_settings.WhisperModel);

            await _whisperLock.WaitAsync(ct);
            try
            {
                if (_whisperService.IsInitialized) return;

                // With no file on disk this returns without setting the failure flag, leaving
                // recognition to whatever platform ASR is configured elsewhere.
                if (resolvedModelPath is null)
                {
                    _logger.LogInformation("Local Whisper model {Model} not present — using platform ASR if configured.",
                        _settings.SelectedAsrModelId ?? _settings.WhisperModel.ToString());
                    return;
                }

                ModelLoading?.Invoke(this, new ModelLoadingEventArgs
                {
                    Model = ManagedModelKind.Whisper,
                    DisplayName = displayName
                });

                var sw = Stopwatch.StartNew();
                await _whisperService.InitializeAsync(resolvedModelPath, ct);
                sw.Stop();

                _logger.LogInformation("Whisper model loaded in {ElapsedMs}ms", sw.ElapsedMilliseconds);

                ModelStateChanged?.Invoke(this, new ModelStateChangedEventArgs
                {
                    Model = ManagedModelKind.Whisper,
                    IsLoaded = true,
                    LoadDuration = sw.Elapsed
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _whisperLoadFailed = true;
                var isOom = IsMemoryRelated(ex);
                _logger.LogError(ex, "Failed to load {Model} (memory-related: {IsOom})", displayName, isOom);

                // Size lookup runs inside the catch and still under the lock. It returns 0 when
                // the size cannot be found, so the event always carries a number.
                var fileSize = await GetModelFileSizeAsync(ManagedModelKind.Whisper);

                ModelLoadFailed?.Invoke(this, new ModelLoadFailedEventArgs
                {
                    Model = ManagedModelKind.Whisper,
                    DisplayName = displayName,
                    ErrorMessage = ex.Message,
                    IsMemoryRelated = isOom,
                    ModelSizeBytes = fileSize
                });
            }
            finally
            {
                _whisperLock.Release();
            }
        }
        else
        {
            // Mirrors the ASR path with a single engine: mode check, fast IsInitialized check,
            // failure flag, then a locked double-check.
            if (!IsLlmLocal()) { _logger.LogDebug("LLM provider is not Local — skipping LLM model load"); return; }
            if (_llamaService.IsInitialized) return;

            if (_llmLoadFailed)
            {
                _logger.LogDebug("LLM load skipped — previous load failed, waiting for settings change");
                return;
            }

            // Stays "LLM" if ResolveLlmModelPathAsync throws inside the try, so the failure event
            // still has a name.
            var displayName = "LLM";

            await _llmLock.WaitAsync(ct);
            try
            {
                if (_llamaService.IsInitialized) return;

                // The path is resolved inside the lock, unlike Whisper, so a resolution error is
                // caught and recorded as a load failure.
                var llmModelPath = await ResolveLlmModelPathAsync();

                if (llmModelPath is null)
                {
                    _logger.LogInformation("No local LLM model — using platform LLM if configured. LlmProvider.Mode={Mode}, ActiveLocalModelId='{LocalId}', ActiveTextProcessingModelId={PlatformId}",
                        _settings?.LlmProvider.Mode, _settings?.LlmProvider.ActiveLocalModelId ?? "", _settings?.ActiveTextProcessingModelId);
                    return;
                }

                displayName = "LLM (" + Path.GetFileNameWithoutExtension(llmModelPath) + ")";

                ModelLoading?.Invoke(this, new ModelLoadingEventArgs
                {
                    Model = ManagedModelKind.Llm,
                    DisplayName = displayName
                });

                // Uses 16384 tokens only when settings are null; otherwise the configured
                // LocalContextSize is passed as is.
                var contextSize = _settings?.LlmProvider.LocalContextSize ?? 16384;
                var sw = Stopwatch.StartNew();
                await _llamaService.InitializeAsync(llmModelPath, contextSize, ct);
                sw.Stop();

                _logger.LogInformation("LLM model loaded in {ElapsedMs}ms", sw.ElapsedMilliseconds);

                ModelStateChanged?.Invoke(this, new ModelStateChangedEventArgs
                {
                    Model = ManagedModelKind.Llm,
                    IsLoaded = true,
                    LoadDuration = sw.Elapsed
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _llmLoadFailed = true;
                var isOom = IsMemoryRelated(ex);
                _logger.LogError(ex, "Failed to load {Model} (memory-related: {IsOom})", displayName, isOom);

                var fileSize = await GetModelFileSizeAsync(ManagedModelKind.Llm);

                ModelLoadFailed?.Invoke(this, new ModelLoadFailedEventArgs
                {
                    Model = ManagedModelKind.Llm,
                    DisplayName = displayName,
                    ErrorMessage = ex.Message,
                    IsMemoryRelated = isOom,
                    ModelSizeBytes = fileSize
                });
            }
            finally
            {
                _llmLock.Release();
            }
        }
    }

    /// <summary>
    /// Captures the old modes, the LLM path actually loaded, the ASR id and the GPU flag before
    /// replacing the settings, then loads, unloads or reloads each kind to match. Loads here ignore
    /// the memory strategy.
    /// </summary>
    public async Task ReloadSettingsAsync(CancellationToken ct = default)
    {
        var previousLlmLocal = IsLlmLocal();
        var previousAsrCloud = IsAsrCloud();
        // Taken from the engine rather than the settings, so the comparison below is against what
        // is really in memory.
        var previousLlmModelPath = _llamaService.LoadedModelPath;
        var previousAsrModelId = _settings?.SelectedAsrModelId;
        var previousUseGpuForDictation = _settings?.UseGpuForDictation;

        _settings = await _settingsService.LoadAsync();
        _strategy = _settings.ModelMemory.Strategy;
        _idleTimeoutMs = _settings.ModelMemory.IdleTimeoutMinutes * 60 * 1000;

        var nowLlmLocal = IsLlmLocal();
        var nowAsrCloud = IsAsrCloud();

        // Any settings save clears both failure flags, which is the only way to retry after a
        // failed load.
        _whisperLoadFailed = false;
        _llmLoadFailed = false;

        _logger.LogInformation(
            "ModelLifecycleManager settings reloaded — LLM local: {PrevLlm} → {NowLlm}, ASR cloud: {PrevAsr} → {NowAsr}",
            previousLlmLocal, nowLlmLocal, previousAsrCloud, nowAsrCloud);

        // Three LLM outcomes: local and loaded with a different path reloads; local and unloaded
        // loads; not local but loaded unloads. For example, switching ActiveLocalModelId from one
        // downloaded model to another unloads the first file and loads the second.
        if (nowLlmLocal)
        {
            var newLlmModelPath = await ResolveLlmModelPathAsync();
            // Plain string comparison; if the new path resolves to null while a model is loaded,
            // the paths differ, so the model is unloaded and EnsureLoadedAsync then only logs that
            // no local model exists.
            if (_llamaService.IsInitialized && newLlmModelPath != previousLlmModelPath)
            {
                _logger.LogInformation("LLM local model changed — reloading ({OldPath} → {NewPath})",
                    Path.GetFileName(previousLlmModelPath), Path.GetFileName(newLlmModelPath));
                await UnloadAsync(ManagedModelKind.Llm);
                await EnsureLoadedAsync(ManagedModelKind.Llm, ct);
            }
            else if (!_llamaService.IsInitialized)
            {
                _logger.LogInformation("LLM mode switched to Local — loading local model");
                await EnsureLoadedAsync(ManagedModelKind.Llm, ct);
            }
        }
        else if (_llamaService.IsInitialized)
        {
            _logger.LogInformation("LLM mode switched away from Local — unloading local model");
            await UnloadAsync(ManagedModelKind.Llm);
        }

        if (nowAsrCloud)
        {
            if (IsAnyAsrLoaded())
            {
                _logger.LogInformation("ASR mode switched to Cloud — unloading ASR model");
                await UnloadAsync(ManagedModelKind.Whisper);
            }
        }
        else
        {
            // On the first reload after InitializeAsync the previous id comes from the cached
            // settings; if settings were never loaded it is null.
            var modelChanged = _settings.SelectedAsrModelId != previousAsrModelId;
            var gpuChanged = _settings.UseGpuForDictation != previousUseGpuForDictation;
            // A GPU change forces a reload only when the Whisper engine itself is loaded; a model
            // id change reloads whichever ASR engine is loaded.
            if ((modelChanged || (gpuChanged && _whisperService.IsInitialized)) && IsAnyAsrLoaded())
            {
                _logger.LogInformation("ASR local model or GPU preference changed — reloading");
                await UnloadAsync(ManagedModelKind.Whisper);
                await EnsureLoadedAsync(ManagedModelKind.Whisper, ct);
            }
            else if (!IsAnyAsrLoaded())
            {
                _logger.LogInformation("ASR mode switched to Local — loading ASR model");
                await EnsureLoadedAsync(ManagedModelKind.Whisper, ct);
            }
        }
    }

    public void RecordActivity()
    {
        // Under AlwaysLoaded the timer is never armed, so models stay loaded until settings
        // change or something calls UnloadAsync.
        if (_strategy == ModelMemoryStrategy.AutoUnload)
        {
            // Restarts the countdown from now on every call, so the models unload only after a
            // full timeout with no activity.
            _idleTimer?.Change(_idleTimeoutMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// The Whisper kind disposes every initialized ASR engine and raises a single unload event. The
    /// idle timer is left as it is.
    /// </summary>
    public async Task UnloadAsync(ManagedModelKind model)
    {
        if (model == ManagedModelKind.Whisper)
        {
            await _whisperLock.WaitAsync();
            try
            {
                // Checked inside the lock so an unload queued behind a load sees the loaded
                // engine, and a second unload becomes a no-op.
                if (!IsAnyAsrLoaded()) return;

                if (_whisperService.IsInitialized)
                    _whisperService.DisposeModel();
                if (_qwenAsrEngine?.IsInitialized == true)
                    _qwenAsrEngine.DisposeModel();
                if (_parakeetEngine?.IsInitialized == true)
                    _parakeetEngine.DisposeModel();

                _logger.LogInformation("Local ASR model unloaded");

                ModelStateChanged?.Invoke(this, new ModelStateChangedEventArgs
                {
                    Model = ManagedModelKind.Whisper,
                    IsLoaded = false,
                    LoadDuration = TimeSpan.Zero
                });
            }
            finally
            {
                _whisperLock.Release();
            }
        }
        else
        {
            // Returns early when the LLM mode is not Local only if nothing is loaded, so
            // ReloadSettingsAsync's switch-away unload still releases a loaded local model.
            if (!IsLlmLocal() && !_llamaService.IsInitialized) return;
            // Takes the same lock as loading, so an unload waits for an in-progress
            // InitializeAsync to finish.
            await _llmLock.WaitAsync();
            try
            {
                // Rechecked under the lock because the check above ran without it.
                if (!_llamaService.IsInitialized) return;

                _llamaService.DisposeModel();
                _logger.LogInformation("LLM model unloaded");

                ModelStateChanged?.Invoke(this, new ModelStateChangedEventArgs
                {
                    Model = ManagedModelKind.Llm,
                    IsLoaded = false,
                    LoadDuration = TimeSpan.Zero
                });
            }
            finally
            {
                _llmLock.Release();
            }
        }
    }

    /// <summary>
    /// The Whisper kind counts as loaded when any of the three ASR engines is initialized.
    /// </summary>
    public bool IsLoaded(ManagedModelKind model) => model switch
    {
        ManagedModelKind.Whisper => IsAnyAsrLoaded(),
        ManagedModelKind.Llm => _llamaService.IsInitialized,
        _ => false
    };

    /// <summary>
    /// Runs on a timer thread as async void, so any exception is caught here. ASR unloads first,
    /// then the LLM, each under its own lock.
    /// </summary>
    private async void OnIdleTimerElapsed(object? state)
    {
        _logger.LogInformation("Idle timeout elapsed — unloading all loaded local models");
        try
        {
            if (IsAnyAsrLoaded())
            {
                _logger.LogInformation("Idle unloading Whisper model");
                await UnloadAsync(ManagedModelKind.Whisper);
            }

            if (_llamaService.IsInitialized)
            {
                _logger.LogInformation("Idle unloading LLM model");
                await UnloadAsync(ManagedModelKind.Llm);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during idle model unload");
        }
    }

    /// <summary>
    /// The alternate engines count only when they were supplied; a null engine is treated as not
    /// loaded.
    /// </summary>
    private bool IsAnyAsrLoaded() =>
        _whisperService.IsInitialized || (_parakeetEngine?.IsInitialized ?? false) || (_qwenAsrEngine?.IsInitialized ?? false);

    /// <summary>
    /// Returns a size in bytes, or 0 when nothing can be found or any lookup throws. For ASR, the
    /// selected model's recorded SizeBytes is preferred whenever the model exists, whatever its
    /// engine; otherwise the length of the WhisperModel file on disk is used.
    /// </summary>
    private async Task<long> GetModelFileSizeAsync(ManagedModelKind model)
    {
        try
        {
            if (model == ManagedModelKind.Whisper)
            {
                if (!string.IsNullOrEmpty(_settings?.SelectedAsrModelId) && _asrModelManager is not null)
                {
                    var modelInfo = await _asrModelManager.GetModelAsync(_settings.SelectedAsrModelId);
                    if (modelInfo is not null) return modelInfo.SizeBytes;
                }
                var whisperPath = await _whisperModelManager.GetLocalModelPathAsync(_settings!.WhisperModel);
                if (whisperPath is not null && File.Exists(whisperPath))
                    return new FileInfo(whisperPath).Length;
            }
            else
            {
                var llmPath = await ResolveLlmModelPathAsync();
                if (llmPath is not null && File.Exists(llmPath))
                    return new FileInfo(llmPath).Length;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Treats OutOfMemoryException and SEHException as memory failures, otherwise matches keywords
    /// in the outer message joined directly to the inner one. For example, an inner message "cannot
    /// allocate buffer" matches "alloc".
    /// </summary>
    private static bool IsMemoryRelated(Exception ex)
    {
        if (ex is OutOfMemoryException) return true;
        if (ex is System.Runtime.InteropServices.SEHException) return true;

        var message = ex.Message + ex.InnerException?.Message;
        return message.Contains("memory", StringComparison.OrdinalIgnoreCase)
            || message.Contains("alloc", StringComparison.OrdinalIgnoreCase)
            || message.Contains("out of", StringComparison.OrdinalIgnoreCase)
            || message.Contains("mmap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both helpers compare against a null-propagated value, so they return false before settings
    /// are loaded.
    /// </summary>
    private bool IsAsrCloud() => _settings?.AsrProvider.Mode == AsrProviderMode.CloudApi;
    private bool IsLlmLocal() => _settings?.LlmProvider.Mode == LlmProviderMode.Local;

    /// <summary>
    /// Uses the active local model only if it appears in the recommended list as downloaded with a
    /// path; an empty id skips the lookup and the warning, going straight to the default model
    /// path, which may itself be null.
    /// </summary>
    private async Task<string?> ResolveLlmModelPathAsync()
    {
        var activeId = _settings?.LlmProvider.ActiveLocalModelId;
        if (!string.IsNullOrEmpty(activeId))
        {
            var recommended = await _localModelManager.GetRecommendedModelsAsync();
            var activeModel = recommended.FirstOrDefault(m => m.Id == activeId && m.IsDownloaded);
            if (activeModel?.LocalPath is not null)
                return activeModel.LocalPath;
            _logger.LogWarning("Active model ID '{ModelId}' not found locally — falling back to default", activeId);
        }
        return await _localModelManager.GetDefaultModelPathAsync();
    }

    /// <summary>
    /// Repeated calls return early. Only the timer and the two locks are released; the engines are
    /// left as they are.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer is disposed and set to null before the locks, so RecordActivity's
        // null-conditional call does nothing afterwards.
        _idleTimer?.Dispose();
        _idleTimer = null;
        _whisperLock.Dispose();
        _llmLock.Dispose();
    }

}
