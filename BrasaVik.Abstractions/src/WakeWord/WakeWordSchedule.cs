namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// When wake-word listening is active: default hours ("HH:mm") with per-day overrides keyed by (int)DayOfWeek.
/// </summary>
public class WakeWordSchedule
{
    public bool Enabled { get; set; }
    public string DefaultStartTime { get; set; } = "08:00";
    public string DefaultEndTime { get; set; } = "18:00";
    public Dictionary<int, DaySchedule> DayOverrides { get; set; } = new();
}

/// <summary>
/// One weekday's hours in a <see cref="WakeWordSchedule"/>.
/// </summary>
public class DaySchedule
{
    public bool Enabled { get; set; } = true;
    public string StartTime { get; set; } = "08:00";
    public string EndTime { get; set; } = "18:00";
}
