namespace Inmost.Core;

/// <summary>
/// A rectangle in device pixels, such as one display's usable area.
/// </summary>
public readonly record struct BubbleArea(int X, int Y, int Width, int Height);

/// <summary>
/// Where a point sits in device pixels — the drop spot and a window's top-left corner.
/// </summary>
public readonly record struct BubbleSpot(int X, int Y);

/// <summary>
/// One screen the bubble goes on: its work area in device pixels and its display scale.
/// </summary>
/// <param name="WorkArea">The display's usable area in device pixels.</param>
/// <param name="Scale">The display scale: device pixels per device-independent pixel.</param>
public readonly record struct BubbleScreen(BubbleArea WorkArea, double Scale)
{
    /// <summary>The keep-out ring in device pixels.</summary>
    public int Inset => BubbleGeometry.InsetPixels(Scale);

    /// <summary>The spot clamped so the whole pill stays inside the usable area.</summary>
    public BubbleSpot Clamp(BubbleSpot dropped, int pillWidth, int pillHeight) =>
        BubbleGeometry.Clamp(dropped, WorkArea, pillWidth, pillHeight, Scale);
}

/// <summary>Where the bubble goes and when a drag becomes a move.</summary>
public static class BubbleGeometry
{
    /// <summary>
    /// The keep-out ring between a usable area's edge and the bubble, in device-independent
    /// pixels. Repositioning clamps into this inset on each screen's own scale.
    /// </summary>
    public const int ClampInset = 8;

    /// <summary>The same ring in device pixels for a display scaled by scale.</summary>
    public static int InsetPixels(double scale) =>
        (int)Math.Round(ClampInset * (scale > 0 ? scale : 1));

    /// <summary>The distance from the usable area's edge for a named placement.</summary>
    public const int EdgeGap = 28;

    /// <summary>
    /// The drag distance, in device-independent pixels, that separates a click from a drag — a
    /// deadzone well under a fingertip, so a button press is never taken for a move.
    /// </summary>
    public const int DragThresholdDips = 4;

    /// <summary>The drag deadzone in device pixels for a display scaled by scale.</summary>
    /// <remarks>Rounded up so a move that only just left the deadzone cannot stay invisible on a 100 percent display.</remarks>
    public static int DragThresholdPixels(double scale) =>
        (int)Math.Ceiling(DragThresholdDips * (scale > 0 ? scale : 1));

    /// <summary>The spot a pill sits at for a placement, or at the dragged spot for Custom.</summary>
    public static BubbleSpot For(
        BubblePlacement placement, BubbleArea area, int pillWidth, int pillHeight,
        BubbleSpot? dragged, double scale)
    {
        // Custom with no dragged spot falls through to the default arms: centred and at the
        // bottom, the same as AboveTaskbar.
        if (placement == BubblePlacement.Custom && dragged is { } spot)
            return Clamp(spot, area, pillWidth, pillHeight, scale);

        int gap = EdgeGap;
        int left = area.X + gap;
        int right = area.X + area.Width - pillWidth - gap;
        int top = area.Y + gap;
        int bottom = area.Y + area.Height - pillHeight - gap;
        // Worked example: an area at X 0 that is 1920 wide, with a 200-wide pill, centres at x =
        // 860.
        int x = placement switch
        {
            BubblePlacement.BottomLeft or BubblePlacement.TopLeft => left,
            BubblePlacement.BottomRight or BubblePlacement.TopRight => right,
            _ => area.X + (area.Width - pillWidth) / 2
        };
        int y = placement switch
        {
            BubblePlacement.Top or BubblePlacement.TopLeft or BubblePlacement.TopRight => top,
            BubblePlacement.Middle => area.Y + (area.Height - pillHeight) / 2,
            _ => bottom
        };
        // Named spots are clamped too. At scale 4 the inset is 32, which exceeds EdgeGap's 28, so
        // the pill moves 4 pixels further in.
        return Clamp(new BubbleSpot(x, y), area, pillWidth, pillHeight, scale);
    }

    /// <summary>A spot pulled back inside the keep-out ring along the work area's edge.</summary>
    public static BubbleSpot Clamp(
        BubbleSpot spot, BubbleArea area, int pillWidth, int pillHeight, double scale)
    {
        // Worked example: scale 1.25 gives an inset of 10 and scale 1.5 gives 12; a scale of 0 or
        // below counts as 1.
        int inset = InsetPixels(scale);
        int left = area.X + inset;
        int top = area.Y + inset;
        // Clamp's maximum may not fall below its minimum: a work area narrower
        // than the pill would make the plain call throw rather than keeping the
        // pill as far inside as the area allows.
        int right = Math.Max(left, area.X + area.Width - pillWidth - inset);
        // The same floor applies vertically: in a too-short area the pill sits at top plus inset
        // and overhangs the bottom.
        int bottom = Math.Max(top, area.Y + area.Height - pillHeight - inset);
        return new(
            Math.Clamp(spot.X, left, right),
            Math.Clamp(spot.Y, top, bottom));
    }
}
