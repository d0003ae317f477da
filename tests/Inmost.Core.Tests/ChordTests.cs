/*
 * Checks that Chord.TryParse accepts modifiers and keys in any order, case and spacing and
 * displays them in one fixed form, and that the cancel key may have no modifier.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class ChordTests
{
    [Theory]
    [InlineData("alt+CONTROL+space", "Ctrl+Alt+Space")]
    [InlineData(" windows + shift + F5 ", "Win+Shift+F5")]
    [InlineData("ctrl+alt+f5", "Ctrl+Alt+F5")]
    public void ChordReadsInAnyOrderAndCase(string text, string display)
    {
        // All three rows put their modifiers in a different order yet display as Ctrl, Win, Alt,
        // Shift order allows.
        Assert.True(Chord.TryParse(text, out var chord));
        Assert.Equal(display, chord.Display);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ctrl+banana")]
    [InlineData("k")]
    public void NotAChordIsRefused(string text) => Assert.False(Chord.TryParse(text, out _));

    [Theory]
    [InlineData("esc", ChordModifiers.None, true)]
    [InlineData("Ctrl+Escape", ChordModifiers.Control, true)]
    [InlineData("shift", ChordModifiers.None, false)]
    public void CancelKeyMayBeBare(string text, ChordModifiers modifiers, bool ok)
    {
        // Unlike TryParse, TryParseCancel accepts a bare key, so "esc" and "Ctrl+Escape" both read
        // as key code 27; a modifier alone is still refused.
        Assert.Equal(ok, Chord.TryParseCancel(text, out var chord));
        if (ok) Assert.Equal(new Chord(modifiers, 27), chord);
    }
}
