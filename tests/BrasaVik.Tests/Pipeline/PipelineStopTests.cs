using System.Net;
using System.Reflection;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Diagnostics;
using BrasaVik.Core.History;
using BrasaVik.Core.Pipeline;
using Microsoft.Extensions.Logging.Abstractions;
using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Tests.Pipeline;

/// <summary>
/// Interface double: records calls, answers from On[methodName], otherwise returns defaults
/// (completed tasks, default results).
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Keys are CLR member names, so property getters and event subscriptions appear as "get_X" and
    /// "add_X".
    /// </summary>
    public readonly Dictionary<string, Func<object?[], object?>> On = new();
    public readonly List<(string Name, object?[] Args)> Calls = new();

    public static (T Obj, Fake<T> Fake) New()
    {
        // DispatchProxy.Create returns the proxy itself, which is a Fake<T>; the cast through
        // object reaches the recorder behind the interface.
        var obj = Create<T, Fake<T>>();
        return (obj, (Fake<T>)(object)obj);
    }

    /// <summary>
    /// Reads take the same lock as the write in Invoke, since calls can arrive on other threads.
    /// </summary>
    public int Count(string name) { lock (Calls) return Calls.Count(c => c.Name == name); }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Parameterless methods can arrive with null args; an empty array keeps recorded entries
        // and answer delegates uniform.
        args ??= Array.Empty<object?>();
        lock (Calls) Calls.Add((method!.Name, args));
        if (On.TryGetValue(method.Name, out var answer)) return answer(args);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        // Task<T> gets a completed Task.FromResult built by reflection, carrying default(T): zero
        // for value types, null otherwise.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                .Invoke(null, new[] { inner.IsValueType ? Activator.CreateInstance(inner) : null });
        }
        // System.Void counts as a value type but cannot be instantiated, hence its exclusion.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>
/// Each test gets a fresh pipeline over fakes, a real SQLite history in a temp file and a temp
/// recordings directory, all removed in Dispose.
/// </summary>
public sealed class PipelineStopTests : IDisposable
{
    private readonly AppSettings _settings = new();
    private readonly (IAudioCaptureService Obj, Fake<IAudioCaptureService> Fake) _capture = Fake<IAudioCaptureService>.New();
    private readonly (IAsrServiceFactory Obj, Fake<IAsrServiceFactory> Fake) _factory = Fake<IAsrServiceFactory>.New();
    private readonly (IAsrService Obj, Fake<IAsrService> Fake) _localAsr = Fake<IAsrService>.New();
    private readonly (ILlmRefinementService Obj, Fake<ILlmRefinementService> Fake) _llm = Fake<ILlmRefinementService>.New();
    private readonly (ITextInjectionService Obj, Fake<ITextInjectionService> Fake) _inject = Fake<ITextInjectionService>.New();
    private readonly (IOverlayService Obj, Fake<IOverlayService> Fake) _overlay = Fake<IOverlayService>.New();
    private readonly (ISettingsService Obj, Fake<ISettingsService> Fake) _settingsService = Fake<ISettingsService>.New();
    private readonly (ITrialUsageService Obj, Fake<ITrialUsageService> Fake) _trial = Fake<ITrialUsageService>.New();
    private readonly (IContextHarvester Obj, Fake<IContextHarvester> Fake) _harvester = Fake<IContextHarvester>.New();
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"brasavik-pipeline-{Guid.NewGuid():N}.db");
    private readonly TransactionHistoryService _history;
    private readonly string _recordings = Path.Combine(Path.GetTempPath(), $"brasavik-rec-{Guid.NewGuid():N}");
    private EventHandler<AudioDataEventArgs>? _audioHandler;
    private readonly PipelineOrchestrator _pipeline;
    private readonly List<string> _blocked = new();
    private readonly List<TransactionRecord> _completed = new();
    private readonly DictationDiagnosticSession _diag;

    public PipelineStopTests()
    {
        _settings.AiRefinementEnabled = true;
        _settings.SoundEffectsEnabled = false;
        // LoadAsync always returns this same instance, so a test that edits _settings after
        // construction changes what the next run reads.
        _settingsService.Fake.On["LoadAsync"] = _ => Task.FromResult(_settings);
        // Keeping the subscribed handler lets RecordOneSecondAsync push frames as if the device
        // produced them.
        _capture.Fake.On["add_AudioDataAvailable"] = a => { _audioHandler = (EventHandler<AudioDataEventArgs>)a[0]!; return null; };
        _factory.Fake.On["GetServiceAsync"] = _ => Task.FromResult(_localAsr.Obj);
        // The fallback is the same fake as the primary engine, so fallback tests count its
        // TranscribeAsync calls.
        _factory.Fake.On["GetLocalFallbackServiceAsync"] = _ => Task.FromResult(_localAsr.Obj);
        _localAsr.Fake.On["TranscribeAsync"] = _ => Task.FromResult(new TranscriptionResult("hello world", "en", TimeSpan.FromSeconds(1)));
        _llm.Fake.On["RefineAsync"] = a => Task.FromResult(new RefinementResult("Hello, world.", TimeSpan.FromMilliseconds(5)));
        _inject.Fake.On["InjectTextAsync"] = _ => Task.FromResult(true);
        var (resolver, paths) = Fake<IStoragePathResolver>.New();
        paths.On["ResolveRecordingPath"] = a => Path.Combine(_recordings, (string)a[0]!);
        paths.On["get_AppDataDirectory"] = _ => _recordings;
        _diag = new DictationDiagnosticSession(resolver, NullLogger<DictationDiagnosticSession>.Instance);
        var saver = new BrasaVik.Core.Audio.AudioRecordingSaver(resolver, NullLogger<BrasaVik.Core.Audio.AudioRecordingSaver>.Instance);
        _history = new TransactionHistoryService(NullLogger<TransactionHistoryService>.Instance, null, null, new SqliteHistoryRepository(_db));
        _pipeline = new PipelineOrchestrator(_capture.Obj, _factory.Obj, _llm.Obj, _inject.Obj, _overlay.Obj, _settingsService.Obj,
            NullLogger<PipelineOrchestrator>.Instance, NullLoggerFactory.Instance, new PipelineDebugCapture(NullLogger<PipelineDebugCapture>.Instance),
            recordingSaver: saver, trialUsageService: _trial.Obj, historyService: _history, diagTimeline: _diag, contextHarvester: _harvester.Obj);
        // Subscribed before any run so every transaction reaches the SQLite history.
        _history.SubscribeTo(_pipeline);
        _pipeline.TierGateBlocked += (_, reason) => _blocked.Add(reason);
        _pipeline.TransactionCompleted += (_, e) => _completed.Add(e.Record);
    }

    public void Dispose()
    {
        _pipeline.Dispose();
        // Pooled connections keep the database file open; clearing them first lets the file and
        // its WAL and SHM side files be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var f in new[] { _db, _db + "-wal", _db + "-shm" }) File.Delete(f);
        if (Directory.Exists(_recordings)) Directory.Delete(_recordings, true);
    }

    /// <summary>
    /// Feeds ten 100 ms frames of a 440 Hz tone: 3200 bytes each is 1600 16-bit samples at 16 kHz,
    /// 1 s in total.
    /// </summary>
    private async Task RecordOneSecondAsync()
    {
        await _pipeline.StartRecordingAsync();
        Assert.Equal(PipelineState.Listening, _pipeline.CurrentState);
        var pcm = new byte[3200];
        for (int frame = 0; frame < 10; frame++)
        {
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                // The sample index runs across frames (frame * 1600 + i), so the tone has no phase
                // jump at frame edges.
                short s = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * 1600 + i) / 16000.0));
                // Little-endian 16-bit PCM: low byte first.
                pcm[2 * i] = (byte)s;
                pcm[2 * i + 1] = (byte)(s >> 8);
            }
            // The buffer is rewritten for the next frame, so each event gets its own copy.
            _audioHandler!(this, new AudioDataEventArgs { PcmData = pcm.ToArray(), Timestamp = TimeSpan.FromMilliseconds(frame * 100) });
        }
    }

    /// <summary>A cloud ASR whose server answers 503.</summary>
    private CloudAsrService FailingCloud(HttpStatusCode status = HttpStatusCode.ServiceUnavailable, string body = "{}") =>
        new(new AsrProviderSettings { ApiBaseUrl = "http://127.0.0.1:9" }, "key",
            NullLogger<CloudAsrService>.Instance, new HttpClient(new StatusHandler(status, body)));

    /// <summary>
    /// Answers every request with the given status and body, so the base URL is never contacted.
    /// </summary>
    private sealed class StatusHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    [Fact]
    public async Task Dictation_is_transcribed_refined_injected_and_recorded()
    {
        await RecordOneSecondAsync();

        string text = await _pipeline.StopRecordingAndProcessAsync();

        Assert.Equal("Hello, world.", text);
        Assert.Equal("Hello, world.", _inject.Fake.Calls.Single(c => c.Name == "InjectTextAsync").Args[0]);
        var record = Assert.Single(_completed);
        Assert.Equal("hello world", record.RawTranscription);
        Assert.Equal(1, record.Metadata.LlmCallCount);
        Assert.Equal(PipelineState.Idle, _pipeline.CurrentState);
    }

    [Fact]
    public async Task Self_test_suppressing_injection_types_nothing_but_captures_the_transcription()
    {
        Assert.True(_diag.TryArm("test", _pipeline, null));
        _diag.SetSuppressInjection(true);
        _diag.BeginExpectTranscription();

        Assert.Equal("Hello, world.", await RunAsync());

        Assert.Equal(0, _inject.Fake.Count("InjectTextAsync"));
        Assert.Equal(0, _overlay.Fake.Count("ShowCopyableResultAsync"));
        Assert.Equal("hello world", _diag.EndExpectTranscription());
        _diag.Disarm("completed");
    }

    [Fact]
    public async Task Failing_cloud_engine_falls_back_to_the_local_engine_for_paid_tiers()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "pro", TierSource = "subscription" };
        var cloud = FailingCloud();
        _factory.Fake.On["GetServiceAsync"] = _ => Task.FromResult<IAsrService>(cloud);

        string text = await RunAsync();

        Assert.Equal("Hello, world.", text);
        Assert.Equal(1, _localAsr.Fake.Count("TranscribeAsync"));
        Assert.Single(_completed);
        // History is written asynchronously after the transaction event; this polls up to 100 × 20
        // ms = 2 s for the completed status.
        for (int i = 0; i < 100 && (await _history.GetRecentAsync(5)).Single().Status != TransactionStatus.Completed; i++) await Task.Delay(20);
        var stored = Assert.Single(await _history.GetRecentAsync(5));
        Assert.Equal((TransactionStatus.Completed, "Hello, world."), (stored.Status, stored.FinalContent));
    }

    [Fact]
    public async Task Free_tier_gets_no_local_fallback_and_the_upload_is_kept_for_retry()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "free", TierSource = "free" };
        var cloud = FailingCloud();
        _factory.Fake.On["GetServiceAsync"] = _ => Task.FromResult<IAsrService>(cloud);
        await RecordOneSecondAsync();

        // With no local fallback the upload failure propagates out of the stop call.
        await Assert.ThrowsAnyAsync<Exception>(() => _pipeline.StopRecordingAndProcessAsync());

        Assert.Equal(0, _localAsr.Fake.Count("TranscribeAsync"));
        Assert.Equal(0, _inject.Fake.Count("InjectTextAsync"));
        var failed = Assert.Single(await _history.GetByStatusAsync(TransactionStatus.FailedUpload));
        Assert.Equal("client_network", failed.Metadata.LastErrorCode);
        // The failed upload keeps its audio, stored relative to the recordings directory, for a
        // later retry.
        Assert.True(File.Exists(Path.Combine(_recordings, failed.Metadata.AudioFilePath!)));
        Assert.Empty(_completed);
    }

    [Fact]
    public async Task Exhausted_trial_refuses_the_dictation_before_anything_is_transcribed()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "pro", TierSource = "trial" };
        // The gate refuses at start, so capture never begins and the stop call has nothing to
        // process.
        _trial.Fake.On["CheckGateAsync"] = _ => Task.FromResult(TrialUsageGateResult.TrialExhausted);

        await _pipeline.StartRecordingAsync();
        string text = await _pipeline.StopRecordingAndProcessAsync();

        Assert.Equal(string.Empty, text);
        Assert.Contains("trial has ended", Assert.Single(_blocked));
        Assert.Equal(0, _capture.Fake.Count("StartCaptureAsync"));
        Assert.Equal(0, _localAsr.Fake.Count("TranscribeAsync"));
        Assert.Equal(PipelineState.Idle, _pipeline.CurrentState);
    }

    [Fact]
    public async Task A_refused_command_start_leaves_the_next_dictation_a_normal_one()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "pro", TierSource = "trial" };
        _trial.Fake.On["CheckGateAsync"] = _ => Task.FromResult(TrialUsageGateResult.TrialExhausted);
        // A refused command-mode start must not leave command mode armed for the next dictation.
        await _pipeline.StartCommandModeAsync();
        Assert.Equal(PipelineState.Idle, _pipeline.CurrentState);
        _trial.Fake.On["CheckGateAsync"] = _ => Task.FromResult(TrialUsageGateResult.Allowed);

        Assert.Equal("Hello, world.", await RunAsync());

        Assert.Equal("Hello, world.", _inject.Fake.Calls.Single(c => c.Name == "InjectTextAsync").Args[0]);
        Assert.False(Assert.Single(_completed).Metadata.WasCommandMode);
    }

    [Fact]
    public async Task Trial_expired_by_the_cloud_is_refused_without_local_fallback()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "pro", TierSource = "trial" };
        // A 429 carrying trial_expired is treated as the trial ending, not as an engine failure to
        // fall back from.
        var cloud = FailingCloud(HttpStatusCode.TooManyRequests, "{\"error\":{\"code\":\"trial_expired\"}}");
        _factory.Fake.On["GetServiceAsync"] = _ => Task.FromResult<IAsrService>(cloud);
        await RecordOneSecondAsync();

        await Assert.ThrowsAnyAsync<Exception>(() => _pipeline.StopRecordingAndProcessAsync());

        Assert.Contains("trial has ended", Assert.Single(_blocked));
        Assert.Equal(0, _localAsr.Fake.Count("TranscribeAsync"));
        Assert.Equal(0, _inject.Fake.Count("InjectTextAsync"));
    }

    [Fact]
    public async Task Free_tier_is_refused_a_pro_on_device_model()
    {
        _settings.PlatformAccount = new PlatformAccountSettings { Tier = "free", TierSource = "free" };
        // The Medium on-device model needs a Pro subscription, so the free tier is refused at
        // start.
        _settings.WhisperModel = WhisperModelSize.Medium;

        await _pipeline.StartRecordingAsync();

        Assert.Contains("Pro subscription", Assert.Single(_blocked));
        Assert.Equal(PipelineState.Idle, _pipeline.CurrentState);
    }

    [Fact]
    public async Task Without_a_text_target_the_result_goes_to_copy_mode()
    {
        // A false return means no target took the text; the result is then offered in a copyable
        // overlay instead.
        _inject.Fake.On["InjectTextAsync"] = _ => Task.FromResult(false);

        string text = await RunAsync();

        Assert.Equal("Hello, world.", text);
        Assert.Equal("Hello, world.", _overlay.Fake.Calls.Single(c => c.Name == "ShowCopyableResultAsync").Args[0]);
        Assert.Single(_completed);
    }

    [Fact]
    public async Task An_app_rule_sets_the_insertion_mode_only_under_the_automatic_global_mode()
    {
        _harvester.Fake.On["GetCurrentContextAsync"] = _ => Task.FromResult(new AppContext("Tk", "Notes", "", "wish", ""));
        _settings.TextInjectionRules = [new InjectionRule { AppIdentifier = "wish", Mode = TextInjectionMode.SendKeys }];

        _settings.TextInjectionMode = TextInjectionMode.ClipboardPaste;
        await RunAsync();
        _settings.TextInjectionMode = TextInjectionMode.Auto;
        await RunAsync();

        // Args[4] is the insertion mode: the app rule is ignored under ClipboardPaste and applied
        // under Auto.
        Assert.Equal([TextInjectionMode.ClipboardPaste, TextInjectionMode.SendKeys],
            _inject.Fake.Calls.Where(c => c.Name == "InjectTextAsync").Select(c => (TextInjectionMode?)c.Args[4]));
    }

    [Fact]
    public async Task Llm_quota_delivers_the_raw_text_and_announces_the_first_hit_once()
    {
        var announced = new List<string>();
        _pipeline.LlmQuotaFirstExceeded += (_, resetsIn) => announced.Add(resetsIn);
        // A 7200 s reset time is announced as "2h 0m".
        _llm.Fake.On["RefineAsync"] = _ => Task.FromException<RefinementResult>(new BrasaVik.Core.PlatformQuotaExceededException("usage_quota_exceeded", 7200, "quota"));

        // After the first quota hit refinement is skipped: both runs deliver the raw
        // transcription, yet RefineAsync is called once.
        Assert.Equal("hello world", await RunAsync());
        Assert.Equal("hello world", await RunAsync());

        Assert.Equal("2h 0m", Assert.Single(announced));
        Assert.Equal(1, _llm.Fake.Count("RefineAsync"));
    }

    [Fact]
    public void Chunker_keeps_a_sentence_said_twice_and_merges_a_short_tail_without_repeating_audio()
    {
        // A sentence said twice is not a hallucination loop and stays intact.
        const string twice = "Please go on. Please go on. Stop right here.";
        Assert.Equal(twice, BatchAudioChunker.CollapseHallucinationLoops(twice));
        var pcm = new byte[100000];
        // 100000 bytes are 50000 samples, about 3.125 s at 16 kHz, as a square wave flipping every
        // 20 samples.
        for (int i = 0; i < pcm.Length / 2; i++) BitConverter.TryWriteBytes(pcm.AsSpan(2 * i), (short)(i / 20 % 2 == 0 ? 20000 : -20000));

        // A 3 s limit would leave a 0.125 s tail; it is merged back, and the single chunk equals
        // the input byte for byte, so no audio repeats.
        var chunks = BatchAudioChunker.Split(pcm, maxAudioSeconds: 3);

        Assert.Equal(pcm, Assert.Single(chunks).Span.ToArray());
        chunks.ForEach(c => c.Dispose());
    }

    private async Task<string> RunAsync()
    {
        await RecordOneSecondAsync();
        return await _pipeline.StopRecordingAndProcessAsync();
    }
}
