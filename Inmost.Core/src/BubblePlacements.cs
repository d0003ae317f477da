namespace Inmost.Core;

/// <summary>Labels and TOML names for the placements a user picks among.</summary>
public static class BubblePlacements
{
    /// <summary>The named placements in the order the Placement menu shows them; Custom is dragged to.</summary>
    public static readonly BubblePlacement[] All =
    [
        BubblePlacement.AboveTaskbar,
        BubblePlacement.BottomLeft,
        BubblePlacement.BottomRight,
        BubblePlacement.Middle,
        BubblePlacement.TopLeft,
        BubblePlacement.Top,
        BubblePlacement.TopRight
    ];

    /// <summary>The name written to config.toml and accepted by UI_PLACEMENT.</summary>
    public static string Id(this BubblePlacement placement) => placement switch
    {
        BubblePlacement.BottomLeft => "bottom-left",
        BubblePlacement.BottomRight => "bottom-right",
        BubblePlacement.Middle => "middle",
        BubblePlacement.TopLeft => "top-left",
        BubblePlacement.Top => "top",
        BubblePlacement.TopRight => "top-right",
        BubblePlacement.Custom => "custom",
        _ => "taskbar"
    };

    /// <summary>The menu label for a placement.</summary>
    public static string Label(this BubblePlacement placement) => placement switch
    {
        BubblePlacement.BottomLeft => "Bottom left",
        BubblePlacement.BottomRight => "Bottom right",
        BubblePlacement.Middle => "Middle of the screen",
        BubblePlacement.TopLeft => "Top left",
        BubblePlacement.Top => "Top of the screen",
        BubblePlacement.TopRight => "Top right",
        BubblePlacement.Custom => "Where I put it",
        _ => "Above the taskbar"
    };

    /// <summary>Reads a placement name; on failure placement is AboveTaskbar.</summary>
    public static bool TryParse(string? text, out BubblePlacement placement)
    {
        // Null or blank text becomes empty, matches no name, and falls through to AboveTaskbar.
        string name = text?.Trim() ?? string.Empty;
        // Custom is not in All, so it has to be matched on its own.
        if (string.Equals(name, "custom", StringComparison.OrdinalIgnoreCase))
        {
            placement = BubblePlacement.Custom;
            return true;
        }

        // Names are matched through Id and ignore case, so "TOP-LEFT" and "taskbar" both parse.
        foreach (BubblePlacement candidate in All)
            if (candidate.Id().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                placement = candidate;
                return true;
            }

        // The out value is always set, so a caller can use it even when this returns false.
        placement = BubblePlacement.AboveTaskbar;
        return false;
    }
}
