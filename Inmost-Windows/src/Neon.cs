/*
 * Converts the palette colors that Core resolves for the current Theme into fully opaque WinUI
 * colors, and builds solid brushes from them, optionally with opacity.
 */
using Inmost.Core;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Inmost_Windows;

internal static class Neon
{
    /// <summary>
    /// Every color property reads Theme again on each access, so changing it changes later results;
    /// brushes already built keep their color.
    /// </summary>
    public static Palette Theme { get; set; }

    public static Color Cyan => ColorOf(Palettes.Accent(Theme));
    public static Color Signal => ColorOf(Palettes.Signal(Theme));
    public static Color Violet => ColorOf(Palettes.Violet(Theme));
    public static Color Ink => ColorOf(Palettes.Ink(Theme));
    public static Color Dim => ColorOf(Palettes.Dim(Theme));
    public static Color Value => ColorOf(TextContrast.Value(Theme));
    public static Color Label => ColorOf(TextContrast.Label(Theme));

    public static Color Title => ColorOf(TextContrast.Title(Theme));

    // Core owns each color's value; this only maps it to what the brush wants.
    public static Color ColorOf(Rgb rgb) => Color.FromArgb(255, rgb.R8, rgb.G8, rgb.B8);
    public static SolidColorBrush Brush(Color color) => new SolidColorBrush(color);
    /// <summary>
    /// Opacity is clamped to 0..1 before scaling, so 0.5 gives alpha 128 (127.5 rounds to even) and
    /// 1.7 gives 255.
    /// </summary>
    public static SolidColorBrush Brush(Color color, double opacity)
    {
        return new(
            Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0.0, 1.0) * 255.0),
            color.R, color.G, color.B)
        );
    }
}
