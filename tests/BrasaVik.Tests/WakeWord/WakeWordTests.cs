using System.Collections.Concurrent;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.WakeWord;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Audio;
using BrasaVik.Tests.Llm;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.WakeWord;

[Collection("AlsaMic")]
public class VoskWakeWordServiceTests(AlsaMicFixture mic)
{
    /// <summary>
    /// Records every formatted message at every level. A concurrent queue lets a test read Lines
    /// while the service is still logging.
    /// </summary>
    private sealed class ListLog : ILogger<VoskWakeWordService>
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format) => Lines.Enqueue(format(state, ex));
    }

    private async Task<(VoskWakeWordService Service, ConcurrentQueue<WakeWordDetectedEventArgs> Heard)> StartAsync(
        ICommandMappingService? commands = null, IInjectionAbortService? injection = null, ILogger<VoskWakeWordService>? log = null)
    {
        var models = Directory.CreateDirectory(Path.Combine(mic.Dir, "models")).FullName;
        var link = Path.Combine(models, VoskModelManager.ModelDirName);
        // The link is made only once per fixture directory, because creating a symbolic link where
        // one already exists throws. Tests in this collection share that directory.
        if (!Directory.Exists(link)) Directory.CreateSymbolicLink(link, "/usr/share/pocketsphinx/model/en-us");
        var settings = new AppSettings();
        settings.WakeWord.Enabled = true;
        settings.WakeWord.WakeKeyword = "hey computer";
        settings.WakeWord.FinishKeyword = "thank you computer";
        // Voice commands are enabled only when a command service is passed, so the plain tests
        // never match commands.
        settings.WakeWord.VoiceCommandsEnabled = commands != null;
        var service = new VoskWakeWordService(log ?? NullLogger<VoskWakeWordService>.Instance, new FakeSettings(settings),
            new VoskModelManager(models), NullLoggerFactory.Instance, commands: commands, injectionAbort: injection);
        var heard = new ConcurrentQueue<WakeWordDetectedEventArgs>();
        service.WakeWordDetected += (_, e) => heard.Enqueue(e);
        await service.StartAsync();
        Assert.Equal(WakeWordState.Listening, service.State);
        return (service, heard);
    }

    /// <summary>
    /// Returns quietly on timeout and polls every 200 ms. The caller's next assertion reports the
    /// failure.
    /// </summary>
    private static async Task WaitAsync(Func<bool> done, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) await Task.Delay(200);
    }

    /// <summary>
    /// Says the phrase up to six times until something is heard: the stand-in may drop the first word of the first
    /// phrase after the stream opens. A try lasts 3 s, so no silence long enough to count as a dead stream (and
    /// reopen it) falls between two tries.
    /// </summary>
    private async Task SayAsync(string text, ConcurrentQueue<WakeWordDetectedEventArgs> heard)
    {
        // Stops as soon as anything is heard, so there are at most six tries of about 3 s each.
        for (int i = 0; i < 6 && heard.IsEmpty; i++)
        {
            mic.Speak(AlsaMicFixture.Speech(text));
            await WaitAsync(() => !heard.IsEmpty, 3);
        }
    }

    [Fact]
    public async Task Hears_the_wake_and_finish_phrases()
    {
        var (service, heard) = await StartAsync();
        // Disposes the service even when an assertion throws.
        using var _ = service;
        mic.Speak(AlsaMicFixture.Speech("Hey computer."));
        await WaitAsync(() => !heard.IsEmpty, 30);
        Assert.True(heard.TryDequeue(out var wake), "the wake phrase was not heard");
        Assert.Equal(WakeWordTriggerType.Wake, wake.TriggerType);
        Assert.Equal("hey computer", wake.Keyword);

        mic.Speak(AlsaMicFixture.Speech("Thank you computer."));
        await WaitAsync(() => !heard.IsEmpty, 30);
        Assert.True(heard.TryDequeue(out var finish), "the finish phrase was not heard");
        Assert.Equal(WakeWordTriggerType.Finish, finish.TriggerType);
        await service.StopAsync();
        Assert.Equal(WakeWordState.Stopped, service.State);
    }

    [Fact]
    public async Task Parameterised_command_carries_its_value_and_is_refused_during_an_injection()
    {
        // A fresh directory per run means the mapping list starts empty.
        var commands = new CommandMappingService(Path.Combine(mic.Dir, $"cmd-{Guid.NewGuid():N}"), null,
            NullLogger<CommandMappingService>.Instance, paramResolver: new ParameterizedCommandResolver());
        // "scroll": the stand-in recogniser often loses a first word such as "brightness" after silence.
        await commands.AddMappingAsync(new CommandMapping { SpokenPhrase = "scroll {level}", ActionType = CommandActionType.SendKeys, ActionParamsJson = "{\"Text\":\"{level}\"}" });
        bool injecting = false;
        // The fake reads `injecting` at call time, so setting it later changes the answer without
        // restarting the service. Every other member returns null.
        var (service, heard) = await StartAsync(commands, Fake<IInjectionAbortService>.Of((m, _) => m.Name == "get_IsInjecting" ? injecting : null));
        using var _ = service;

        await SayAsync("Scroll fifty.", heard);
        Assert.True(heard.TryDequeue(out var command), "the command was not heard");
        // The stand-in recogniser may hear "fifteen" for "fifty"; the value it heard must reach the action's parameters.
        Assert.Equal(WakeWordTriggerType.Command, command.TriggerType);
        Assert.Matches("^scroll fift(y|een)$", command.CommandText);
        // "scroll fifty" must map to {"Text":"50"}, and "scroll fifteen" to {"Text":"15"}.
        Assert.Equal($"{{\"Text\":\"{(command.CommandText!.EndsWith('y') ? 50 : 15)}\"}}", command.MappedOutput?.ActionParamsJson);

        injecting = true;
        heard.Clear();   // a late hearing of a repeated try
        await SayAsync("Scroll fifty.", heard);
        Assert.True(heard.TryDequeue(out var refused), "the command was not heard");
        Assert.Equal(WakeWordTriggerType.InjectionStopped, refused.TriggerType);
        Assert.Matches("^scroll fift(y|een)$", refused.CommandText);
        Assert.Null(refused.MappedOutput);
    }

    [Fact]
    public async Task Dead_stream_is_reopened_once_without_looping()
    {
        var log = new ListLog();
        var (service, _) = await StartAsync(log: log);
        using var _ = service;
        mic.Speak(AlsaMicFixture.Speech("Good morning."));   // real audio arms the detector; the stand-in then sends zeros
        // Waits until the reopen has been logged. The extra 4 s gives a looping reopen time to log
        // "stream is dead" a second time, which would fail Assert.Single.
        await WaitAsync(() => log.Lines.Any(l => l.Contains("after reopening")), 30);
        await Task.Delay(4000);
        Assert.Single(log.Lines, l => l.Contains("stream is dead"));
        Assert.True(service.IsStreamOpen);
        Assert.Equal(WakeWordState.Listening, service.State);
    }

    [Fact]
    public async Task Stays_quiet_on_other_speech()
    {
        var (service, heard) = await StartAsync();
        using var _ = service;
        mic.Speak(AlsaMicFixture.Speech("The weather is lovely this morning, let us walk to the river."));
        // Any detection during these 9 s fails the test.
        await Task.Delay(9000);
        Assert.Empty(heard);
    }
}

public class WakeWordScheduleTests
{
    // 2026-12-14 is a Monday.
    private static DateTime At(int day, string time) => new DateTime(2026, 12, 14 + day).Add(TimeSpan.Parse(time));

    [Fact]
    public void Disabled_schedule_always_allows()
    {
        // 03:00 falls outside the default hours, so only the disabled flag can allow it.
        Assert.True(WakeWordScheduleService.IsWithinSchedule(new WakeWordSchedule { Enabled = false }, At(0, "03:00")));
    }

    /// <summary>
    /// The default hours include the start minute and exclude the end minute.
    /// </summary>
    [Theory]
    [InlineData("07:59", false)]
    [InlineData("08:00", true)]
    [InlineData("17:59", true)]
    [InlineData("18:00", false)]
    public void Default_hours_apply_on_days_without_override(string time, bool on)
    {
        Assert.Equal(on, WakeWordScheduleService.IsWithinSchedule(new WakeWordSchedule { Enabled = true }, At(0, time)));
    }

    [Fact]
    public void Window_across_midnight_belongs_to_the_day_it_starts()
    {
        var s = new WakeWordSchedule { Enabled = true, DefaultStartTime = "22:00", DefaultEndTime = "02:00" };
        s.DayOverrides[(int)DayOfWeek.Tuesday] = new DaySchedule { Enabled = false };
        Assert.True(WakeWordScheduleService.IsWithinSchedule(s, At(0, "23:30")));   // Monday evening
        Assert.True(WakeWordScheduleService.IsWithinSchedule(s, At(1, "01:30")));   // Monday's window after midnight
        Assert.False(WakeWordScheduleService.IsWithinSchedule(s, At(1, "12:00")));
        Assert.False(WakeWordScheduleService.IsWithinSchedule(s, At(1, "23:00")));  // Tuesday is off
        Assert.False(WakeWordScheduleService.IsWithinSchedule(s, At(2, "01:00")));  // so nothing spills into Wednesday
        Assert.True(WakeWordScheduleService.IsWithinSchedule(s, At(2, "22:00")));
    }

    [Fact]
    public void Day_override_replaces_default_hours()
    {
        var s = new WakeWordSchedule { Enabled = true };
        // Enabled keeps its default here, and the 11:00 assertion needs that default to allow the
        // day.
        s.DayOverrides[(int)DayOfWeek.Saturday] = new DaySchedule { StartTime = "10:00", EndTime = "12:00" };
        Assert.False(WakeWordScheduleService.IsWithinSchedule(s, At(5, "09:00")));
        Assert.True(WakeWordScheduleService.IsWithinSchedule(s, At(5, "11:00")));
        // Friday has no override, so the default hours still apply.
        Assert.True(WakeWordScheduleService.IsWithinSchedule(s, At(4, "09:00")));
    }

    [Fact]
    public async Task Service_pauses_outside_the_schedule_and_resumes_only_its_own_pause()
    {
        var state = WakeWordState.Listening;
        var calls = new List<string>();
        var wake = Fake<IWakeWordService>.Of((m, _) =>
        {
            if (m.Name == "get_State") return state;
            // The fake mirrors each pause and resume into `state`, so the service sees the result
            // of its own call.
            if (m.Name is "PauseAsync" or "ResumeAsync") { calls.Add(m.Name); state = m.Name == "PauseAsync" ? WakeWordState.Paused : WakeWordState.Listening; }
            return null;
        });
        var settings = new AppSettings();
        settings.WakeWord.Enabled = true;
        settings.WakeWord.Schedule.Enabled = true;
        using var service = new WakeWordScheduleService(wake, new FakeSettings(settings), NullLogger<WakeWordScheduleService>.Instance);

        // 20:00 Monday is outside the default hours and pauses. 09:00 Tuesday is inside them and
        // resumes.
        await service.EvaluateAsync(At(0, "20:00"));
        await service.EvaluateAsync(At(1, "09:00"));
        state = WakeWordState.Paused;   // paused by someone else
        // This is inside the hours while paused by another caller. No second ResumeAsync may
        // follow, because this pause is not the service's own.
        await service.EvaluateAsync(At(1, "10:00"));
        Assert.Equal(["PauseAsync", "ResumeAsync"], calls);
    }
}
