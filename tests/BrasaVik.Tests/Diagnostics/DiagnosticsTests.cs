using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Diagnostics;
using BrasaVik.Tests.Llm;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Diagnostics;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bv-diag-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class Logs(string dir) : ILogPathProvider { public string LogDirectory => dir; }

    private sealed class Sender : IDiagnosticReportSender
    {
        public List<DiagnosticReportPayload> Sent { get; } = [];
        public Task<DiagnosticSendResult> SendAsync(DiagnosticReportPayload payload, CancellationToken ct = default)
        {
            Sent.Add(payload);
            return Task.FromResult(new DiagnosticSendResult(true, "ref-1"));
        }
    }

    private sealed class Collector : IDiagnosticReportCollector
    {
        public Task<DiagnosticReportPayload> CollectAsync(CancellationToken ct = default) => Task.FromResult(new DiagnosticReportPayload());
    }

    [Fact]
    public async Task Collector_log_excerpts_are_sanitized()
    {
        File.WriteAllLines(Path.Combine(_dir, "brasavik-20260101.log"),
        [
            "2026-01-01 10:00:00.000 +00:00 [ERR] Upload for jane.doe@example.com failed api_key=abc123secret",
            "   at Foo() in /home/jdoe/src/Foo.cs:line 3",
            "2026-01-01 10:00:01.000 +00:00 [WRN] Header Authorization: Bearer eyJhbGciOi.payload-part.sig from C:\\Users\\Jane\\AppData",
            "2026-01-01 10:00:02.000 +00:00 [INF] not a warning",
        ]);
        var collector = new DiagnosticReportCollector(
            Fake<IAudioDiagnosticsProvider>.Of(), Fake<ISystemInfoProvider>.Of(), new DiagnosticLogReader(new Logs(_dir)),
            Fake<ISettingsService>.Of(), Fake<IWorkspaceService>.Of(), Fake<IPermissionCheckService>.Of(),
            Fake<IVadService>.Of(), Fake<IVadModelManager>.Of(), Fake<IDeepFilterModelManager>.Of(),
            Fake<IWakeWordService>.Of(), Fake<IAudioCaptureService>.Of(), NullLogger<DiagnosticReportCollector>.Instance);

        var report = await collector.CollectAsync();

        var logs = string.Join("\n", report.AppState.RecentLogs);
        Assert.Equal(3, report.AppState.RecentLogs.Count);
        Assert.Contains("<email>", logs);
        Assert.Contains("api_key=<redacted>", logs);
        Assert.Contains("/home/<user>/src/Foo.cs", logs);
        Assert.Contains("Bearer <redacted>", logs);
        Assert.Contains(@"C:\Users\<user>\AppData", logs);
        foreach (var secret in new[] { "jane.doe", "abc123secret", "jdoe", "eyJhbGciOi", "Jane", "not a warning" })
            Assert.DoesNotContain(secret, logs);
    }

    private (DictationDiagnosticSession, DiagnosticJournalRecovery, Sender) Interrupted()
    {
        var paths = Fake<IStoragePathResolver>.Of((m, _) => m.Name == "get_AppDataDirectory" ? _dir : null);
        var session = new DictationDiagnosticSession(paths, NullLogger<DictationDiagnosticSession>.Instance);
        Assert.True(session.TryArm("1.2.3", Fake<IPipelineOrchestrator>.Of(), null));
        session.Mark("trigger_received", "automated");
        session.Mark("mic_open_start");
        session.Mark("mic_open_done");
        session.RecordStep(new DiagnosticStepResult { Step = "automated_readiness", Status = "passed", DurationMs = 12 });
        // No Disarm: the process "dies" here and leaves the journal behind.
        var sender = new Sender();
        return (session, new DiagnosticJournalRecovery(new Collector(), sender, paths, NullLogger<DiagnosticJournalRecovery>.Instance), sender);
    }

    [Fact]
    public async Task Interrupted_session_journal_is_recovered_and_sent()
    {
        var (_, recovery, sender) = Interrupted();

        var found = recovery.CheckForOrphanedSession();

        Assert.NotNull(found);
        Assert.Equal("interrupted_crash", found!.Result.Outcome);
        Assert.Equal(["trigger_received", "mic_open_start", "mic_open_done"], found.Result.Timeline.Select(e => e.Name));
        Assert.Equal("passed", Assert.Single(found.Result.Steps).Status);
        Assert.NotNull(found.Result.Metrics.MicOpenMs);
        Assert.True(await recovery.SendRecoveredAsync(found));
        Assert.Equal("interrupted_crash", Assert.Single(sender.Sent).DictationTest!.Outcome);
        Assert.False(File.Exists(found.JournalPath));
        Assert.Null(recovery.CheckForOrphanedSession());
    }

    [Fact]
    public void Interrupted_session_journal_can_be_discarded_and_clean_end_leaves_none()
    {
        var (session, recovery, sender) = Interrupted();
        var found = recovery.CheckForOrphanedSession()!;

        recovery.Discard(found);

        Assert.Empty(sender.Sent);
        Assert.Null(recovery.CheckForOrphanedSession());
        Assert.True(session.TryArm("1.2.3", Fake<IPipelineOrchestrator>.Of(), null));
        Assert.Equal("completed", session.Disarm("completed").Outcome);
        Assert.Null(recovery.CheckForOrphanedSession());
    }

    [Fact]
    public void Word_error_rate_and_metrics_on_known_input()
    {
        Assert.Equal(0.0, WordErrorRate.Compute("Hello, World!", "hello world"));
        // One substitution (fox→box) and one deletion (dog) over 9 reference words.
        Assert.Equal(2.0 / 9, WordErrorRate.Compute("The quick brown fox jumps over the lazy dog", "the quick brown box jumps over the lazy"), 6);

        var m = DictationTestMetricsCalculator.Compute(
        [
            new("trigger_received", "hotkey", 100), new("overlay_show_requested", null!, 130),
            new("asr_model_load_start", "cold", 140), new("mic_open_start", null!, 150), new("mic_open_done", null!, 190),
            new("state_listening", null!, 200), new("asr_model_load_done", "cold", 900),
            new("pipeline_stop", null!, 2000), new("inject_done", null!, 2450),
        ]);
        Assert.Equal(30, m.TriggerToOverlayMs);
        Assert.Equal(100, m.TriggerToListeningMs);
        Assert.Equal(40, m.MicOpenMs);
        Assert.Equal(760, m.AsrModelLoadMs);
        Assert.True(m.AsrModelLoadWasCold);
        Assert.Equal(450, m.SpeechEndToInjectedMs);
        Assert.Equal(2350, m.EndToEndMs);
        Assert.Null(m.WakeWordDetectLatencyMs);
    }

    [Fact]
    public void Thread_cpu_tracker_reports_milliseconds()
    {
        var tracker = new ThreadCpuTracker();
        tracker.Sample([(1, 1.0), (2, 2.0)]);
        var top = tracker.Sample([(1, 1.25), (2, 2.75)]);
        Assert.Equal([new ThreadCpuSample(2, 750), new ThreadCpuSample(1, 250)], top);
    }
}
