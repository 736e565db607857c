/*
 * Turns a stream of 16-bit little-endian PCM segments (32000 bytes per second) into one transcript
 * while recording is still going on. A caller starts a session with StartAsync, pushes audio with
 * EnqueueSegment, can run a periodic preview over an audio snapshot through EnableLivePreview, and
 * ends with FlushAndCompleteAsync. That last call stops the preview, queues the final segment,
 * completes the channel, waits for the consumer and returns the joined text. A single background
 * consumer reads the bounded channel and runs each ASR result through blank-audio, hallucination,
 * sound-effect, trailing-silence, repetition, ellipsis and overlap filters before it stores the
 * text and updates the overlay. Segment and preview transcription share _asrGate, so only one of
 * them calls the ASR service at a time. DisposeAsync clears the per-session state.
 */
using System.Diagnostics;
using System.Threading.Channels;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Asr;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Pipeline;

public class StreamingTranscriptionCoordinator : IAsyncDisposable
{
    private readonly IAsrServiceFactory _asrServiceFactory;
    private readonly IOverlayService _overlayService;
    private readonly ILogger _logger;

    /// <summary>
    /// Created by StartAsync and set back to null by DisposeAsync. While it is null, EnqueueSegment
    /// ignores input and FlushAndCompleteAsync returns an empty string.
    /// </summary>
    private Channel<byte[]>? _channel;
    private Task? _consumerTask;
    /// <summary>
    /// Parallel to _segmentLanguages: index i in both lists describes the same accepted segment.
    /// Only TranscribeSegmentAsync adds to them, and it always adds one entry to each.
    /// </summary>
    private readonly List<string> _segmentTexts = new();
    /// <summary>
    /// Holds the lowercased language reported by the ASR service, or null when it reported none.
    /// The majority filter treats null as "unknown".
    /// </summary>
    private readonly List<string?> _segmentLanguages = new();
    private CancellationToken _sessionToken;
    private string? _vocabularyPrompt;
    private IReadOnlyList<string>? _vocabularyKeywords;
    private IReadOnlyList<string>? _languages;
    private string? _language;
    /// <summary>
    /// Counts only segments written by EnqueueSegment, not the final one. FlushAndCompleteAsync
    /// uses it to choose the minimum size of the final segment.
    /// </summary>
    private int _totalEnqueuedCount;
    /// <summary>
    /// Includes preview calls, failed cloud calls and fallback calls, so it can be larger than the
    /// number of enqueued segments.
    /// </summary>
    private int _asrCallCount;
    private int _asrFallbackCount;
    private int _asrPreviewCallCount;
    private TimeSpan _totalAsrDuration;
    /// <summary>
    /// TranscribeSegmentAsync compares each segment against this by reference to recognise the
    /// final segment. A segment that is a different array with the same bytes does not match.
    /// </summary>
    private byte[]? _finalSegmentRef;
    /// <summary>
    /// Compared with the final segment's length to get the fraction treated as silence. Zero turns
    /// the trailing-silence checks off.
    /// </summary>
    private int _finalSegmentRawByteCount;
    private CancellationTokenSource? _previewCts;
    private Task? _previewTask;
    /// <summary>
    /// Written by the preview loop and read from the consumer, the draft-confirmation task and
    /// BestAvailableText callers, which may all run on different threads.
    /// </summary>
    private volatile string? _lastPreviewText;
    /// <summary>
    /// Starts at the floor and is raised only by SetPreviewEnergyGate. DisposeAsync does not reset
    /// it, so the value carries over into the next session.
    /// </summary>
    private float _previewRmsThreshold = MinPreviewRmsThreshold;
    /// <summary>
    /// Only the most recently scheduled confirmation may still fire, because each schedule cancels
    /// the one before it.
    /// </summary>
    private CancellationTokenSource? _draftConfirmCts;
    /// <summary>
    /// A single permit, taken around every segment transcription and every preview transcription.
    /// </summary>
    private readonly SemaphoreSlim _asrGate = new(1, 1);
    private const int DraftConfirmDelayMs = 2500;
    /// <summary>
    /// 0.5 s of audio at 32000 bytes per second. Segments below this size are never queued.
    /// </summary>
    private const int MinSegmentBytes = 16000;
    /// <summary>
    /// 1.5 s of audio. The preview waits until the snapshot is at least this long.
    /// </summary>
    private const int MinPreviewSnapshotBytes = 48000;
    private const double CharsPerSecond = 12.0;
    private const float MinPreviewRmsThreshold = 0.0005f;
    /// <summary>
    /// Minimum gap between the starts of two preview ASR calls. The gap is measured from just
    /// before the call, so the call's own duration counts toward it.
    /// </summary>
    private static readonly TimeSpan PreviewAsrSpacing = TimeSpan.FromSeconds(2.0);
    private static readonly TimeSpan PreviewPollInterval = TimeSpan.FromMilliseconds(500);

    private const int QOS_CLASS_UTILITY = 0x11;

    /// <summary>
    /// Bound to the macOS system library. It is only called after the OS check in
    /// TryLowerThreadQosForInference.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libSystem.dylib", EntryPoint = "pthread_set_qos_class_self_np")]
    private static extern int pthread_set_qos_class_self_np(int qosClass, int relativePriority);

    /// <summary>
    /// Called at the start of the consumer task and the preview task, so it affects whichever
    /// thread runs that call. On other operating systems it does nothing.
    /// </summary>
    private static void TryLowerThreadQosForInference()
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            return;

        // Any failure to load or call the native function is ignored, and the thread keeps its
        // current priority.
        try
        {
            pthread_set_qos_class_self_np(QOS_CLASS_UTILITY, 0);
        }
        catch
        {
        }
    }

    public int CompletedSegmentCount => _segmentTexts.Count;

    /// <summary>
    /// Built fresh on every read by joining all accepted segments with single spaces. It is not
    /// filtered by language the way the text returned from FlushAndCompleteAsync is.
    /// </summary>
    public string AccumulatedText => string.Join(" ", _segmentTexts);
    /// <summary>
    /// Falls back to the latest preview text only while no segment has been accepted yet.
    /// </summary>
    public string BestAvailableText => _segmentTexts.Count > 0
        ? AccumulatedText
        : _lastPreviewText ?? string.Empty;
    public int AsrCallCount => _asrCallCount;
    public int AsrFallbackCount => _asrFallbackCount;
    public int AsrPreviewCallCount => _asrPreviewCallCount;
    public TimeSpan TotalAsrDuration => _totalAsrDuration;

    public StreamingTranscriptionCoordinator(
        IAsrServiceFactory asrServiceFactory,
        IOverlayService overlayService,
        ILogger logger)
    {
        _asrServiceFactory = asrServiceFactory;
        _overlayService = overlayService;
        _logger = logger;
    }

    /// <summary>
    /// Must run before EnqueueSegment, EnableLivePreview and FlushAndCompleteAsync. It stores the
    /// session settings and token, creates the channel and starts the consumer. Nothing here
    /// awaits, so it returns a completed task.
    /// </summary>
    public Task StartAsync(string? vocabularyPrompt, string? language, CancellationToken cancellationToken,
        IReadOnlyList<string>? vocabularyKeywords = null,
        IReadOnlyList<string>? languages = null)
    {
        _vocabularyPrompt = vocabularyPrompt;
        _vocabularyKeywords = vocabularyKeywords;
        _languages = languages;
        _language = language;
        _sessionToken = cancellationToken;

        // Holds up to 8 segments. When full, DropOldest discards the oldest queued segment to make
        // room. SingleReader matches the single consumer; SingleWriter is off because
        // EnqueueSegment and FlushAndCompleteAsync may write from different threads.
        _channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        // If the token is already cancelled, Task.Run cancels the task before the body runs.
        // FlushAndCompleteAsync and DisposeAsync handle that case when they await the task.
        _consumerTask = Task.Run(async () =>
        {
            TryLowerThreadQosForInference();
            await ConsumeSegmentsAsync().ConfigureAwait(false);
        }, cancellationToken);

        _logger.LogInformation("Streaming transcription started (vocab prompt: {Length} chars)",
            vocabularyPrompt?.Length ?? 0);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The threshold is five times the measured noise RMS, never below 0.0005. For example, noise
    /// 0.0002 gives 0.001, while noise 0.00005 gives 0.00025, which is raised to 0.0005.
    /// </summary>
    public void SetPreviewEnergyGate(float noiseRmsAfterGain)
    {
        _previewRmsThreshold = Math.Max(MinPreviewRmsThreshold, noiseRmsAfterGain * 5.0f);
        _logger.LogDebug("Preview energy gate updated: noiseFloor={Noise:F5}, threshold={Threshold:F5}",
            noiseRmsAfterGain, _previewRmsThreshold);
    }

    public void EnqueueSegment(byte[] pcmAudio)
    {
        // Drops anything under 0.5 s (16000 bytes). The logged duration divides by 32000, so 64000
        // bytes is logged as 2.0 s.
        if (_channel == null || pcmAudio.Length < MinSegmentBytes)
        {
            _logger.LogDebug("Segment skipped: {Reason}",
                _channel == null ? "coordinator not started" : $"too short ({pcmAudio.Length} bytes)");
            return;
        }

        // Under DropOldest a full channel drops its oldest item instead of refusing this one.
        // TryWrite returns false once the writer has been completed, for example after
        // FlushAndCompleteAsync.
        if (!_channel.Writer.TryWrite(pcmAudio))
        {
            _logger.LogWarning("Segment dropped: channel full ({Length} bytes)", pcmAudio.Length);
            return;
        }

        // Interlocked because callers on different threads may enqueue at the same time.
        Interlocked.Increment(ref _totalEnqueuedCount);
        _logger.LogInformation("Segment enqueued ({Length} bytes, {Duration:F1}s)",
            pcmAudio.Length, pcmAudio.Length / 32000.0);
    }

    /// <summary>
    /// Ends a session and returns the language-filtered transcript. Because the writer is completed
    /// here, a second call on the same session would throw from Complete.
    /// </summary>
    public async Task<string> FlushAndCompleteAsync(byte[] finalSegment, int rawByteCount = 0)
    {
        if (_channel == null)
            return string.Empty;

        // Stopping the preview first means no preview call is waiting on _asrGate while the
        // remaining segments drain.
        await StopPreviewAsync();

        // Must be set before the final segment is written, because the consumer may pick it up at
        // once and checks it by reference.
        _finalSegmentRef = finalSegment;
        _finalSegmentRawByteCount = rawByteCount;

        // For short recordings (no split segments), accept final segments as small as 0.5s
        // to avoid losing meaningful content. For recordings with prior segments, keep the
        // 1s minimum to avoid noise from incomplete trailing audio.
        var minSegmentSize = _totalEnqueuedCount > 0 ? MinSegmentBytes * 2 : MinSegmentBytes;
        // With segments already queued, the floor is 32000 bytes (1 s); otherwise it is 16000
        // bytes (0.5 s). For example, a 24000-byte final segment is transcribed only when nothing
        // was queued before it. An empty final segment is skipped without a log.
        if (finalSegment.Length >= minSegmentSize)
        {
            _logger.LogInformation("Final segment enqueued ({Length} bytes, {Duration:F1}s, rawBytes={RawBytes})",
                finalSegment.Length, finalSegment.Length / 32000.0, rawByteCount);
            // A cancellation of the session token surfaces from this await and is not caught in
            // this method.
            await _channel.Writer.WriteAsync(finalSegment, _sessionToken);
        }
        else if (finalSegment.Length > 0)
        {
            _logger.LogDebug("Final segment skipped: {Length} bytes < minimum {Min} bytes (prior segments: {Count})",
                finalSegment.Length, minSegmentSize, _segmentTexts.Count);
        }

        // Completing the writer lets ReadAllAsync finish once the queued segments are read, so the
        // consumer loop ends by itself.
        _channel.Writer.Complete();

        if (_consumerTask != null)
        {
            try
            {
                // The consumer catches cancellation inside itself. This catch covers a task that
                // was cancelled before it started.
                await _consumerTask;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Streaming transcription consumer cancelled during flush");
            }
        }

        // The returned text may leave out segments rejected by the language filter, while
        // CompletedSegmentCount and AccumulatedText still include them.
        var result = ComputeMajorityFilteredText();
        _logger.LogInformation("Streaming transcription complete: {SegmentCount} segments, {Length} chars",
            CompletedSegmentCount, result.Length);

        return result;
    }
    /// <summary>
    /// Joins the accepted segments. When no fixed language is set and at most one language is
    /// configured, it keeps only segments whose detected language carries the most characters. Zero
    /// segments give an empty string, and one segment is returned as is.
    /// </summary>
    private string ComputeMajorityFilteredText()
    {
        if (_segmentTexts.Count == 0)
            return string.Empty;

        if (_segmentTexts.Count == 1)
            return _segmentTexts[0];

        // Skip filtering when the user selected a specific language — all segments
        // are already decoded in that language, so language detection metadata is
        // less reliable than the user's explicit choice.
        if (_language != null)
            return string.Join(" ", _segmentTexts);

        // When multiple languages are configured, skip the majority-language filter entirely.
        // The segments are already being decoded in the user's configured set — filtering
        // here is based on detection metadata that Whisper often gets wrong for short snippets,
        // which caused good non-dominant-language segments to be silently dropped.
        if (_languages is { Count: > 1 })
            return string.Join(" ", _segmentTexts);

        // Measure the total character mass of segments per detected language.
        // Character count is a far better predictor than count-based majority
        // because short 5s filler segments can outnumber meaningful multi-sentence
        // segments that actually carry the recording's content.
        var languageMass = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Adds up text length per language. A null language counts as "unknown", and the
        // case-insensitive keys merge spellings that differ only in case.
        for (var i = 0; i < _segmentTexts.Count; i++)
        {
            var lang = _segmentLanguages[i] ?? "unknown";
            languageMass.TryGetValue(lang, out var current);
            languageMass[lang] = current + _segmentTexts[i].Length;
        }

        // Every segment reports the same language (or all report none), so nothing can be dropped.
        if (languageMass.Count == 1)
            return string.Join(" ", _segmentTexts);

        // Highest total length wins. The boolean tie-break sorts true first, so on equal totals a
        // named language beats "unknown". For example, en=120, de=30 and unknown=10 gives en, and
        // the de and unknown segments are dropped.
        var majorityLang = languageMass
            .OrderByDescending(kvp => kvp.Value)
            .ThenByDescending(kvp => !string.Equals(kvp.Key, "unknown", StringComparison.OrdinalIgnoreCase))
            .First().Key;

        // Walks the lists in order, so the kept segments keep their original order.
        var filteredTexts = new List<string>(_segmentTexts.Count);
        for (var i = 0; i < _segmentTexts.Count; i++)
        {
            var lang = _segmentLanguages[i] ?? "unknown";
            if (string.Equals(lang, majorityLang, StringComparison.OrdinalIgnoreCase))
            {
                filteredTexts.Add(_segmentTexts[i]);
            }
            else
            {
                _logger.LogInformation(
                    "Segment {Index} dropped by majority-language filter: detected '{Detected}' vs majority '{Majority}': \"{Text}\"",
                    i + 1, lang, majorityLang, _segmentTexts[i]);
            }
        }

        return string.Join(" ", filteredTexts);
    }

    /// <summary>
    /// The only reader of the channel. It transcribes segments one after another under _asrGate and
    /// runs until the channel completes or the session token is cancelled.
    /// </summary>
    private async Task ConsumeSegmentsAsync()
    {
        if (_channel == null)
            return;

        try
        {
            // Sequential ASR enforcement: Whisper NativeContext is NOT thread-safe,
            // so segments must be transcribed sequentially.
            await foreach (var segment in _channel.Reader.ReadAllAsync(_sessionToken).ConfigureAwait(false))
            {
                // Any failure other than cancellation is logged and that segment is skipped, so
                // one bad segment does not end the loop.
                try
                {
                    // The preview loop holds the same gate during its ASR call, so a segment can
                    // wait here for a preview call to finish.
                    await _asrGate.WaitAsync(_sessionToken).ConfigureAwait(false);
                    try
                    {
                        await TranscribeSegmentAsync(segment);
                    }
                    finally
                    {
                        _asrGate.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer catch ends the loop. The task then finishes normally
                    // rather than as cancelled.
                    throw;
                }
                catch (Exception ex)
                {
                    // The logged index is the next accepted-segment number, not the segment's
                    // position in the queue.
                    _logger.LogWarning(ex, "Segment {Index} ASR failed, skipping", _segmentTexts.Count + 1);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Streaming transcription consumer cancelled");
        }
    }

    /// <summary>
    /// Transcribes one segment, filters and cleans the text, appends it to the parallel lists,
    /// updates the overlay and restarts the draft-confirmation timer. Every rejection returns early
    /// and leaves the lists unchanged.
    /// </summary>
    private async Task TranscribeSegmentAsync(byte[] pcmAudio)
    {
        // Based on accepted segments only, so a rejected segment does not move the index forward.
        var segmentIndex = _segmentTexts.Count + 1;
        _logger.LogInformation("Transcribing segment {Index} ({Length} bytes, {Duration:F1}s)",
            segmentIndex, pcmAudio.Length, pcmAudio.Length / 32000.0);

        // Built before the call, from the vocabulary prompt and the last three accepted segments.
        var prompt = BuildPrompt();
        var asrService = await _asrServiceFactory.GetServiceAsync();

        var asrSw = Stopwatch.StartNew();
        TranscriptionResult result;
        try
        {
            // Time and call count are recorded only when the call returns. Exceptions that do not
            // match the filter below go to the consumer, which skips the segment.
            result = await asrService.TranscribeAsync(pcmAudio, prompt, _language, _vocabularyKeywords, _languages, _sessionToken)
                .ConfigureAwait(false);
            asrSw.Stop();
            Interlocked.Increment(ref _asrCallCount);
            _totalAsrDuration += asrSw.Elapsed;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && asrService is CloudAsrService)
        {
            asrSw.Stop();
            Interlocked.Increment(ref _asrCallCount);
            _totalAsrDuration += asrSw.Elapsed;
            _logger.LogWarning(ex, "Cloud ASR failed for segment {Index}, trying local fallback", segmentIndex);
            Interlocked.Increment(ref _asrFallbackCount);
            var fallback = await _asrServiceFactory.GetLocalFallbackServiceAsync();
            var fallbackSw = Stopwatch.StartNew();
            result = await fallback.TranscribeAsync(pcmAudio, prompt, _language, _vocabularyKeywords, _languages, _sessionToken)
                .ConfigureAwait(false);
            fallbackSw.Stop();
            Interlocked.Increment(ref _asrCallCount);
            _totalAsrDuration += fallbackSw.Elapsed;
        }

        // Whitespace-only output ends here, before any filter reads the text.
        if (string.IsNullOrWhiteSpace(result.Text))
        {
            _logger.LogDebug("Segment {Index} produced empty transcription, skipping", segmentIndex);
            return;
        }

        var rawText = result.Text.Trim();

        if (AsrOutputFilter.IsBlankAudioOutput(rawText))
        {
            _logger.LogInformation("Segment {Index} filtered: blank-audio output \"{Text}\" ({Bytes} bytes)",
                segmentIndex, rawText, pcmAudio.Length);
            return;
        }

        // Secondary filter: block known hallucination phrases ("Thank you", "Thanks for watching!", etc.)
        // when the segment is short or follows earlier segments.
        var isShortSegment = pcmAudio.Length < 32000 * 2;
        // 64000 bytes is 2 s. A known hallucination phrase is dropped when the segment is shorter
        // than that or is not the first accepted one, so only a first segment of 2 s or more can
        // keep such a phrase.
        var isNotFirstSegment = _segmentTexts.Count > 0;
        if (AsrOutputFilter.HallucinationPhrases.Contains(rawText) && (isShortSegment || isNotFirstSegment))
        {
            _logger.LogInformation("Segment {Index} filtered as hallucination: \"{Text}\" ({Length} bytes, {Duration:F1}s)",
                segmentIndex, rawText, pcmAudio.Length, pcmAudio.Length / 32000.0);
            return;
        }

        // Whisper sound-effect or non-speech output: "*cough*", "*laughs*", "*THHHUD*", etc.,
        // as well as output without any letters or digits.
        if (IsWhisperSoundEffectOutput(rawText))
        {
            _logger.LogInformation("Segment {Index} filtered: sound-effect or punctuation-only output \"{Text}\"",
                segmentIndex, rawText);
            return;
        }

        // Trailing-silence hallucination detection: when the final segment is >85% silence
        // and earlier segments exist, its transcription is suppressed.
        if (pcmAudio == _finalSegmentRef && _finalSegmentRawByteCount > 0)
        {
            // For example, a final segment of 40000 bytes from 320000 raw bytes gives 1 − 0.125 =
            // 0.875. That is above 0.85, so the text is dropped if any segment was already
            // accepted.
            var silenceRatio = 1.0 - (pcmAudio.Length / (double)_finalSegmentRawByteCount);
            if (silenceRatio > 0.85 && _segmentTexts.Count > 0)
            {
                _logger.LogInformation(
                    "Segment {Index} filtered: trailing transcription from heavily-silent final segment (silenceRatio={Ratio:P0}, priorSegments={Count}): \"{Text}\"",
                    segmentIndex, silenceRatio, _segmentTexts.Count, rawText);
                return;
            }

            // High silence (>0.8): if the final-segment output is too short for its audio
            // duration or matches a hallucination phrase, it is dropped.
            if (silenceRatio > 0.8)
            {
                // Reached when the ratio is above 0.8 and the earlier check did not return, which
                // covers a ratio above 0.85 with no prior segments. For 40000 bytes (1.25 s) and
                // the text "Okay." (5 chars, about 0.42 s at 12 chars/s), 1.25 s is more than
                // twice 0.42 s, so the text is dropped.
                if (AsrOutputFilter.HallucinationPhrases.Contains(rawText))
                {
                    _logger.LogInformation(
                        "Segment {Index} filtered as hallucination from high-silence audio: \"{Text}\" (silenceRatio={Ratio:P0})",
                        segmentIndex, rawText, silenceRatio);
                    return;
                }

                if (IsAudioTooLongForText(rawText, pcmAudio.Length))
                {
                    _logger.LogInformation(
                        "Segment {Index} filtered: text too short for audio duration with high silence ratio: \"{Text}\" ({Duration:F1}s audio, silenceRatio={Ratio:P0})",
                        segmentIndex, rawText, pcmAudio.Length / 32000.0, silenceRatio);
                    return;
                }
            }
        }

        // Runs before ellipsis and overlap stripping, so the overlap check sees text that has
        // already been deduplicated.
        var repetitionFixed = StripWhisperRepetition(rawText, pcmAudio.Length);
        if (repetitionFixed != rawText)
        {
            _logger.LogInformation(
                "Segment {Index} Whisper repetition detected, deduped: \"{Original}\" → \"{Clean}\"",
                segmentIndex, rawText, repetitionFixed);
            rawText = repetitionFixed;
        }

        // Lowercased so the majority filter groups languages consistently. A null language stays
        // null.
        var detectedLanguage = result.Language?.ToLowerInvariant();

        var strippedText = StripBoundaryEllipses(rawText);

        if (strippedText != rawText)
        {
            _logger.LogDebug("Ellipsis stripped from segment {Index}: \"{Original}\" → \"{Clean}\"",
                segmentIndex, rawText, strippedText);
        }

        if (string.IsNullOrWhiteSpace(strippedText))
        {
            _logger.LogDebug("Segment {Index} empty after ellipsis cleanup, skipping", segmentIndex);
            return;
        }

        // Overlap is stripped only against text already accepted. A first segment is never
        // shortened here.
        if (_segmentTexts.Count > 0)
        {
            var deduped = StripOverlapWithAccumulated(strippedText);
            
            if (deduped != strippedText)
            {
                _logger.LogInformation("Segment {Index} overlap stripped: \"{Original}\" → \"{Clean}\"",
                    segmentIndex, strippedText, deduped);
                strippedText = deduped;
            }

            if (string.IsNullOrWhiteSpace(strippedText))
            {
                _logger.LogDebug("Segment {Index} fully overlaps with prior segments, skipping",
                    segmentIndex);
                return;
            }
        }

        // Both lists are added to together, which keeps their indexes aligned for
        // ComputeMajorityFilteredText.
        _segmentTexts.Add(strippedText);
        _segmentLanguages.Add(detectedLanguage);

        var accumulated = AccumulatedText;
        // Logs the untrimmed ASR text, not the cleaned text that was stored.
        _logger.LogInformation("Segment {Index} transcribed: \"{Text}\" (accumulated: {TotalLength} chars)",
            segmentIndex, result.Text, accumulated.Length);

        // Every accepted segment except the newest is shown as confirmed, and the newest is shown
        // as the draft.
        var confirmedPreview = _segmentTexts.Count > 1
            ? string.Join(" ", _segmentTexts.Take(_segmentTexts.Count - 1))
            : string.Empty;

        // An overlay failure is only logged. The segment is already stored and stays in the
        // transcript.
        try
        {
            await _overlayService.UpdateLiveTranscriptionAsync(confirmedPreview, strippedText);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to update overlay with live transcription");
        }

        ScheduleDraftConfirmation();
    }

    private string StripOverlapWithAccumulated(string newText)
    {
        var accumulated = AccumulatedText;
        return StripTextOverlap(accumulated, newText);
    }

    /// <summary>
    /// Finds the largest k for which the last k words of accumulated equal the first k words of
    /// newText, compared without regard to case, and removes those k words. For example, "we went
    /// to the store" and "the store and bought milk" match at k=2 and give "and bought milk".
    /// Punctuation matters here, so "store." does not match "store".
    /// </summary>
    internal static string StripTextOverlap(string? accumulated, string newText)
    {
        if (string.IsNullOrEmpty(accumulated))
            return newText;

        var accWords = accumulated.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var newWords = newText.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var maxOverlap = Math.Min(accWords.Length, newWords.Length);
        var bestOverlap = 0;

        // Find the longest consecutive match between the tail of accumulated
        // and the head of newText (case-insensitive).
        for (var i = 1; i <= maxOverlap; i++)
        {
            // Every length up to the shorter word count is tested and the last match wins, so a
            // longer overlap replaces a shorter one.
            var allMatch = true;
            for (var j = 0; j < i; j++)
            {
                if (!string.Equals(
                        accWords[accWords.Length - i + j],
                        newWords[j],
                        StringComparison.OrdinalIgnoreCase))
                {
                    allMatch = false;
                    break;
                }
            }

            if (allMatch)
            {
                bestOverlap = i;
            }
        }

        if (bestOverlap == 0)
            return newText;

        // newText is entirely a repeat of the tail, so an empty string is returned and the caller
        // skips the segment.
        if (bestOverlap >= newWords.Length)
            return string.Empty;

        // The remaining words are rejoined with single spaces.
        return string.Join(" ", newWords.Skip(bestOverlap));
    }

    /// <summary>
    /// Removes '…' characters at both ends, then runs of two or more '.' at either end. A single
    /// period is kept, so "...and then.." becomes "and then" while "Done." stays as it is.
    /// </summary>
    private static string StripBoundaryEllipses(string text)
    {
        text = text.TrimStart('…').TrimEnd('…');

        var startTrim = 0;
        while (startTrim < text.Length && text[startTrim] == '.')
            startTrim++;
        if (startTrim > 0 && startTrim >= 2)
            text = text[startTrim..];

        var endTrim = text.Length;
        while (endTrim > 0 && text[endTrim - 1] == '.')
            endTrim--;
        if (text.Length - endTrim >= 2)
            text = text[..endTrim];

        return text.Trim();
    }

    /// <summary>
    /// Repeats single passes until one makes no change, up to five passes, so that nested repeats
    /// such as a phrase doubled and then doubled again are reduced step by step.
    /// </summary>
    private static string StripWhisperRepetition(string text, int audioBytes)
    {
        var current = text;
        const int maxPasses = 5;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var next = StripWhisperRepetitionOnePass(current, audioBytes);
            if (next == current)
                break;
            current = next;
        }

        return current;
    }

    /// <summary>
    /// Tries each method in turn and returns the first one that shortens the text: split on double
    /// spaces with no duration check, split on " - ", a half split, and then phrase-level search.
    /// If none applies, the input comes back unchanged.
    /// </summary>
    private static string StripWhisperRepetitionOnePass(string text, int audioBytes)
    {
        // Pass 1: Existing two-space or " - " delimited repetition
        var result = TryStripRepeatedParts(text, text.Split("  ", StringSplitOptions.RemoveEmptyEntries), audioBytes, skipDurationCheck: true);
        if (result != null)
            return result;

        result = TryStripRepeatedParts(text, text.Split(" - ", StringSplitOptions.RemoveEmptyEntries), audioBytes);
        if (result != null)
            return result;

        // Half-split exact match: handles "X X" repetitions with duration gating
        if (text.Length >= 10)
        {
            // The split point is the middle character, so it may cut through a word. For "go home
            // now go home now" (23 chars) both halves are "go home now". With 32000 bytes (1 s), 1
            // s is less than 0.7 × 23/12 ≈ 1.34 s, so the first half is returned.
            var halfLen = text.Length / 2;
            var part1 = text[..halfLen].TrimEnd();
            var part2 = text[halfLen..].TrimStart();

            if (AreWordsSimilar(part1, part2) && IsRepetitionByDuration(part1, text, audioBytes))
            {
                return part1;
            }
        }

        // Pass 2: N-gram phrase detection — finds short phrases repeated throughout text
        // (e.g., "I don't know, but I don't know, but" repeated 3x)
        result = TryStripPhraseLevelRepetition(text, audioBytes);
        if (result != null)
            return result;

        return text;
    }

    /// <summary>
    /// Returns null when the parts do not form a repetition. Otherwise it returns the first part,
    /// trimmed, and drops the others.
    /// </summary>
    private static string? TryStripRepeatedParts(string fullText, string[] parts, int audioBytes, bool skipDurationCheck = false)
    {
        if (parts.Length < 2)
            return null;

        var first = parts[0].Trim();
        if (string.IsNullOrWhiteSpace(first))
            return null;

        // Each later part must equal the first, ignoring case, or pass AreWordsSimilar. One
        // differing part rejects the whole split.
        if (!parts.Skip(1).All(p =>
        {
            var partTrimmed = p.Trim();
            return string.Equals(first, partTrimmed, StringComparison.OrdinalIgnoreCase)
                || AreWordsSimilar(first, partTrimmed);
        }))
            return null;

        // 3+ parts or explicitly skipped: no duration check
        if (parts.Length >= 3 || skipDurationCheck)
            return first;

        // 2-part split: apply duration check, but require ASR duration
        // to be genuinely short for the text — some speakers talk fast (~18+ chars/sec)
        if (IsRepetitionByDuration(first, fullText, audioBytes))
            return first;

        return null;
    }

    /// <summary>
    /// Looks for a phrase of 3 to 8 words that occurs at least three times and covers at least 60%
    /// of the words. The text is rebuilt with that phrase once. Fewer than 9 words cannot hold
    /// three 3-word copies, so it returns null.
    /// </summary>
    private static string? TryStripPhraseLevelRepetition(string text, int audioBytes)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 9)
            return null;

        // Try phrase lengths from longest (8) to shortest (3)
        for (var phraseLen = Math.Min(8, words.Length / 3); phraseLen >= 3; phraseLen--)
        {
            // Try each starting position as the repeating phrase
            for (var start = 0; start <= words.Length - phraseLen * 3; start++)
            {
                // Longer phrases are tried first, and start positions are limited to those that
                // leave room for three copies.
                var phraseArray = new ArraySegment<string>(words, start, phraseLen);

                // Count how many times this exact phrase sequence occurs
                var repeatCount = 0;
                // Scans forward from start, counting non-overlapping matches and moving one word
                // at a time past non-matches. endPos marks the end of the last match.
                var scanPos = start;
                var endPos = start;
                while (scanPos + phraseLen <= words.Length)
                {
                    if (WordsMatch(words, scanPos, phraseArray))
                    {
                        repeatCount++;
                        endPos = scanPos + phraseLen;
                        scanPos += phraseLen;
                    }
                    else
                    {
                        scanPos++;
                    }
                }

                // Words that lie between matches are not added to the result. Only the words
                // before start and after endPos are kept.
                if (repeatCount < 3)
                    continue;

                var coveredWords = repeatCount * phraseLen;
                if (coveredWords / (double)words.Length < 0.6)
                    continue;

                // Build deduped result: phrase once + remaining unique words
                var resultWords = new List<string>();
                foreach (var w in words.Take(start))
                    resultWords.Add(w);
                foreach (var w in phraseArray)
                    resultWords.Add(w);

                // Append remaining words unless they are just a partial repeat of the phrase
                var remainingCount = words.Length - endPos;
                // A tail shorter than the phrase is dropped when it equals the start of the
                // phrase, since it is a cut-off repeat. Any other tail is kept.
                if (remainingCount > 0 && remainingCount < phraseLen)
                {
                    // Remaining partial phrase — check if it repeats the same content
                    var remainingPhrase = new ArraySegment<string>(words, start, remainingCount);
                    var isPhraseReset = WordsMatch(words, endPos, remainingPhrase);
                    if (!isPhraseReset)
                    {
                        foreach (var w in words.Skip(endPos))
                            resultWords.Add(w);
                    }
                }
                else if (remainingCount >= phraseLen)
                {
                    foreach (var w in words.Skip(endPos))
                        resultWords.Add(w);
                }

                var result = string.Join(" ", resultWords);
                // The rebuilt text must still pass the duration check against the original text,
                // or the search moves on to the next start or length.
                if (result != text && IsRepetitionByDuration(result, text, audioBytes))
                {
                    return result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Compares word by word, ignoring case, and then again with trailing . , ! ? ; : removed, so
    /// "know," matches "know". The caller makes sure the range fits inside words.
    /// </summary>
    private static bool WordsMatch(string[] words, int startIndex, ArraySegment<string> phrase)
    {
        for (var i = 0; i < phrase.Count; i++)
        {
            var w = words[startIndex + i];
            var p = phrase[i];
            if (string.Equals(w, p, StringComparison.OrdinalIgnoreCase))
                continue;

            var wClean = w.TrimEnd('.', ',', '!', '?', ';', ':');
            var pClean = p.TrimEnd('.', ',', '!', '?', ';', ':');
            if (!string.Equals(wClean, pClean, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Assumes speech at 12 characters per second. Returns true when the audio is more than twice
    /// the expected length. For example, "Thanks" (6 chars, 0.5 s expected) is flagged once the
    /// audio is over 1 s, which is 32000 bytes.
    /// </summary>
    private static bool IsAudioTooLongForText(string text, int audioBytes)
    {
        const int bytesPerSecond = 32000;
        const double charsPerSecond = 12.0;

        var audioSeconds = audioBytes / (double)bytesPerSecond;
        var expectedSeconds = text.Length / charsPerSecond;
        return audioSeconds > expectedSeconds * 2.0;
    }

    /// <summary>
    /// Treats the cleaned text as a real repetition when the audio is too long for it, or when the
    /// audio is shorter than 70% of the time the full text would take to speak at 12 characters per
    /// second.
    /// </summary>
    private static bool IsRepetitionByDuration(string dedupedText, string fullText, int audioBytes)
    {
        if (IsAudioTooLongForText(dedupedText, audioBytes))
            return true;

        const int bytesPerSecond = 32000;
        const double charsPerSecond = 12.0;
        var audioSeconds = audioBytes / (double)bytesPerSecond;
        var expectedFullSeconds = fullText.Length / charsPerSecond;
        return audioSeconds < expectedFullSeconds * 0.7;
    }

    /// <summary>
    /// Detects Whisper output that is not human speech.
    /// 
    /// Two signatures:
    /// 1. Whisper sound-effect annotation: text of at least 3 characters that starts and ends
    ///    with an asterisk (*cough*, *laughs*, *THHHUD*).
    /// 2. Pure punctuation or symbols: output without any letter or digit ("." / "..." / "!!!").
    /// </summary>
    private static bool IsWhisperSoundEffectOutput(string text)
    {
        // Empty text has to be excluded here, because All over an empty string returns true and
        // would flag it.
        if (text.Length < 1)
            return false;

        // Signature 1: asterisk-wrapped sound effects like *cough*, *THHHUD*, *laughs*
        // Standalone asterisks (not wrapping everything) are allowed through.
        if (text[0] == '*' && text[text.Length - 1] == '*' && text.Length >= 3)
            return true;

        // Signature 2: zero letters or digits (pure punctuation/symbol output)
        return text.All(c => !char.IsLetterOrDigit(c));
    }

    /// <summary>
    /// Reads every 8th little-endian signed 16-bit sample to save work and normalises by 32768, so
    /// a steady sample of 16384 gives 0.5. An odd trailing byte is ignored.
    /// </summary>
    private static float ComputePcmRms(byte[] pcm)
    {
        if (pcm.Length < 2)
            return 0f;
        var sampleCount = pcm.Length / 2;
        const int stride = 8;
        double sumSquares = 0;
        int used = 0;
        for (var i = 0; i < sampleCount; i += stride)
        {
            var offset = i * 2;
            var sample = (short)(pcm[offset] | (pcm[offset + 1] << 8));
            sumSquares += (double)sample * sample;
            used++;
        }
        if (used <= 0)
            return 0f;
        return (float)(Math.Sqrt(sumSquares / used) / 32768.0);
    }

    /// <summary>
    /// True for text that is equal ignoring case, or for texts of at least five words each where
    /// words in the same positions match for at least 70% of the longer count. For example, 6 and 7
    /// words need 4.9, so 5 positional matches are enough. Zip stops at the shorter list, and an
    /// inserted word shifts every later position.
    /// </summary>
    private static bool AreWordsSimilar(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            return true;

        var aWords = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var bWords = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (aWords.Length < 5 || bWords.Length < 5)
            return false;

        var matches = aWords.Zip(bWords).Count(pair =>
            string.Equals(pair.Item1, pair.Item2, StringComparison.OrdinalIgnoreCase));

        var maxLen = Math.Max(aWords.Length, bWords.Length);
        return matches >= maxLen * 0.7;
    }

    /// <summary>
    /// Restarts a 2.5 s timer. If no later call cancels it, the overlay shows the text captured at
    /// scheduling time as confirmed, with an empty draft. The linked token also ends the timer when
    /// the session token is cancelled.
    /// </summary>
    private void ScheduleDraftConfirmation()
    {
        _draftConfirmCts?.Cancel();
        _draftConfirmCts?.Dispose();
        _draftConfirmCts = CancellationTokenSource.CreateLinkedTokenSource(_sessionToken);
        var ct = _draftConfirmCts.Token;
        // Both values are read now, so the timer shows the text as it was when scheduled, not as
        // it is when the timer fires.
        var accumulated = AccumulatedText;
        var lastPreview = _lastPreviewText;

        // Not awaited. Every exception is caught inside, so none goes unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DraftConfirmDelayMs, ct);
                // Prefers accepted text and uses the last preview only when nothing has been
                // accepted. With neither, nothing is shown.
                var text = !string.IsNullOrEmpty(accumulated) ? accumulated : lastPreview ?? string.Empty;
                if (string.IsNullOrEmpty(text))
                    return;
                await _overlayService.UpdateLiveTranscriptionAsync(text, "");
                _logger.LogDebug("Draft text confirmed as finalized after {Delay}ms silence",
                    DraftConfirmDelayMs);
            }
            catch (OperationCanceledException)
            {
                // Expected — a newer update rescheduled the confirmation
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to confirm draft text");
            }
        }, ct);
    }

    /// <summary>
    /// Combines the vocabulary prompt with the last three accepted segments, kept to their final
    /// 800 characters. The cut can fall in the middle of a word, and the vocabulary prompt does not
    /// count toward the 800. Returns null when there is neither.
    /// </summary>
    private string? BuildPrompt()
    {
        var contextText = _segmentTexts.Count > 0
            ? string.Join(" ", _segmentTexts.Skip(Math.Max(0, _segmentTexts.Count - 3)))
            : string.Empty;

        if (contextText.Length > 800)
            contextText = contextText[^800..];

        if (_vocabularyPrompt != null && contextText.Length > 0)
            return _vocabularyPrompt + " " + contextText;

        if (_vocabularyPrompt != null)
            return _vocabularyPrompt;

        if (contextText.Length > 0)
            return contextText;

        return null;
    }

    /// <summary>
    /// The linked source uses the token stored by StartAsync, so this must be called after it. The
    /// callback is invoked on each 500 ms tick and must return the audio to preview.
    /// </summary>
    public void EnableLivePreview(Func<byte[]> getCurrentAudioSnapshot)
    {
        _previewCts = CancellationTokenSource.CreateLinkedTokenSource(_sessionToken);
        _previewTask = Task.Run(async () =>
        {
            TryLowerThreadQosForInference();
            await RunPreviewLoopAsync(getCurrentAudioSnapshot, _previewCts.Token).ConfigureAwait(false);
        }, _previewCts.Token);
    }

    /// <summary>
    /// On each tick the snapshot must be at least 1.5 s long, differ in length from the last one
    /// previewed, come at least 2 s after the previous preview call, and reach the RMS threshold.
    /// Only a snapshot that passes every check updates the stored length and the spacing clock.
    /// </summary>
    private async Task RunPreviewLoopAsync(Func<byte[]> getCurrentAudioSnapshot, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(PreviewPollInterval);
        var lastSnapshotLength = 0;
        var spacingSw = Stopwatch.StartNew();
        var firstPreviewFired = false;
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    var snapshot = getCurrentAudioSnapshot();
                    if (snapshot.Length < MinPreviewSnapshotBytes)
                        continue;
                    if (snapshot.Length == lastSnapshotLength)
                    {
                        _logger.LogTrace("Preview skipped: snapshot unchanged ({Bytes} bytes)",
                            snapshot.Length);
                        continue;
                    }
                    if (firstPreviewFired && spacingSw.Elapsed < PreviewAsrSpacing)
                        continue;
                    var rms = ComputePcmRms(snapshot);
                    if (rms < _previewRmsThreshold)
                    {
                        _logger.LogTrace("Preview skipped: near-silence audio (RMS={Rms:F5}, threshold={Threshold:F5})",
                            rms, _previewRmsThreshold);
                        continue;
                    }

                    // Updated before the call, so a snapshot whose transcription fails is not
                    // retried at the same length.
                    lastSnapshotLength = snapshot.Length;
                    spacingSw.Restart();
                    firstPreviewFired = true;

                    // Waits if a segment transcription holds the gate, so previews never run
                    // alongside segment ASR.
                    await _asrGate.WaitAsync(ct).ConfigureAwait(false);
                    TranscriptionResult result;
                    var previewSw = new Stopwatch();
                    try
                    {
                        var asrService = await _asrServiceFactory.GetServiceAsync()
                            .ConfigureAwait(false);
                        previewSw.Start();
                        result = await asrService.TranscribeAsync(
                            snapshot, BuildPrompt(), _language, _vocabularyKeywords, _languages, ct)
                            .ConfigureAwait(false);
                        previewSw.Stop();
                    }
                    finally
                    {
                        _asrGate.Release();
                    }
                    // Reached only when the call succeeded, because an exception skips these lines
                    // and goes to the catch below.
                    Interlocked.Increment(ref _asrCallCount);
                    Interlocked.Increment(ref _asrPreviewCallCount);
                    _totalAsrDuration += previewSw.Elapsed;

                    if (!string.IsNullOrWhiteSpace(result.Text))
                    {
                        var rawText = result.Text.Trim();
                        // Lighter than the segment path: no length rule on hallucination phrases
                        // and no repetition or ellipsis cleanup.
                        if (AsrOutputFilter.HallucinationPhrases.Contains(rawText))
                            continue;
                        if (IsWhisperSoundEffectOutput(rawText))
                            continue;
                        if (IsAudioTooLongForText(rawText, snapshot.Length))
                        {
                            _logger.LogDebug(
                                "Preview filtered: audio too long for text \"{Text}\" ({Duration:F1}s snapshot)",
                                rawText, snapshot.Length / 32000.0);
                            continue;
                        }

                        // The draft is deduplicated against accepted text for display, but
                        // _lastPreviewText keeps the undeduplicated text for BestAvailableText and
                        // draft confirmation.
                        var deduped = StripOverlapWithAccumulated(rawText);
                        _lastPreviewText = rawText;
                        await _overlayService.UpdateLiveTranscriptionAsync(AccumulatedText, deduped)
                            .ConfigureAwait(false);
                        ScheduleDraftConfirmation();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer catch ends the loop quietly. Other errors are logged,
                    // and the loop waits for the next tick.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Speculative preview ASR failed, skipping");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Cancels and awaits the preview task, then disposes its token source. Because the fields are
    /// cleared, calling it again does nothing.
    /// </summary>
    private async Task StopPreviewAsync()
    {
        if (_previewCts != null)
        {
            await _previewCts.CancelAsync();
            if (_previewTask != null)
            {
                try { await _previewTask; }
                catch (OperationCanceledException) { }
            }
            _previewCts.Dispose();
            _previewCts = null;
            _previewTask = null;
        }
    }

    /// <summary>
    /// Stops the preview, completes the channel and waits up to 1 s for the consumer, then clears
    /// all per-session text, counters and references. Settings such as vocabulary and language
    /// remain until the next StartAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopPreviewAsync();

        if (_channel != null)
        {
            // TryComplete does not throw when FlushAndCompleteAsync has already completed the
            // writer.
            _channel.Writer.TryComplete();

            if (_consumerTask != null)
            {
                try
                {
                    // A timeout only stops the wait; it does not cancel the consumer, which ends
                    // when the channel drains or the session token is cancelled.
                    await _consumerTask.WaitAsync(TimeSpan.FromSeconds(1));
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning("Streaming transcription consumer did not exit within 1s");
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        _channel = null;
        _consumerTask = null;
        _segmentTexts.Clear();
        _segmentLanguages.Clear();
        _totalEnqueuedCount = 0;
        _finalSegmentRef = null;
        _finalSegmentRawByteCount = 0;
        // Cancels any pending draft confirmation so it cannot write to the overlay after the
        // session is reset.
        _draftConfirmCts?.Cancel();
        _draftConfirmCts?.Dispose();
        _draftConfirmCts = null;
        _asrCallCount = 0;
        _asrFallbackCount = 0;
        _asrPreviewCallCount = 0;
        _totalAsrDuration = TimeSpan.Zero;
        _lastPreviewText = null;
    }
}
