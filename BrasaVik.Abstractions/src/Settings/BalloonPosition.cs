/*
 * Screen anchor for notification balloons, or the default placement.
 */
namespace BrasaVik.Abstractions.Settings;

public enum BalloonPosition
{
    Default,
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
