/*
 * Checks the take history file. Keep adds a take, and Load returns takes newest first. A cap of
 * two drops the oldest take, and a retention window prunes the file as it loads. A file that will
 * not parse is never overwritten. Each instance works in its own GUID temp folder, which Dispose
 * removes.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public sealed class TakeHistoryTests : IDisposable
{
    /// <summary>
    /// A fixed instant keeps the day counts in the retention test exact.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Discards every message the history methods pass to it.
    /// </summary>
    static readonly Action<string> Quiet = _ => { };
    readonly string _folder = Path.Combine(Path.GetTempPath(), "inmost-" + Guid.NewGuid());
    readonly TakeHistory _history;

    /// <summary>
    /// A cap of two makes a third take overflow.
    /// </summary>
    public TakeHistoryTests() => _history = new TakeHistory(Path.Combine(_folder, TakeHistory.FileName), cap: 2);

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Job 1 ends in App's Kept delegate; job 13's page loads through the retention setting.</summary>
    [Fact]
    public void DictatedTakesComeBackNewestFirst()
    {
        var settings = new Settings();
        // The take is kept as " first " but loads back as "first".
        Assert.True(_history.Keep(settings, " first ", "a", Now.AddMinutes(-1), Quiet));
        Assert.True(_history.Keep(settings, "second", "b", Now, Quiet));
        Assert.Equal(["second", "first"], _history.Load(settings.ParsedHistoryRetention()).Select(take => take.Text));
    }

    [Fact]
    public void SaveTranscriptsOffKeepsNothing()
    {
        Assert.False(_history.Keep(new Settings { StoreTranscripts = false }, "said", "a", Now, Quiet));
        // No file is created when transcripts are not stored.
        Assert.False(File.Exists(_history.Path));
    }

    [Fact]
    public void CapDropsTheOldestAndAnIdKeptAgainMovesUp()
    {
        _history.Keep("one", "1", Now, Quiet);
        _history.Keep("two", "2", Now, Quiet);
        _history.Keep("three", "3", Now, Quiet);
        _history.Keep("two again", "2", Now, Quiet);
        // After one, two and three, the cap leaves three and two. Keeping id "2" again replaces
        // its entry and puts it first, so the list reads "two again", then "three".
        Assert.Equal(["two again", "three"], _history.Load().Select(take => take.Text));
    }

    [Fact]
    public void RetentionDropsOldTakesFromTheFile()
    {
        _history.Keep("old", "1", Now.AddDays(-8), Quiet);
        _history.Keep("new", "2", Now.AddDays(-1), Quiet);
        // The eight-day-old take falls outside the seven-day window. The plain Load after it sees
        // a single take, so the filtered Load also rewrote the file.
        Assert.Equal(["new"], _history.Load(7, Now, Quiet).Select(take => take.Text));
        Assert.Single(_history.Load());
    }

    [Fact]
    public void DamagedFileShowsNothingAndIsLeftAlone()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(_history.Path, "{ not a list");
        Assert.Empty(_history.Load(7, Now, Quiet));
        // Keep refuses to write over a file it could not read, and the text stays as it was.
        Assert.False(_history.Keep("said", "a", Now, Quiet));
        Assert.Equal("{ not a list", File.ReadAllText(_history.Path));
    }

    /// <summary>Job 13: the History page's clear.</summary>
    [Fact]
    public void RemoveClearsTheList()
    {
        _history.Keep("said", "a", Now, Quiet);
        Assert.True(_history.Remove(Quiet));
        Assert.Empty(_history.Load());
        // Removing an already cleared history still returns true.
        Assert.True(_history.Remove(Quiet));
    }
}
