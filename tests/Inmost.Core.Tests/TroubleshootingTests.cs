using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class TroubleshootingTests
{
    /// <summary>Job 21 as TroubleshootingPage reads its rows: grants, keys, engines, takes, with a place to press only on a failing row.</summary>
    [Fact]
    public void PageRowsReadTheFacts()
    {
        var inserted = new TakeTiming { Outcome = TakeTiming.Inserted, Stages = [new("press", 0), new("paste", 412)] };
        var rows = Troubleshooting.Rows(new(GrantReading.Denied, true, Chord.Default, false, Chord.FeedbackDefault,
            false, "", "the engine exited", ["tiny.en"], "base.en", inserted));
        Assert.Equal(
            ["microphone Grants Fail DENIED MicrophoneSettings", "chord Keys Pass CTRL+ALT+SPACE ", "feedback-chord Keys Fail REFUSED ShortcutsPage",
             "transcription-server Engines Fail 8020 · EXITED ModelsPage", "models Engines Fail NOT INSTALLED ModelsPage", "last-take Takes Pass 412 MS "],
            rows.Select(row => $"{row.Id} {row.Group} {row.Outcome.Kind} {row.Outcome.Detail} {row.Action}"));
    }

    /// <summary>The engine row: serving passes with the model's name, no take yet is unread, and a recorded failure is worded by what it says.</summary>
    [Theory]
    [InlineData(true, "", TroubleshootingKind.Pass, "8020 · WHISPER BASE EN")]
    [InlineData(false, "not started", TroubleshootingKind.Unreadable, "NOT CHECKED")]
    [InlineData(false, "Inmost.Asr.exe is not installed", TroubleshootingKind.Fail, "8020 · NO ENGINE HOST")]
    [InlineData(false, "the engine did not start", TroubleshootingKind.Fail, "8020 · NOT STARTED")]
    [InlineData(false, "the engine is not serving base.en", TroubleshootingKind.Fail, "8020 · WRONG MODEL")]
    [InlineData(false, "the engine did not answer", TroubleshootingKind.Fail, "8020 · NOT ANSWERING")]
    [InlineData(false, "something else", TroubleshootingKind.Fail, "8020 · NOT READY")]
    public void EngineRowWordsItsState(bool ready, string error, TroubleshootingKind kind, string pill) =>
        Assert.Equal(new TroubleshootingOutcome(kind, pill), Troubleshooting.Server(ready, "base.en", error).Outcome);

    /// <summary>The models row: a folder that did not read is unread, no chosen model passes on the count, and a chosen model on disk passes.</summary>
    [Theory]
    [InlineData(false, "", TroubleshootingKind.Unreadable, "NOT CHECKED")]
    [InlineData(true, "", TroubleshootingKind.Pass, "1 ON DISK")]
    [InlineData(true, "TINY.EN", TroubleshootingKind.Pass, "INSTALLED")]
    public void ModelsRowReadsTheFolder(bool read, string chosen, TroubleshootingKind kind, string pill) =>
        Assert.Equal(new TroubleshootingOutcome(kind, pill), Troubleshooting.Models(read ? ["tiny.en"] : null, chosen).Outcome);

    /// <summary>The last take: none recorded is unread, and one that failed names the last stage it reached and points at the log.</summary>
    [Fact]
    public void FailedTakeNamesWhereItStopped()
    {
        Assert.Equal(TroubleshootingKind.Unreadable, Troubleshooting.LastTake(null).Outcome.Kind);
        var row = Troubleshooting.LastTake(new TakeTiming { Detail = "stage=capture", Stages = [new("press", 0), new("capture", 14)] });
        Assert.Equal(("STOPPED AT CAPTURE", TroubleshootingFix.AdvancedPage), (row.Outcome.Detail, row.Action));
    }
}
