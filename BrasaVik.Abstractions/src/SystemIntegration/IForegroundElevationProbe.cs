namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Classifies the foreground process for the live-preview display-only path.
/// On Windows this wraps <c>GetForegroundWindow</c>/<c>OpenProcess</c>.
/// </summary>
public interface IForegroundElevationProbe
{
    /// <returns>
    /// Information about the current foreground process.
    /// </returns>
    ForegroundInfo Classify();
}
