/*
 * Where the overlay appears: following the cursor or at a fixed screen position.
 */
namespace BrasaVik.Abstractions.Settings;

public enum OverlayPosition
{
    FollowCursor,
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
