using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Core.Pipeline;

using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Whisper ASR engine implementation using Whisper.net.
/// Manages the Whisper model lifecycle and handles audio transcription.
/// </summary>
public class WhisperEngine : IAsrService, IDisposable, ITimestampedAsrService
{
    private readonly ILogger<WhisperEngine> _logger;
    private readonly IAudioPlatformConfig _platformConfig;
    private readonly bool _preferGpu;
    private readonly Func<bool>? _preferGpuProvider;
    private readonly IGpuRuntimeProvisioner? _gpuProvisioner;
    private readonly SemaphoreSlim _transcribeLock = new(1, 1);

    private Whisper.net.WhisperFactory? _factory;
    private Whisper.net.WhisperProcessor? _processor;
    private string? _lastPrompt;
    private string? _lastLanguage;
    private bool _isInitialized;

    /// <summary>
    /// Gets whether the ASR service is initialized and ready.
    /// </summary>
    public bool IsInitialized => _isInitialized;

    /// <summary>
    /// Name of the native runtime library that actually loaded (e.g., "Cuda", "CPU", "OpenBlas").
    /// Null if no library has been loaded yet.
    /// </summary>
    public static string? LoadedLibrary =>
        Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary?.ToString();

    /// <summary>
    /// Whether a native runtime has loaded and it is not the runtime library
    /// with the enum's default value.
    /// </summary>
    public static bool IsGpuActive
    {
        get
        {
            var loaded = Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary;
            // Any loaded runtime other than the enum's default member counts as GPU, so this
            // answer depends on which member the enum declares as its default value.
            return loaded is { } library && library != default(Whisper.net.LibraryLoader.RuntimeLibrary);
        }
    }

    /// <summary>
    /// Creates a new instance of the WhisperEngine.
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="platformConfig">Platform audio configuration (supplies the Whisper runtime order)</param>
    /// <param name="gpuEnabled">Whether to use GPU acceleration (default: false)</param>
    /// <param name="getGpuForDictationSetting">Optional callback that returns whether GPU should be preferred.
    /// Evaluated at model load time when provided (takes precedence over gpuEnabled).</param>
    /// <param name="gpuRuntimeProvisioner">Optional on-demand GPU runtime provisioner. When supplied
    /// and installed, its <see cref="IGpuRuntimeProvisioner.LibraryPath"/> is used by
    /// <see cref="Whisper.net.LibraryLoader.RuntimeOptions.LibraryPath"/>; otherwise the
    /// internal bundled runtimes are used unchanged.</param>
    public WhisperEngine(
        ILogger<WhisperEngine> logger,
        IAudioPlatformConfig platformConfig,
        bool gpuEnabled = false,
        Func<bool>? getGpuForDictationSetting = null,
        IGpuRuntimeProvisioner? gpuRuntimeProvisioner = null)
    {
        _logger = logger;
        _platformConfig = platformConfig;
        _preferGpu = gpuEnabled;
        _preferGpuProvider = getGpuForDictationSetting;
        _gpuProvisioner = gpuRuntimeProvisioner;
    }

    /// <summary>
    /// Resolves the provisioned CUDA runtime directory (…/cuda/&lt;rid&gt;), or null if
    /// no provisioner / not installed / missing. The CUDA DLLs are preloaded from
    /// this directory via <see cref="WhisperNativeLoader"/>.
    /// </summary>
    private string? ProvisionedCudaDir()
    {
        var p = _gpuProvisioner;
        if (p is null || !p.IsInstalled()) return null;
        // Any platform that is not Windows resolves to the linux-x64 directory.
        var rid = OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";
        var dir = System.IO.Path.Combine(p.LibraryPath, "cuda", rid);
        // A provisioner that reports itself installed but lacks this directory still yields null,
        // and CUDA preloading is skipped.
        return System.IO.Directory.Exists(dir) ? dir : null;
    }

    /// <summary>
    /// Initializes the Whisper ASR engine with the specified model.
    /// </summary>
    /// <param name="modelPath">Path to the Whisper model file (GGML format)</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>Task representing the async operation</returns>
    public async Task InitializeAsync(string modelPath, CancellationToken cancellationToken = default)
    {
        // A second call is ignored, even with a different model path. Call DisposeModel first to
        // load another model.
        if (_isInitialized)
        {
            _logger.LogWarning("ASR service already initialized");
            return;
        }

        // This check runs before any static loader setting is touched, so a missing model leaves
        // those settings as they were.
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Whisper model not found at: {modelPath}", modelPath);
        }

        try
        {
            // Configure runtime library order from platform config.
            // With a provisioned GPU runtime installed, LibraryPath points the
            // loader at the on-demand directory. Otherwise it resolves against
            // the bundled native runtime dirs unchanged.
            Whisper.net.LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = _platformConfig.WhisperRuntimeOrder
                .Select(name => Enum.Parse<Whisper.net.LibraryLoader.RuntimeLibrary>(name, ignoreCase: true))
                .ToList();
            _logger.LogInformation(
                "Whisper runtime order set to: {Order}",
                string.Join(" -> ", _platformConfig.WhisperRuntimeOrder));

            var runtimeDir = _gpuProvisioner is { } p && p.IsInstalled()
                ? p.LibraryPath
                : null;
            // This is assigned even when null, so a path left by an earlier initialization does
            // not persist once the provisioner is absent or uninstalled.
            Whisper.net.LibraryLoader.RuntimeOptions.LibraryPath = runtimeDir;
            if (runtimeDir != null)
            {
                _logger.LogInformation(
                    "Using provisioned GPU runtime at {LibraryPath}", runtimeDir);
            }

            // Preload CUDA DLLs by absolute path (no-op when no CUDA dir
            // was provisioned).
            WhisperNativeLoader.EnsureLoaded(_logger, ProvisionedCudaDir());

            // Evaluate GPU preference — provider takes precedence over static field
            var useGpu = _preferGpuProvider?.Invoke() ?? _preferGpu;

            // Configure factory options
            var options = new Whisper.net.WhisperFactoryOptions
            {
                UseGpu = useGpu
            };

            // Initialize the Whisper factory with the model
            _factory = Whisper.net.WhisperFactory.FromPath(modelPath, options);

            // Build the processor with custom configuration
            _processor = _factory.CreateBuilder()
                .WithLanguage("auto")
                .Build();

            _isInitialized = true;
            // This is read only after the factory and processor are built, so it reflects whatever
            // library the loader settled on for this load.
            var loaded = Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary;

            _logger.LogInformation(
                "Whisper ASR initialized — runtime: {Runtime}, model: {ModelPath}, useGpu: {UseGpu}",
                loaded?.ToString() ?? "Unknown",
                modelPath,
                options.UseGpu);

            // UseGpu is only a request. The loader can fall back through the runtime order and end
            // up on a non-GPU library without failing.
            if (options.UseGpu && !IsGpuActive)
            {
                _logger.LogWarning(
                    "GPU acceleration was requested but the {Runtime} backend loaded instead — "
                    + "CUDA/GPU runtime unavailable. Dictation will run on CPU (much slower than GPU).",
                    loaded?.ToString() ?? "Unknown");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Whisper ASR");
            throw;
        }

        // Nothing here actually awaits. This line only keeps the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Transcribes PCM audio data (s16le, 16kHz mono) to text.
    /// </summary>
    /// <param name="pcmAudio">PCM audio bytes (s16le, 16kHz mono)</param>
    /// <param name="prompt">Optional prompt to guide transcription (e.g., "Transcribe Terraform configuration")</param>
    /// <param name="language">Language code (e.g., "en"). Defaults to "auto" for auto-detection.</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>Transcription result with text, language and confidence</returns>
    /// <exception cref="InvalidOperationException">Thrown if service is not initialized</exception>
    public async Task<TranscriptionResult> TranscribeAsync(ReadOnlyMemory<byte> pcmAudio, string? prompt = null, string? language = null, IReadOnlyList<string>? keywords = null, IReadOnlyList<string>? languages = null, CancellationToken cancellationToken = default)
    {
        if (!_isInitialized || _factory == null)
        {
            throw new InvalidOperationException("ASR service not initialized. Call InitializeAsync first.");
        }

        // This serializes transcriptions, because the processor can be swapped and disposed
        // mid-call. If cancellation fires while waiting, the exception is thrown before the try,
        // so no Release runs for a slot that was never taken.
        await _transcribeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Determine effective language first
            var effectiveLanguage = language ?? "auto";

            // Rebuild processor if prompt or language changed
            if (prompt != _lastPrompt || effectiveLanguage != _lastLanguage)
            {
                // The old processor is disposed before its replacement is built. This is only
                // sound because the lock keeps other calls from using it at the same time.
                _processor?.Dispose();
                var builder = _factory.CreateBuilder()
                    .WithLanguage(effectiveLanguage);
                if (prompt != null)
                {
                    builder = builder.WithPrompt(prompt);
                }
                _processor = builder.Build();
                _lastPrompt = prompt;
                _lastLanguage = effectiveLanguage;
                _logger.LogInformation("Whisper processor rebuilt with initial_prompt ({Length} chars)", prompt?.Length ?? 0);
            }

            if (_processor == null)
            {
                throw new InvalidOperationException("ASR service not initialized. Call InitializeAsync first.");
            }

            var startTime = DateTime.UtcNow;

            // Convert PCM bytes to float array (Whisper.net expects float samples normalized to [-1, 1])
            float[] audioSamples = PcmConverter.BytesToFloats(pcmAudio.Span);

            // Process audio through Whisper with per-segment logging
            var segments = new List<string>();
            float totalProbability = 0f;
            int segmentCount = 0;
            // "en" is reported when no segment carries a language, including when the audio yields
            // no segments at all.
            string detectedLanguage = "en";

            // Create ReadOnlyMemory<float> from PCM data
            var inputData = new ReadOnlyMemory<float>(audioSamples);

            // Cancellation is passed to the processor, so a cancelled token ends the loop with
            // OperationCanceledException, handled separately below.
            await foreach (var segment in _processor.ProcessAsync(inputData, cancellationToken).ConfigureAwait(false))
            {
                segments.Add(segment.Text);
                totalProbability += segment.Probability;
                segmentCount++;

                // Keep the language the engine actually used (last segment reported). This
                // supports code-switched / mixed-language audio: with "auto" detection the
                // engine's per-segment language drives what's transcribed and shown.
                if (!string.IsNullOrEmpty(segment.Language))
                    detectedLanguage = segment.Language;

                // Per-segment debug logging — helps diagnose garbled transcriptions
                _logger.LogDebug(
                    "Whisper segment [{Index}]: start={Start}, end={End}, lang={Lang}, prob={Prob:F3}, noSpeechProb={NoSpeech:F3}, minProb={MinProb:F3}, maxProb={MaxProb:F3}, text=\"{Text}\"",
                    segmentCount, segment.Start, segment.End,
                    segment.Language, segment.Probability, segment.NoSpeechProbability,
                    segment.MinProbability, segment.MaxProbability,
                    segment.Text.Length > 100 ? segment.Text.Substring(0, 100) + "..." : segment.Text);
            }

            // Segments are joined with single spaces and the ends are trimmed. For example, "Hi"
            // and "there" become "Hi there". No segments gives an empty string.
            var finalText = string.Join(" ", segments).Trim();
            var duration = DateTime.UtcNow - startTime;
            // This is a plain mean of segment probabilities: 0.9 and 0.7 give 0.8. With zero
            // segments it is 0 instead of a division by zero.
            var avgConfidence = segmentCount > 0 ? totalProbability / segmentCount : 0f;

            _logger.LogInformation(
                "Transcription complete: {Length} chars in {Duration}ms (segments={Count}, avgProb={AvgProb:F3}, lang={Lang})",
                finalText.Length, duration.TotalMilliseconds, segmentCount, avgConfidence, detectedLanguage);

            return new TranscriptionResult(
                text: finalText,
                language: detectedLanguage,
                duration: duration,
                confidence: avgConfidence);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Transcription cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transcription failed");
            throw;
        }
        finally { _transcribeLock.Release(); }
    }

    /// <summary>
    /// Transcribes PCM audio and returns segment-level timestamps (ITimestampedAsrService).
    /// A prompt or language change rebuilds the processor exactly like
    /// <see cref="TranscribeAsync(ReadOnlyMemory{byte},string?,string?,IReadOnlyList{string}?,IReadOnlyList{string}?,CancellationToken)"/>.
    /// </summary>
    public async Task<IReadOnlyList<TimedTranscriptSegment>> TranscribeTimedAsync(
        ReadOnlyMemory<byte> pcmAudio,
        string? prompt = null,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        if (!_isInitialized || _factory == null)
        {
            throw new InvalidOperationException("ASR service not initialized. Call InitializeAsync first.");
        }

        await _transcribeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var effectiveLanguage = language ?? "auto";

            // Rebuild processor if prompt or language changed (mirrors TranscribeAsync)
            if (prompt != _lastPrompt || effectiveLanguage != _lastLanguage)
            {
                _processor?.Dispose();
                var builder = _factory.CreateBuilder()
                    .WithLanguage(effectiveLanguage);
                if (prompt != null)
                {
                    builder = builder.WithPrompt(prompt);
                }
                _processor = builder.Build();
                _lastPrompt = prompt;
                _lastLanguage = effectiveLanguage;
            }

            if (_processor == null)
            {
                throw new InvalidOperationException("ASR service not initialized. Call InitializeAsync first.");
            }

            float[] audioSamples = PcmConverter.BytesToFloats(pcmAudio.Span);
            var inputData = new ReadOnlyMemory<float>(audioSamples);

            var segments = new List<TimedTranscriptSegment>();
            // Unlike TranscribeAsync, there is no catch here. Failures and cancellation reach the
            // caller unlogged, and the finally still releases the lock.
            await foreach (var segment in _processor.ProcessAsync(inputData, cancellationToken).ConfigureAwait(false))
            {
                // Blank and whitespace-only segments are dropped, so the returned list can be
                // empty even for non-empty audio. Kept text is trimmed.
                if (!string.IsNullOrWhiteSpace(segment.Text))
                {
                    segments.Add(new TimedTranscriptSegment(
                        StartMs: segment.Start.TotalMilliseconds,
                        EndMs: segment.End.TotalMilliseconds,
                        Text: segment.Text.Trim(),
                        Probability: segment.Probability,
                        Language: string.IsNullOrEmpty(segment.Language) ? null : segment.Language,
                        NoSpeechProbability: segment.NoSpeechProbability));
                }
            }

            return segments;
        }
        finally { _transcribeLock.Release(); }
    }

    /// <summary>
    /// Unloads the Whisper model from memory, freeing GPU/CPU resources.
    /// </summary>
    public void DisposeModel()
    {
        // The processor is disposed before the factory that created it.
        _processor?.Dispose();
        _processor = null;
        // Clearing the prompt and language makes the next transcription after a reload rebuild
        // its processor.
        _lastPrompt = null;
        _lastLanguage = null;
        _factory?.Dispose();
        _factory = null;
        _isInitialized = false;
        _logger.LogInformation("Whisper model unloaded from memory");
    }

    /// <summary>
    /// Disposes the Whisper ASR engine and releases resources.
    /// </summary>
    public void Dispose()
    {
        // This only unloads the model. The semaphore is not disposed, so the instance can be
        // initialized again afterwards.
        DisposeModel();
    }
}
