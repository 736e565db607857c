namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// Wake-word detection state exposed via the diagnostics surface.
/// </summary>
public sealed record WakeWordStateInfo
{
    public bool Enabled { get; init; }
    public string State { get; init; }
    public string ModelStatus { get; init; }
    public bool ModelLoaded { get; init; }
    public bool IsStreamOpen { get; init; }
    public string? LastError { get; init; }
}

/// <summary>
/// Continuous-capture lifecycle state.
/// </summary>
public sealed record CaptureStateInfo
{
    public bool IsCapturing { get; init; }
    public bool IsStarting { get; init; }
}

/// <summary>
/// Audio-device change tracking.
/// </summary>
public sealed record DeviceChangeInfo
{
    /// <summary>
    /// Kept as a string rather than a DateTime, so it stays null until a change is recorded;
    /// ChangeCount starts at 0 with it.
    /// </summary>
    public string? LastChangeUtc { get; init; }
    public int ChangeCount { get; init; }
}

/// <summary>
/// Audio-device reset state.
/// </summary>
public sealed record DeviceResetInfo
{
    /// <summary>
    /// Null until a reset is recorded; the three reset fields together describe the most recent
    /// one.
    /// </summary>
    public string? LastResetUtc { get; init; }
    public string? LastDeviceId { get; init; }
    /// <summary>
    /// Null means no reset outcome was recorded, which is distinct from false, a reset that failed.
    /// </summary>
    public bool? LastSuccess { get; init; }
}

/// <summary>
/// Voice-activity detection summary.
/// </summary>
public sealed record VadStateInfo
{
    public bool IsCalibrated { get; init; }
    public bool IsModelLoaded { get; init; }
    /// <summary>
    /// File presence is reported apart from IsModelLoaded, so a model on disk that never loaded
    /// shows as present but not loaded.
    /// </summary>
    public bool ModelPresent { get; init; }
}

/// <summary>
/// Deep-filter speech enhancement summary.
/// </summary>
public sealed record DeepFilterInfo
{
    public bool ModelPresent { get; init; }
}
