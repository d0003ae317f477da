namespace Inmost.Core;

/// <summary>Reads and writes the dropped position the <c>UI_POS</c> key keeps across runs.</summary>
public static class BubbleOrigins
{
    /// <summary>The <c>x,y</c> text written to <c>config.toml</c>.</summary>
    public static string Format(BubbleSpot spot) => $"{spot.X},{spot.Y}";

    /// <summary>Reads an <c>x,y</c> value; on failure spot is the default.</summary>
    public static bool TryParse(string? text, out BubbleSpot spot)
    {
        spot = default;
        string value = text?.Trim() ?? string.Empty;
        if (value.Length == 0) return false;
        // Negative values parse, because a display left of or above the primary one has negative
        // coordinates.
        string[] parts = value.Split(',');
        // Anything other than exactly two parts, such as "1,2,3" or "12", is rejected.
        if (parts.Length != 2) return false;
        // int.TryParse accepts surrounding whitespace, so "10, 20" reads as (10, 20).
        if (!int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y)) return false;
        spot = new(x, y);
        return true;
    }
}
