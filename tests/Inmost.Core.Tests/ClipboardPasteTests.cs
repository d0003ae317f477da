/*
 * Runs the paste path against an in-memory clipboard. ClipboardRestore.Put writes a snapshot onto
 * the board and reports whether it opened and how many formats went on. ClipboardPaste.Run then
 * pastes or types, and it calls the restore callback exactly once, including when pasting throws.
 * ClipboardFormats.IsCopied decides which formats a snapshot keeps.
 */
using System.Text;
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

[Collection(InmostRoot.Name)]
public class ClipboardPasteTests
{
    /// <summary>
    /// The format the transcript is held under; the test stores it as UTF-16 bytes with a trailing
    /// NUL.
    /// </summary>
    const uint Text = 13;

    /// <summary>A clipboard in memory, written the way Insertion's native writer is.</summary>
    sealed class Board : IClipboardWriter
    {
        /// <summary>
        /// Held maps each format to its bytes. Set fails for the format in Refused and for any
        /// format already held, because TryAdd will not overwrite. Open succeeds only while Opens
        /// is true.
        /// </summary>
        public readonly Dictionary<uint, byte[]> Held = new();
        public bool Opens = true;
        public uint Refused;
        public int LastError => 5;
        public bool Open() => Opens;
        public void Close() { }
        public bool Empty() { Held.Clear(); return true; }
        public bool Set(uint format, byte[] bytes) => format != Refused && Held.TryAdd(format, bytes);
    }

    /// <summary>Job 4 as Insertion.Insert runs it: the text goes on the clipboard, is pasted,
    /// and the clipboard that was there comes back.</summary>
    [Fact]
    public void PasteLastPastesAndPutsTheOldClipboardBack()
    {
        var board = new Board();
        // Format 1 stands for what the user had on the clipboard; it is copied into previous
        // before the transcript replaces it.
        board.Held[1] = [7];
        var previous = new ClipboardSnapshot();
        foreach (var (format, bytes) in board.Held) previous.Take(format, bytes);
        var transcript = new ClipboardSnapshot();
        transcript.Take(Text, Encoding.Unicode.GetBytes("hello\0"));
        // Run is told the text was taken only when the clipboard opened and the single transcript
        // format went on.
        var put = ClipboardRestore.Put(transcript, board);
        string? pasted = null;
        // The paste callback reads the board at paste time, so it sees the transcript that Put
        // placed there.
        var exit = ClipboardPaste.Run(previous, put.Opened && put.Put == 1,
            () => (pasted = Encoding.Unicode.GetString(board.Held[Text])) != null, () => false,
            snapshot => ClipboardRestore.Put(snapshot, board));
        Assert.Equal(InsertionExit.Pasted, exit);
        Assert.Equal("hello\0", pasted);
        // Only format 1 is left, so restoring previous replaced the transcript rather than adding
        // beside it.
        Assert.Equal([1u], board.Held.Keys);
    }

    /// <summary>
    /// Rows: taken but the paste fails, so Run types; not taken, so Run types without pasting; not
    /// taken and typing fails, so Run fails. Restore runs once in each row.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, InsertionExit.Typed)]
    [InlineData(false, true, true, InsertionExit.Typed)]
    [InlineData(false, true, false, InsertionExit.Failed)]
    public void WithoutAPasteItTypesAndAlwaysRestores(bool taken, bool pastes, bool types, InsertionExit expected)
    {
        var restored = 0;
        var exit = ClipboardPaste.Run(new ClipboardSnapshot(), taken, () => pastes, () => types, _ => restored++);
        Assert.Equal(expected, exit);
        Assert.Equal(1, restored);
    }

    [Fact]
    public void FailedPasteStillRestores()
    {
        var restored = 0;
        // The exception from the paste still reaches the caller after the restore has run.
        Assert.Throws<InvalidOperationException>(() => ClipboardPaste.Run(new ClipboardSnapshot(), true,
            () => throw new InvalidOperationException(), () => true, _ => restored++));
        Assert.Equal(1, restored);
    }

    [Theory]
    [InlineData(false, false, 0)]
    [InlineData(true, true, 1)]
    public void RestorePutsBackWhatTheClipboardTakes(bool opens, bool opened, int put)
    {
        using var root = new InmostRoot();
        var snapshot = new ClipboardSnapshot();
        // Format 2 is the one this Board refuses, and format 3 holds no bytes. So an opened
        // clipboard counts one put, and a board that will not open reports (false, 0).
        snapshot.Take(Text, [1]);
        snapshot.Take(2, [2]);
        snapshot.Take(3, []);
        Assert.Equal(new RestoreResult(opened, put), ClipboardRestore.Put(snapshot, new Board { Opens = opens, Refused = 2 }));
    }

    [Theory]
    [InlineData(13u, true)]
    [InlineData(2u, false)]
    [InlineData(600u, false)]
    public void HandleFormatsAreNotCopied(uint format, bool copied) => Assert.Equal(copied, ClipboardFormats.IsCopied(format));
}
