using System;

namespace Inmost.Core;

/// <summary>
/// One colour as floats per channel (0-1) rather than a packed byte
/// triple, so a gradient is a straight line between two of them.
/// </summary>
public readonly record struct Rgb(float R, float G, float B)
{
    /// <summary>The byte the channel rounds to, for callers that pack ARGB32.</summary>
    public byte R8 => (byte)Math.Round(Math.Clamp(R, 0f, 1f) * 255f, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Clamped before scaling, and halves round up: 0.5 scales to 127.5, which becomes 128.
    /// </summary>
    public byte G8 => (byte)Math.Round(Math.Clamp(G, 0f, 1f) * 255f, MidpointRounding.AwayFromZero);
    public byte B8 => (byte)Math.Round(Math.Clamp(B, 0f, 1f) * 255f, MidpointRounding.AwayFromZero);

    /// <summary>Linearly mixes two colours channel by channel; <paramref name="t" /> past either end extrapolates.</summary>
    public static Rgb Lerp(Rgb from, Rgb to, float t) =>
        new(
            from.R + (to.R - from.R) * t,
            from.G + (to.G - from.G) * t,
            from.B + (to.B - from.B) * t);
}
