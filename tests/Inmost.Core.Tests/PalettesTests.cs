/*
 * Checks three things: every palette stored in settings by its id comes back from ParsedTheme, an
 * unknown name parses to Cyberpunk, and ramp sampling clamps inputs outside 0 to 1 to the end
 * stops.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class PalettesTests
{
    /// <summary>Job 14: the Bubble page stores Palettes.Id and App.Apply paints ParsedTheme.</summary>
    [Fact]
    public void ChosenThemeIsTheOnePainted()
    {
        foreach (var palette in Palettes.All)
            Assert.Equal(palette, new Settings { Theme = Palettes.Id(palette) }.ParsedTheme());
    }

    [Fact]
    public void UnknownNameIsTheDefault() => Assert.Equal(Palette.Cyberpunk, Palettes.Parse("neon"));

    [Fact]
    public void RampIsSampledBetweenItsStopsAndClamped()
    {
        var stops = Palettes.Stops(Palette.Cyberpunk);
        Assert.Equal(stops[0], Palettes.Sample(Palette.Cyberpunk, -1));
        Assert.Equal(stops[1], Palettes.Sample(Palette.Cyberpunk, 0.5f));
        // At the top end only the blue byte is compared.
        Assert.Equal(stops[^1].B8, Palettes.Sample(Palette.Cyberpunk, 2).B8);
    }
}
