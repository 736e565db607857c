using System.Globalization;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Pauses wake-word detection outside the weekly schedule, after the idle timeout and while the
/// system sleeps, and resumes it when none of those hold. Only pauses it made itself are undone.
/// </summary>
public sealed class WakeWordScheduleService : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly IWakeWordService _wakeWord;
    private readonly ISettingsService _settings;
    private readonly ILogger _logger;
    private readonly ISleepWakeNotifier? _sleepWake;
    private readonly IIdleTimeProvider? _idle;
    private readonly IAudioDeviceEnumerator? _devices;
    /// <summary>
    /// Serialises evaluations so timer ticks and sleep or wake events never interleave a pause with
    /// a resume.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;
    private bool _sleeping;
    /// <summary>
    /// Set only when this service paused detection, so a pause made elsewhere is never resumed
    /// here.
    /// </summary>
    private bool _pausedBySchedule;

    public WakeWordScheduleService(IWakeWordService wakeWord, ISettingsService settings, ILogger<WakeWordScheduleService> logger,
        ISleepWakeNotifier? sleepWake = null, IIdleTimeProvider? idle = null, IAudioDeviceEnumerator? devices = null)
    {
        _wakeWord = wakeWord;
        _settings = settings;
        _logger = logger;
        _sleepWake = sleepWake;
        _idle = idle;
        _devices = devices;
    }

    public void Start()
    {
        if (_sleepWake != null)
        {
            _sleepWake.SystemWillSleep += OnWillSleep;
            _sleepWake.SystemWoke += OnWoke;
        }
        // The first check runs at once, then every 30 seconds. The task is discarded because
        // EvaluateAsync logs its own failures.
        _timer = new Timer(_ => _ = EvaluateAsync(DateTime.Now), null, TimeSpan.Zero, CheckInterval);
    }

    /// <summary>True when the schedule lets detection run at the given local time. A window whose end is
    /// before its start runs past midnight, and the part after midnight belongs to the day it started on.</summary>
    public static bool IsWithinSchedule(WakeWordSchedule schedule, DateTime local)
    {
        if (!schedule.Enabled)
        {
            return true;
        }
        var time = local.TimeOfDay;
        var (on, start, end) = Window(schedule, local.DayOfWeek);
        // A same-day window includes its start and excludes its end. For 22:00–06:00 set on
        // Monday, Monday 23:00 matches here.
        if (on && (start <= end ? time >= start && time < end : time >= start))
        {
            return true;
        }
        var (prevOn, prevStart, prevEnd) = Window(schedule, local.AddDays(-1).DayOfWeek);
        // This is the part after midnight of yesterday's overnight window. With 22:00–06:00 on
        // Monday, Tuesday 03:00 matches only through this line.
        return prevOn && prevStart > prevEnd && time < prevEnd;
    }

    /// <summary>
    /// An override replaces the default for that day and can switch the day off. Days are keyed by
    /// DayOfWeek as an int, with Sunday as 0.
    /// </summary>
    private static (bool On, TimeSpan Start, TimeSpan End) Window(WakeWordSchedule schedule, DayOfWeek day) =>
        schedule.DayOverrides.TryGetValue((int)day, out var d)
            ? (d.Enabled, Parse(d.StartTime), Parse(d.EndTime))
            : (true, Parse(schedule.DefaultStartTime), Parse(schedule.DefaultEndTime));

    /// <summary>
    /// A value not in the form "hh:mm" throws FormatException. EvaluateAsync catches it, logs a
    /// warning and makes no change.
    /// </summary>
    private static TimeSpan Parse(string hhmm) => TimeSpan.ParseExact(hhmm, @"hh\:mm", CultureInfo.InvariantCulture);

    /// <summary>Applies the rules once for the given local time.</summary>
    public async Task EvaluateAsync(DateTime local)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var ww = (await _settings.LoadAsync().ConfigureAwait(false)).WakeWord;
            if (!ww.Enabled)
            {
                return;
            }
            // Idle never counts when no idle provider was given or the idle option is off.
            bool idle = ww.IdleAutoDisableEnabled && _idle != null && _idle.GetIdleTime() >= TimeSpan.FromMinutes(ww.IdleTimeoutMinutes);
            bool run = IsWithinSchedule(ww.Schedule, local) && !idle && !(_sleeping && ww.SleepAutoDisableEnabled);
            // Pauses only from Listening, so a service in any other state is left alone.
            if (!run && _wakeWord.State == WakeWordState.Listening)
            {
                _logger.LogInformation("Wake word paused by schedule (idle={Idle}, sleeping={Sleeping})", idle, _sleeping);
                _pausedBySchedule = true;
                await _wakeWord.PauseAsync().ConfigureAwait(false);
            }
            else if (run && _pausedBySchedule && _wakeWord.State == WakeWordState.Paused)
            {
                _logger.LogInformation("Wake word resumed by schedule");
                _pausedBySchedule = false;
                await _wakeWord.ResumeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Wake word schedule check failed");
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnWillSleep(object? sender, EventArgs e)
    {
        _sleeping = true;
        _ = EvaluateAsync(DateTime.Now);
    }

    private void OnWoke(object? sender, EventArgs e)
    {
        _sleeping = false;
        // Refreshes devices before evaluating, so a resume after wake sees the current audio
        // devices.
        _devices?.RefreshDeviceCache();
        _ = EvaluateAsync(DateTime.Now);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        if (_sleepWake != null)
        {
            _sleepWake.SystemWillSleep -= OnWillSleep;
            _sleepWake.SystemWoke -= OnWoke;
        }
    }
}
