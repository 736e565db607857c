namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Whether the foreground process runs at medium (normal) or high (elevated)
/// integrity.
/// </summary>
public enum ForegroundElevation
{
    /// <summary>Medium (or lower) integrity.</summary>
    Normal,

    /// <summary>High integrity.</summary>
    Elevated,

    /// <summary>
    /// Classification could not run (no foreground window, OpenProcess denied,
    /// unsupported platform).
    /// </summary>
    Unknown,
}
