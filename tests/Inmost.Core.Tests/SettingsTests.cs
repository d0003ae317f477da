/*
 * Checks three things about settings. A value saved to a file comes back on the next load. A
 * damaged settings file loses only the fields it cannot read. A stored auto-stop value outside the
 * offered choices reads as zero. Each test instance builds its own temp folder path from a fresh
 * GUID, and Dispose deletes it, so settings files never collide between tests.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other.
/// </summary>
[Collection(InmostRoot.Name)]
public sealed class SettingsTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "inmost-" + Guid.NewGuid());
    string SettingsFile => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Job 8 as App.Apply takes a shortcut typed on the Shortcuts page: parsed,
    /// written back in its canonical form, saved, and read on the next start.</summary>
    [Fact]
    public void ChangedShortcutIsSavedAndReadBack()
    {
        var settings = new Settings { DropFillers = false };
        // The input is lower case in a different modifier order; Display gives the canonical form,
        // so the file stores "Ctrl+Shift+K".
        Assert.True(Chord.TryParse("shift+ctrl+k", out var chord));
        settings.Chord = chord.Display;
        Assert.True(settings.Save(SettingsFile));
        var back = Settings.Load(SettingsFile);
        Assert.Equal("Ctrl+Shift+K", back.Chord);
        Assert.Equal(chord, back.ParsedChord());
        Assert.False(back.DropFillers);
    }

    /// <summary>
    /// A cut-off file loses every field, so DropFillers comes back as its default true. An unknown
    /// chord alone falls back to the default while the readable false is kept.
    /// </summary>
    [Theory]
    [InlineData("{ \"chord\": \"Ctrl+", true)]
    [InlineData("{ \"chord\": \"Banana\", \"dropFillers\": false }", false)]
    public void DamagedFileCostsOnlyWhatCannotBeRead(string text, bool dropFillers)
    {
        using var root = new InmostRoot();
        Directory.CreateDirectory(_folder);
        File.WriteAllText(SettingsFile, text);
        var settings = Settings.Load(SettingsFile);
        Assert.Equal(Chord.Default.Display, settings.Chord);
        Assert.Equal(dropFillers, settings.DropFillers);
    }

    /// <summary>Job 3: DictationController.AutoStopMinutes reads ParsedAutoStop.</summary>
    [Theory]
    [InlineData(5, 5)]
    [InlineData(7, 0)]
    public void AutoStopIsOneOfTheChoicesOrNone(int stored, int minutes) =>
        Assert.Equal(minutes, new Settings { AutoStopMinutes = stored }.ParsedAutoStop());
}
