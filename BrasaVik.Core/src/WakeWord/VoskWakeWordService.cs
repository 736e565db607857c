using System.Text.Json;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Events;
using Microsoft.Extensions.Logging;
using Vosk;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Listens on the microphone (<see cref="WakeWordAudioCapture"/>) with a recognizer restricted to the configured
/// phrases (wake, finish, cancel, stop, quick-confirm and voice commands, with the words of the app favourites and
/// the custom vocabulary) and raises <see cref="WakeWordDetected"/>.
/// While a dictation holds a pipeline subscription, the same audio is handed to it.
/// </summary>
public sealed class VoskWakeWordService : IWakeWordService, IWakeWordGrammarRecognizer
{
    /// <summary>
    /// The byte sizes assume 16-bit mono at 16 kHz, which is 32000 bytes per second. PreSpeechBytes
    /// is 48000 and DeadStreamBytes is 96000.
    /// </summary>
    private const int SampleRate = 16000;
    private const int PreSpeechBytes = SampleRate * 2 * 3 / 2; // 1.5 s
    /// <summary>
    /// RMS threshold on samples scaled to [-1, 1).
    /// </summary>
    private const float RmsGate = 0.004f;
    private const int DeadStreamBytes = SampleRate * 2 * 3; // 3 s of all-zero samples

    private readonly ILogger _logger;
    private readonly ISettingsService _settings;
    private readonly VoskModelManager _modelManager;
    private readonly ICommandMappingService? _commands;
    private readonly IAppFavoritesService? _favorites;
    private readonly ICustomVocabularyService? _vocabulary;
    private readonly IVadService? _vad;
    private readonly IMediaPlaybackMonitor? _media;
    private readonly IAudioDeviceChangeNotifier? _deviceChanges;
    private readonly IInjectionAbortService? _injectionAbort;
    private readonly DeadStreamDetector _deadStream = new(DeadStreamBytes);
    private int _deadRestarts;
    private DateTime _deadReopenedUtc;
    /// <summary>
    /// _recLock guards the recognizer and the grammar. _configLock serialises settings loads, and
    /// _ring is locked on itself.
    /// </summary>
    private readonly object _recLock = new();
    private readonly SemaphoreSlim _configLock = new(1, 1);
    private string? _grammar;
    /// <summary>
    /// Holds the last 1.5 s of audio so a dictation started by the wake phrase can begin with
    /// speech already heard.
    /// </summary>
    private readonly byte[] _ring = new byte[PreSpeechBytes];
    private int _ringPos;
    private bool _ringFull;
    private Model? _model;
    private VoskRecognizer? _recognizer;
    private WakeWordAudioCapture? _capture;
    private string? _deviceId;
    private WakeWordSettings _config = new();
    private IReadOnlyList<CommandMapping> _mappings = [];
    private IReadOnlyList<string> _paramWords = [];
    private IReadOnlyList<string> _vocabWords = [];
    private string? _quickPhrase;
    private DateTime? _quickDeadline;
    private Timer? _followUpTimer;
    private IPipelineAudioReceiver? _receiver;
    private bool _pausedForMedia;
    private DateTime _lastLoudUtc;
    private volatile bool _vadSpeech;

    public VoskWakeWordService(ILogger<VoskWakeWordService> logger, ISettingsService settings, VoskModelManager modelManager,
        ILoggerFactory loggerFactory, IAudioDeviceChangeNotifier? deviceChanges = null, IAudioPlaybackService? playback = null,
        CustomWakeWordModelManager? customModels = null, ICommandMappingService? commands = null, IAppFavoritesService? favorites = null,
        ICustomVocabularyService? vocabulary = null, IBalloonNotificationService? balloons = null, ISoundEffectService? sounds = null,
        IVadService? vad = null, IAudioInputVolumeService? inputVolume = null, IMediaPlaybackMonitor? media = null,
        IAudioDeviceEnumerator? devices = null, IEventAggregator? events = null, IDiagnosticTimeline? timeline = null,
        IInjectionAbortService? injectionAbort = null, MicrophoneReadinessChecker? readiness = null)
    {
        _logger = logger;
        _settings = settings;
        _modelManager = modelManager;
        _commands = commands;
        _favorites = favorites;
        _vocabulary = vocabulary;
        _vad = vad;
        _media = media;
        _deviceChanges = deviceChanges;
        _injectionAbort = injectionAbort;
        ModelStatus = modelManager.IsModelDownloaded() ? WakeWordModelStatus.Ready : WakeWordModelStatus.NotDownloaded;
        if (_vad != null) _vad.StateChanged += OnVadStateChanged;
        if (_media != null) _media.PlaybackChanged += OnPlaybackChanged;
        if (_deviceChanges != null) _deviceChanges.DevicesChanged += OnDevicesChanged;
        if (_commands != null) _commands.MappingsChanged += OnMappingsChanged;
        // Favourites and vocabulary changes share the mappings handler, because all three feed the
        // grammar. Dispose unsubscribes each.
        if (_favorites != null) _favorites.FavoritesChanged += OnMappingsChanged;
        if (_vocabulary != null) _vocabulary.VocabularyChanged += OnMappingsChanged;
    }

    public WakeWordState State { get; private set; } = WakeWordState.Stopped;
    public string? LastError { get; private set; }
    public WakeWordModelStatus ModelStatus { get; private set; }
    public DateTime? FollowUpDeadlineUtc { get; private set; }
    public bool HasActivePipelineSubscription => _receiver != null;
    public bool IsStreamOpen => _capture != null;
    public DateTime? LastSpeechDecodeUtc { get; private set; }
    public bool ActiveSubscriptionSeededPreSpeech { get; private set; }

    public event EventHandler<WakeWordDetectedEventArgs>? WakeWordDetected;
    public event EventHandler? WakeWordVerificationFailed;
    public event EventHandler? VoiceCommandsSettingDisabled;
    public event EventHandler? FollowUpWindowClosed;

    private CaptureDecision Decide(CaptureOperation op) =>
        CaptureOwnership.Decide(new CaptureContext(State, false, _receiver != null, _recognizer != null, _capture != null), op);

    public async Task StartAsync(string? audioDeviceId = null, CancellationToken cancellationToken = default)
    {
        // CaptureOwnership decides whether the operation runs. The state is in flight during the
        // call and settled after it.
        if (Decide(CaptureOperation.Start) != CaptureDecision.Proceed) return;
        State = CaptureOwnership.InFlightState(CaptureOperation.Start);
        try
        {
            if (!_modelManager.IsModelDownloaded())
            {
                ModelStatus = WakeWordModelStatus.NotDownloaded;
                throw new InvalidOperationException("Wake word model is not downloaded");
            }
            // A negative level turns Vosk's own logging off.
            Vosk.Vosk.SetLogLevel(-1);
            // The model is loaded once and kept across stop and start. Only Dispose releases it.
            _model ??= new Model(_modelManager.ModelPath);
            ModelStatus = WakeWordModelStatus.Ready;
            // A null device keeps the last one chosen.
            _deviceId = audioDeviceId ?? _deviceId;
            // Config is loaded before the capture opens, so a recognizer exists when the first
            // audio arrives.
            await LoadConfigAsync().ConfigureAwait(false);
            await OpenCaptureAsync(cancellationToken).ConfigureAwait(false);
            LastError = null;
            State = CaptureOwnership.SettledState(CaptureOperation.Start);
            _logger.LogInformation("Wake word listening for '{Wake}'", _config.WakeKeyword);
        }
        catch (Exception ex)
        {
            // A start failure is not thrown. It leaves LastError set, the capture closed and the
            // state Stopped.
            LastError = ex.Message;
            _logger.LogWarning(ex, "Wake word start failed");
            await CloseCaptureAsync().ConfigureAwait(false);
            State = WakeWordState.Stopped;
        }
    }

    public async Task StopAsync()
    {
        if (Decide(CaptureOperation.Stop) != CaptureDecision.Proceed) return;
        State = CaptureOwnership.InFlightState(CaptureOperation.Stop);
        // The dictation receiver is ended before the capture closes, so it gets EndSubscription
        // rather than silently stopping.
        EndPipelineSubscription();
        await CloseCaptureAsync().ConfigureAwait(false);
        lock (_recLock)
        {
            _recognizer?.Dispose();
            _recognizer = null;
        }
        State = CaptureOwnership.SettledState(CaptureOperation.Stop);
    }

    public async Task PauseAsync()
    {
        if (Decide(CaptureOperation.Pause) != CaptureDecision.Proceed) return;
        State = CaptureOwnership.InFlightState(CaptureOperation.Pause);
        // Pause releases only the microphone. The recognizer and model stay, so Resume needs no
        // rebuild.
        await CloseCaptureAsync().ConfigureAwait(false);
        State = CaptureOwnership.SettledState(CaptureOperation.Pause);
    }

    public async Task ResumeAsync()
    {
        if (Decide(CaptureOperation.Resume) != CaptureDecision.Proceed) return;
        State = CaptureOwnership.InFlightState(CaptureOperation.Resume);
        try
        {
            await OpenCaptureAsync(CancellationToken.None).ConfigureAwait(false);
            State = CaptureOwnership.SettledState(CaptureOperation.Resume);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            _logger.LogWarning(ex, "Wake word resume failed");
            // A failed resume stays Paused, with the error in LastError.
            State = WakeWordState.Paused;
        }
    }

    public async Task RestartAsync(string? audioDeviceId = null, CancellationToken cancellationToken = default)
    {
        await StopAsync().ConfigureAwait(false);
        await StartAsync(audioDeviceId, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyInputDeviceAsync(string deviceId)
    {
        _deviceId = deviceId;
        // With no open capture, the device is only remembered for the next open.
        if (_capture == null) return;
        await CloseCaptureAsync().ConfigureAwait(false);
        await OpenCaptureAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// The callback runs with the microphone released. The capture reopens afterwards only if it
    /// was open before, even when the callback throws.
    /// </summary>
    public async Task<bool> TryRunWithCaptureClosedAsync(Func<bool> whileClosed)
    {
        bool wasOpen = _capture != null;
        await CloseCaptureAsync().ConfigureAwait(false);
        try
        {
            return whileClosed();
        }
        finally
        {
            if (wasOpen) await OpenCaptureAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task OpenCaptureAsync(CancellationToken ct)
    {
        var capture = new WakeWordAudioCapture(_logger);
        // The handler keeps this capture, so dead-stream checks use its device key even after
        // _capture changes.
        capture.AudioDataAvailable += (_, pcm) => { FeedAudio(pcm); WatchForDeadStream(capture, pcm.Span); };
        await capture.StartAsync(_deviceId ?? "", ct).ConfigureAwait(false);
        // _capture is set only after the capture has started, so a failed start leaves it null.
        _capture = capture;
    }

    /// <summary>
    /// A stream that delivered real audio and then only zero samples is reopened once; if it is still dead
    /// after that, the detector is disarmed until real audio returns, so a dead device does not restart-loop.
    /// The first second after a reopen is not counted as real audio: an opening stream may start with a click.
    /// </summary>
    private void WatchForDeadStream(WakeWordAudioCapture capture, ReadOnlySpan<byte> pcm)
    {
        bool live = pcm.ContainsAnyExcept((byte)0);
        // Only live audio more than 1 s after a reopen clears the restart count.
        if (live && DateTime.UtcNow - _deadReopenedUtc > TimeSpan.FromSeconds(1)) _deadRestarts = 0;
        if (!_deadStream.Add(pcm.Length, live ? 1 : 0, capture.ResolvedDeviceKey)) return;
        // The first dead detection reopens the stream. A second one before real audio returns
        // disarms the detector.
        if (_deadRestarts++ > 0)
        {
            _deadStream.Disarm();
            _logger.LogWarning("Wake word microphone still delivers only silence after reopening; waiting for real audio");
            return;
        }
        _deadStream.Reset();
        _deadReopenedUtc = DateTime.UtcNow;
        _logger.LogWarning("Wake word microphone stream is dead (all-zero audio); reopening it");
        // The reopen runs off the audio callback, because it stops and disposes the very capture
        // that raised it.
        _ = Task.Run(async () =>
        {
            try { await ApplyInputDeviceAsync(_deviceId ?? "").ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Wake word could not reopen the dead microphone stream"); }
        });
    }

    private async Task CloseCaptureAsync()
    {
        // The exchange lets concurrent closes stop and dispose a capture only once.
        var capture = Interlocked.Exchange(ref _capture, null);
        if (capture == null) return;
        await capture.StopAsync().ConfigureAwait(false);
        capture.Dispose();
    }

    /// <summary>
    /// Changes only the in-memory config. The next LoadConfigAsync replaces _config from saved
    /// settings.
    /// </summary>
    public async Task UpdateConfigAsync(string wakeKeyword, string finishKeyword, float sensitivity)
    {
        _config.WakeKeyword = wakeKeyword;
        _config.FinishKeyword = finishKeyword;
        _config.Sensitivity = sensitivity;
        await Task.Run(RebuildRecognizer).ConfigureAwait(false);
    }

    public Task RefreshAsync() => LoadConfigAsync();

    // One load at a time: a load that read the lists before a change must not build its recognizer after the
    // load that change started, or the grammar would lack the change.
    private async Task LoadConfigAsync()
    {
        await _configLock.WaitAsync().ConfigureAwait(false);
        try { await LoadConfigCoreAsync().ConfigureAwait(false); }
        finally { _configLock.Release(); }
    }

    private async Task LoadConfigCoreAsync()
    {
        _config = (await _settings.LoadAsync().ConfigureAwait(false)).WakeWord;
        var enabled = _config.VoiceCommandsEnabled && _commands != null
            ? (await _commands.GetMappingsAsync().ConfigureAwait(false)).Where(m => m.IsEnabled).ToList()
            : [];
        // Parameterised phrases ("volume {level}") and "open app" phrases whose app is chosen by name (their
        // parameters name the "auto" app, as the mapping service sorts them) enter the grammar as single words:
        // their literal words and the number words a spoken value is made of; the mapping service resolves what
        // was heard, an app name against the favourites.
        var parameterized = enabled.Where(m => m.IsParameterized || m.ActionParamsJson.Contains("\"auto\"", StringComparison.OrdinalIgnoreCase)).ToList();
        // The remaining mappings are matched as whole phrases.
        _mappings = enabled.Except(parameterized).ToList();
        _paramWords = parameterized.Count == 0 ? [] :
            [.. new ParameterizedCommandResolver().GetLiteralWords(parameterized).Concat(SpokenValueNormalizer.GetConversionWords()).Select(Norm)];
        // The words of the favourites' names and aliases and the custom vocabulary are in the grammar as single words.
        var words = new List<string>();
        if (_favorites != null) words.AddRange(await _favorites.GetGrammarWordsAsync().ConfigureAwait(false));
        if (_vocabulary != null) words.AddRange(await _vocabulary.GetGrammarWordsAsync().ConfigureAwait(false));
        _vocabWords = [.. words.Select(Norm)];
        RebuildRecognizer();
    }

    private void OnMappingsChanged(object? sender, EventArgs e) => _ = RefreshAsync();

    /// <summary>
    /// Lower-cases and drops , . ! ? and extra spaces: "Hey, Computer!" → "hey computer".
    /// </summary>
    private static string Norm(string? phrase) =>
        string.Join(' ', (phrase ?? "").ToLowerInvariant().Split([' ', ',', '.', '!', '?'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Order matters. OnResult keeps the longest match, and among equal lengths the first one
    /// listed, so wake beats finish and both beat commands.
    /// </summary>
    private IEnumerable<(string Phrase, WakeWordTriggerType Trigger, CommandMapping? Mapping)> Phrases()
    {
        yield return (Norm(_config.WakeKeyword), WakeWordTriggerType.Wake, null);
        yield return (Norm(_config.FinishKeyword), WakeWordTriggerType.Finish, null);
        yield return (Norm(_config.CancelKeyword), WakeWordTriggerType.Cancel, null);
        yield return (Norm(_config.GetEffectiveStopKeyword()), WakeWordTriggerType.StopCutoff, null);
        if (_quickPhrase != null) yield return (Norm(_quickPhrase), WakeWordTriggerType.QuickConfirm, null);
        foreach (var m in _mappings) yield return (Norm(m.SpokenPhrase), WakeWordTriggerType.Command, m);
    }

    private void RebuildRecognizer()
    {
        if (_model == null) return;
        // "[unk]" lets speech outside the list decode as unknown rather than as the nearest
        // phrase. Empty phrases and duplicates are dropped.
        var grammar = JsonSerializer.Serialize(Phrases().Select(p => p.Phrase).Concat(_paramWords).Concat(_vocabWords).Where(p => p.Length > 0).Distinct().Append("[unk]"));
        lock (_recLock)
        {
            // An unchanged grammar keeps its recognizer, and what it has adapted to of the microphone; it only
            // starts a new utterance.
            if (_recognizer != null && grammar == _grammar)
            {
                _recognizer.Reset();
                return;
            }
        }
        _logger.LogDebug("Wake word grammar: {Grammar}", grammar);
        // The new recognizer is built outside the lock, so audio keeps flowing to the old one
        // until the swap.
        var recognizer = new VoskRecognizer(_model, SampleRate, grammar);
        // Word timings are needed for EstimatedPhraseDurationMs.
        recognizer.SetWords(true);
        lock (_recLock)
        {
            _recognizer?.Dispose();
            _recognizer = recognizer;
            _grammar = grammar;
        }
    }

    public void FeedAudio(ReadOnlyMemory<byte> pcmData)
    {
        var span = pcmData.Span;
        // The dictation receiver and the pre-speech ring get every frame, in every state and
        // before the speech gate.
        _receiver?.ReceiveAudio(span);
        AddToRing(span);
        if (State != WakeWordState.Listening) return;
        // Speech gate (Silero VAD when given, else RMS energy): the recognizer gets audio while speech is on,
        // and for two seconds after, so phrase tails and the silence that ends them still arrive.
        if (_vad != null) _vad.ProcessAudioFrame(Floats(span));
        if (_vad != null ? _vadSpeech : Rms(span) >= RmsGate) _lastLoudUtc = DateTime.UtcNow;
        if (DateTime.UtcNow - _lastLoudUtc > TimeSpan.FromSeconds(2)) return;
        string? result = null;
        lock (_recLock)
        {
            if (_recognizer == null) return;
            // AcceptWaveform takes a byte array, so the frame is copied.
            var bytes = span.ToArray();
            // Only completed utterances are handled; partial results are ignored.
            if (_recognizer.AcceptWaveform(bytes, bytes.Length)) result = _recognizer.Result();
        }
        if (result != null) OnResult(result);
    }

    private void OnVadStateChanged(object? sender, VadStateChangedEventArgs e)
    {
        _vadSpeech = e.IsSpeechDetected;
        // Any VAD change counts as loud, so the end of speech still starts the two-second tail.
        _lastLoudUtc = DateTime.UtcNow;
    }

    private static float[] Floats(ReadOnlySpan<byte> pcm)
    {
        var f = new float[pcm.Length / 2];
        // Little-endian signed 16-bit samples: bytes 0x00 0x80 → -32768 → -1.0.
        for (int i = 0; i < f.Length; i++) f[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;
        return f;
    }

    private static float Rms(ReadOnlySpan<byte> pcm)
    {
        double sum = 0;
        int n = pcm.Length / 2;
        for (int i = 0; i < n; i++)
        {
            double s = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768.0;
            sum += s * s;
        }
        return n == 0 ? 0 : (float)Math.Sqrt(sum / n);
    }

    private void AddToRing(ReadOnlySpan<byte> pcm)
    {
        lock (_ring)
        {
            // A frame longer than the ring keeps only its last 48000 bytes.
            foreach (var b in pcm.Length > _ring.Length ? pcm[^_ring.Length..] : pcm)
            {
                _ring[_ringPos++] = b;
                if (_ringPos == _ring.Length) { _ringPos = 0; _ringFull = true; }
            }
        }
    }

    private void OnResult(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var text = Norm(doc.RootElement.GetProperty("text").GetString());
        if (text.Length == 0) return;
        LastSpeechDecodeUtc = DateTime.UtcNow;
        // Span from the first word's start to the last word's end: 1.20 s to 2.05 s → 850 ms.
        int? durationMs = doc.RootElement.TryGetProperty("result", out var words) && words.GetArrayLength() > 0
            ? (int)((words[words.GetArrayLength() - 1].GetProperty("end").GetDouble() - words[0].GetProperty("start").GetDouble()) * 1000)
            : null;
        // An expired quick-confirm window is closed on the next result; a null deadline never
        // compares as expired.
        if (_quickDeadline < DateTime.UtcNow) CloseQuickConfirmWindow();
        // Phrases match whole words inside the padded text. With "open" and "open mail" both
        // configured, "open mail now" hits "open mail".
        var hit = Phrases().Where(p => p.Phrase.Length > 0 && $" {text} ".Contains($" {p.Phrase} ")).OrderByDescending(p => p.Phrase.Length).FirstOrDefault();
        ResolvedMapping? resolved = null;
        // Parameterised commands are tried only when no fixed phrase matched. The whole heard text
        // then becomes the command.
        if (hit.Phrase == null && _paramWords.Count > 0 && _commands!.HasParameterizedPrefix(text) && _commands.ResolveCommand(text) is { } r)
        {
            hit = (text, WakeWordTriggerType.Command, null);
            resolved = r;
        }
        if (hit.Phrase == null)
        {
            // No match while the follow-up window is open with voice commands off raises this
            // event instead of a near miss.
            if (FollowUpDeadlineUtc != null && !_config.VoiceCommandsEnabled) VoiceCommandsSettingDisabled?.Invoke(this, EventArgs.Empty);
            // Part of the wake phrase without the whole of it: a near miss the UI may report.
            else if (Norm(_config.WakeKeyword).Split(' ').Any(w => $" {text} ".Contains($" {w} "))) WakeWordVerificationFailed?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (hit.Trigger == WakeWordTriggerType.Command && _injectionAbort?.IsInjecting == true)
        {
            // A command heard while text is being typed is not run; it is reported as refused.
            _logger.LogInformation("Command phrase '{Phrase}' heard during an injection; refused", hit.Phrase);
            Raise(new WakeWordDetectedEventArgs { TriggerType = WakeWordTriggerType.InjectionStopped, Keyword = hit.Phrase, CommandText = hit.Phrase });
            return;
        }
        // A quick-confirm phrase is accepted once. A command also ends the follow-up window.
        if (hit.Trigger == WakeWordTriggerType.QuickConfirm) CloseQuickConfirmWindow();
        if (hit.Trigger == WakeWordTriggerType.Command) CloseFollowUpCommandWindow();
        _logger.LogInformation("Wake word heard '{Phrase}' ({Trigger})", hit.Phrase, hit.Trigger);
        var args = new WakeWordDetectedEventArgs
        {
            TriggerType = hit.Trigger,
            Keyword = hit.Phrase,
            CommandText = hit.Trigger is WakeWordTriggerType.Command or WakeWordTriggerType.QuickConfirm ? hit.Phrase : null,
            CommandName = hit.Mapping?.SpokenPhrase,
            MappedOutput = hit.Mapping is { } m ? new ResolvedMapping(m.ActionType, m.ActionParamsJson) : resolved,
            EstimatedPhraseDurationMs = durationMs ?? 0,
        };
        Raise(args);
    }

    // Raised off the audio thread so handlers may stop or pause the capture.
    private void Raise(WakeWordDetectedEventArgs args) => _ = Task.Run(() => WakeWordDetected?.Invoke(this, args));

    /// <summary>
    /// Uses a throwaway recognizer, so the live one and its state are untouched. Returns null until
    /// a start has loaded the model.
    /// </summary>
    public string? RecognizeWithGrammar(byte[] pcmAudio, int offset, int count, string grammar)
    {
        if (_model == null) return null;
        using var recognizer = new VoskRecognizer(_model, SampleRate, grammar);
        recognizer.AcceptWaveform(pcmAudio[offset..(offset + count)], count);
        return JsonDocument.Parse(recognizer.FinalResult()).RootElement.GetProperty("text").GetString();
    }

    public VoskModelManager? GetModelManager() => _modelManager;

    /// <summary>
    /// The recognizer is rebuilt so the phrase is in the grammar. The deadline is enforced in
    /// OnResult.
    /// </summary>
    public void OpenQuickConfirmWindow(string phrase, TimeSpan duration)
    {
        _quickPhrase = phrase;
        _quickDeadline = DateTime.UtcNow + duration;
        RebuildRecognizer();
    }

    public void CloseQuickConfirmWindow()
    {
        if (_quickPhrase == null) return;
        _quickPhrase = null;
        _quickDeadline = null;
        RebuildRecognizer();
    }

    public void OpenFollowUpCommandWindow(TimeSpan duration)
    {
        FollowUpDeadlineUtc = DateTime.UtcNow + duration;
        _followUpTimer?.Dispose();
        // A new window replaces any running timer, so only the latest duration closes it.
        _followUpTimer = new Timer(_ => CloseFollowUpCommandWindow(), null, duration, Timeout.InfiniteTimeSpan);
    }

    public void CloseFollowUpCommandWindow()
    {
        _followUpTimer?.Dispose();
        _followUpTimer = null;
        // FollowUpWindowClosed fires only when a window was actually open, so repeated closes
        // raise it once.
        if (FollowUpDeadlineUtc == null) return;
        FollowUpDeadlineUtc = null;
        FollowUpWindowClosed?.Invoke(this, EventArgs.Empty);
    }

    public void BeginPipelineSubscription(IPipelineAudioReceiver receiver, bool seedPreSpeech = true)
    {
        if (seedPreSpeech)
        {
            lock (_ring)
            {
                // Once the ring has wrapped, the oldest byte is at _ringPos, so the copy runs from
                // there to the end and then from the start. Seeding happens before _receiver is
                // set, so seeded audio precedes live frames.
                receiver.SeedAudio(_ringFull ? [.. _ring[_ringPos..], .. _ring[.._ringPos]] : _ring[.._ringPos]);
            }
        }
        ActiveSubscriptionSeededPreSpeech = seedPreSpeech;
        _receiver = receiver;
    }

    public void EndPipelineSubscription() => Interlocked.Exchange(ref _receiver, null)?.EndSubscription();

    /// <summary>
    /// Polls every 20 ms for the current subscription to end. On timeout it returns false and
    /// leaves that subscription in place.
    /// </summary>
    public async Task<bool> TryBeginPipelineSubscriptionAsync(IPipelineAudioReceiver receiver, bool seedPreSpeech, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (_receiver != null && DateTime.UtcNow < deadline) await Task.Delay(20).ConfigureAwait(false);
        if (_receiver != null) return false;
        BeginPipelineSubscription(receiver, seedPreSpeech);
        return true;
    }

    public async Task DownloadModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        ModelStatus = WakeWordModelStatus.Downloading;
        try
        {
            await _modelManager.DownloadAsync(progress, cancellationToken).ConfigureAwait(false);
            ModelStatus = WakeWordModelStatus.Ready;
        }
        catch (Exception ex)
        {
            ModelStatus = WakeWordModelStatus.Error;
            LastError = ex.Message;
            // Status and LastError record the failure, and the exception still reaches the caller.
            throw;
        }
    }

    public bool IsModelDownloaded() => _modelManager.IsModelDownloaded();

    private async void OnPlaybackChanged(object? sender, MediaPlaybackChangedEventArgs e)
    {
        if (!_config.PauseOnMusicPlayback) return;
        // Only a pause made here is undone when playback stops. A capture paused for another
        // reason is not resumed.
        if (_media!.IsPlaying && State == WakeWordState.Listening)
        {
            _pausedForMedia = true;
            await PauseAsync();
        }
        else if (!_media.IsPlaying && _pausedForMedia)
        {
            _pausedForMedia = false;
            await ResumeAsync();
        }
    }

    private async void OnDevicesChanged(object? sender, EventArgs e)
    {
        try
        {
            // The device is reopened only while listening. A paused or stopped service picks up
            // the device on its next open.
            if (State == WakeWordState.Listening) await ApplyInputDeviceAsync(_deviceId ?? "");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Wake word could not reopen the microphone after a device change");
        }
    }

    public void Dispose()
    {
        // Handlers are detached first so no event can reopen the capture during teardown.
        // Recognizers are created from the model, so the model is disposed last.
        if (_vad != null) _vad.StateChanged -= OnVadStateChanged;
        if (_media != null) _media.PlaybackChanged -= OnPlaybackChanged;
        if (_deviceChanges != null) _deviceChanges.DevicesChanged -= OnDevicesChanged;
        if (_commands != null) _commands.MappingsChanged -= OnMappingsChanged;
        if (_favorites != null) _favorites.FavoritesChanged -= OnMappingsChanged;
        if (_vocabulary != null) _vocabulary.VocabularyChanged -= OnMappingsChanged;
        _followUpTimer?.Dispose();
        CloseCaptureAsync().GetAwaiter().GetResult();
        lock (_recLock)
        {
            _recognizer?.Dispose();
            _recognizer = null;
        }
        _model?.Dispose();
    }
}
