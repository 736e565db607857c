namespace BrasaVik.UI.Positioning;

/// <summary>A point on the screen's work area that a window is placed against.</summary>
public enum ScreenAnchorKind { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleRight, BottomLeft, BottomCenter, BottomRight }
