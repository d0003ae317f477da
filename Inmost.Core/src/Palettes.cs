using System;
using System.Collections.Generic;

namespace Inmost.Core;

/// <summary>
/// The palettes a build can draw in: their ids, their labels and their colours.
/// </summary>
public static class Palettes
{
    /// <summary>What a build draws in when it has not been told otherwise, and where an unknown name lands.</summary>
    public const string DefaultId = "cyberpunk";

    /// <summary>The id a <paramref name="palette" /> is wherever it has to be spoken rather than held.</summary>
    public static string Id(Palette palette) => palette switch
    {
        Palette.Business => "business",
        Palette.Midnight => "midnight",
        _ => DefaultId
    };

    /// <summary>The label a dialogue shows for a <paramref name="palette" />, which reads better than its id.</summary>
    public static string Label(Palette palette) => palette switch
    {
        Palette.Business => "Business",
        Palette.Midnight => "Midnight",
        _ => "Cyberpunk"
    };

    /// <summary>Recognises a name <see cref="Id" /> could have produced, ignoring case and surrounding spaces.</summary>
    public static bool TryParse(string? id, out Palette palette)
    {
        // Only palettes listed in All can parse. A null id matches no id, so it fails.
        foreach (var candidate in All)
        {
            if (Id(candidate).Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                palette = candidate;
                return true;
            }
        }

        // On failure the out value is Cyberpunk, the palette that DefaultId names.
        palette = Palette.Cyberpunk;

        return false;
    }

    /// <summary>The palette behind a name, which falls back to Cyberpunk.</summary>
    public static Palette Parse(string? id) =>
        TryParse(id, out var palette) ? palette : Palette.Cyberpunk;

    /// <summary>What a palette draws, bottom to top, as the shared ramp itself.</summary>
    public static IReadOnlyList<Rgb> Stops(Palette palette) => palette switch
    {
        Palette.Business => BusinessRamp,
        Palette.Midnight => MidnightRamp,
        _ => CyberpunkRamp
    };

    /// <summary>Samples a palette's ramp at <paramref name="position" /> (0 at the bottom, 1 at the top), clamped at both ends.</summary>
    public static Rgb Sample(Palette palette, float position)
    {
        var stops = Stops(palette);
        var scaled = Math.Clamp(position, 0f, 1f) * (stops.Count - 1);
        // Capping at Count - 2 keeps index + 1 in range, so position 1 reads t = 1 on the last
        // pair. With three stops, 0.75 scales to 1.5 and lands halfway between the second and
        // third. Every ramp needs at least two stops.
        var index = Math.Min((int)scaled, stops.Count - 2);

        return Rgb.Lerp(stops[index], stops[index + 1], scaled - index);
    }

    /// <summary>The palette's cyan accent.</summary>
    public static Rgb Cyan(Palette palette) => palette switch
    {
        Palette.Business => new(0.35f, 0.62f, 0.85f),
        Palette.Midnight => new(0.55f, 0.72f, 0.95f),
        _ => new(0.36f, 0.85f, 1f)
    };

    /// <summary>The palette's violet accent.</summary>
    public static Rgb Violet(Palette palette) => palette switch
    {
        Palette.Business => new(0.30f, 0.45f, 0.62f),
        Palette.Midnight => new(0.34f, 0.42f, 0.68f),
        _ => new(0.63f, 0.35f, 1f)
    };

    /// <summary>The palette's magenta accent.</summary>
    public static Rgb Magenta(Palette palette) => palette switch
    {
        Palette.Business => new(0.55f, 0.60f, 0.68f),
        Palette.Midnight => new(0.42f, 0.50f, 0.72f),
        _ => new(1f, 0.25f, 0.62f)
    };

    // Role names kept for callers: the accent is the palette's cyan, the
    // signal its magenta.
    public static Rgb Accent(Palette palette) => Cyan(palette);
    public static Rgb Signal(Palette palette) => Magenta(palette);

    public static Rgb Ink(Palette palette) => palette switch
    {
        Palette.Business => new(0.09f, 0.10f, 0.12f),
        Palette.Midnight => new(0.04f, 0.05f, 0.11f),
        _ => new(0.03f, 0.04f, 0.07f)
    };

    public static Rgb Dim(Palette palette) => palette switch
    {
        Palette.Business => new(0.62f, 0.65f, 0.70f),
        Palette.Midnight => new(0.50f, 0.56f, 0.72f),
        _ => new(0.52f, 0.60f, 0.74f)
    };

    /// <summary>
    /// TryParse tries the palettes in this order.
    /// </summary>
    public static readonly Palette[] All = [Palette.Cyberpunk, Palette.Business, Palette.Midnight];

    // Bass at the bottom, treble at the top, the way a level meter is laid out.
    private static readonly Rgb[] CyberpunkRamp =
        [Magenta(Palette.Cyberpunk), Violet(Palette.Cyberpunk), Cyan(Palette.Cyberpunk)];

    /// <summary>
    /// Built from the accent methods, so each ramp matches its palette's violet and cyan. Business
    /// and Midnight have no magenta stop.
    /// </summary>
    private static readonly Rgb[] BusinessRamp =
        [Violet(Palette.Business), Cyan(Palette.Business)];

    private static readonly Rgb[] MidnightRamp =
        [Violet(Palette.Midnight), Cyan(Palette.Midnight)];
}
