using System;

namespace Inmost.Core;

/// <summary>How much a piece of text stands out from the surface under it
/// in relative-luminance terms. Every figure is deterministic, so a
/// contrast test reads exact numbers instead of judging the screen.</summary>
public static class TextContrast
{
    /// <summary>The contrast a piece of readable text must clear: 4.5:1
    /// is the figure AA-normal text is measured against.</summary>
    public const double Minimum = 4.5;

    /// <summary>How much of a control label's own ink is kept when it takes the
    /// surface's secondary text.</summary>
    public const double LabelShare = 0.95;

    /// <summary>How much pure white a group title keeps.</summary>
    public const double TitleShare = 0.78;

    private static readonly Rgb White = new(1f, 1f, 1f);

    /// <summary>WCAG relative luminance of a colour, 0 to 1.</summary>
    public static double Luminance(Rgb color)
    {
        static double Channel(byte value)
        {
            var s = value / 255.0;
            // This is the WCAG sRGB linearisation of one channel, with its 0.03928 threshold.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        // The weights sum to 1, so white gives 1 and black gives 0.
        return 0.2126 * Channel(color.R8) + 0.7152 * Channel(color.G8) + 0.0722 * Channel(color.B8);
    }

    /// <summary>The WCAG contrast ratio between two colours, 1 to 21.</summary>
    public static double Ratio(Rgb a, Rgb b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        var high = Math.Max(la, lb);
        var low = Math.Min(la, lb);
        // The 0.05 term bounds the ratio. White on black gives 1.05 / 0.05 = 21, and two equal
        // colours give 1.
        return (high + 0.05) / (low + 0.05);
    }

    /// <summary>A colour laid over an opaque one at a given opacity:
    /// what a translucent layer actually puts on the page, which is what a contrast
    /// test must be measured against rather than the layer's own colour.</summary>
    public static Rgb Blend(Rgb color, Rgb onto, double opacity)
    {
        // Opacity is clamped to 0..1 before blending, so out-of-range values are treated as fully
        // transparent or fully opaque.
        var alpha = (float)Math.Clamp(opacity, 0.0, 1.0);
        return Rgb.Lerp(onto, color, alpha);
    }

    /// <summary>The colour a reading value is drawn in: the palette's
    /// own dim tone.</summary>
    public static Rgb Value(Palette palette) => Palettes.Dim(palette);

    /// <summary>The colour a data-bearing control's label is drawn in:
    /// mostly the palette's dim tone laid over the control's own ink.</summary>
    public static Rgb Label(Palette palette) => Blend(Palettes.Dim(palette), Palettes.Ink(palette), LabelShare);

    /// <summary>The colour a group title is drawn in: mostly pure
    /// white, laid over the secondary text.</summary>
    public static Rgb Title(Palette palette) => Blend(White, Palettes.Dim(palette), TitleShare);
}
