namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// The foreground window's elevation as classified by <see cref="IForegroundElevationProbe"/>.
/// </summary>
public sealed record ForegroundInfo(ForegroundElevation Level, string? AppLabel, int? ProcessId = null);
