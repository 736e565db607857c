namespace BrasaVik.Core.Tray;

/// <summary>Pure logic for where to place a tray menu or submenu, relative to the cursor,
/// a work area, and (if any) the parent menu item row. Menu sizes are given in DIPs and
/// scaled by a factor; positions and the work area are physical pixels.</summary>
public static class TrayMenuPositioner
{
    /// <summary>The topmost menu's position, given the cursor and the DPI-scaled window size.
    /// Window size is passed in DIPs and converted with its own <paramref name="scaling"/> factor.</summary>
    public static TrayPoint PlaceRoot(int anchorX, int anchorY, double widthDip, double heightDip,
        double scaling, TrayWorkArea wa)
    {
        // round up so a 96.x logical width at 150% doesn't end 1px short
        int w = (int)Math.Ceiling(widthDip * scaling);
        int h = (int)Math.Ceiling(heightDip * scaling);
        int x = anchorX;
        // The root menu opens upward from the cursor by default, as tray menus sit at the screen
        // bottom.
        int y = anchorY - h;                 // appear above the cursor

        // Order matters: the right-edge shift runs first so a menu wider than the work area ends
        // pinned to the left edge instead.
        if (x + w > wa.X + wa.Width) x = wa.X + wa.Width - w;   // shift in from the right edge
        if (x < wa.X) x = wa.X;                                // keep the left edge on screen
        // Falling back below the cursor can still overflow, which the next line clamps.
        if (y < wa.Y) y = anchorY;                              // no room above -> below cursor
        if (y + h > wa.Y + wa.Height) y = wa.Y + wa.Height - h; // keep the bottom on screen
        return new TrayPoint(x, y);
    }

    /// <summary>A nested submenu, slaved to its parent item row.</summary>
    public static TrayPoint PlaceSubmenu(int parentRowRightX, int parentRowLeftX, int parentRowTopY,
        double widthDip, double heightDip, double scaling, TrayWorkArea wa)
    {
        int w = (int)Math.Ceiling(widthDip * scaling);   // same rounding as PlaceRoot, keeps them aligned
        int h = (int)Math.Ceiling(heightDip * scaling);
        int x = parentRowRightX;
        // Flipping left places the submenu's right edge at the parent row's left edge.
        if (x + w > wa.X + wa.Width) x = parentRowLeftX - w;    // flip to the left of the parent row
        if (x < wa.X) x = wa.X;
        int y = parentRowTopY;                                  // top edge aligned with the item
        // Bottom clamp before top clamp, so a submenu taller than the work area keeps its top
        // visible.
        if (y + h > wa.Y + wa.Height) y = wa.Y + wa.Height - h;
        if (y < wa.Y) y = wa.Y;
        return new TrayPoint(x, y);
    }
}

/// <summary>A physical-pixel work area on the monitor.</summary>
public readonly record struct TrayWorkArea(int X, int Y, int Width, int Height);

public readonly record struct TrayPoint(int X, int Y);
