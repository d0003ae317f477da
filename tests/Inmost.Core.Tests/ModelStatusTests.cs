using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class ModelStatusTests
{
    /// <summary>The word a speech model row's button wears: the download's phase while the file is missing, then the chip for the model in use, the switch waiting on an open take, or ACTIVATE.</summary>
    [Theory]
    [InlineData(false, DownloadPhase.Idle, null, "", false, ModelStatus.Kind.Download, "DOWNLOAD")]
    [InlineData(false, DownloadPhase.Downloading, 0.456, "", false, ModelStatus.Kind.Download, "DOWNLOADING 46%")]
    [InlineData(false, DownloadPhase.Downloading, null, "", false, ModelStatus.Kind.Download, "DOWNLOADING…")]
    [InlineData(false, DownloadPhase.Failed, null, "base", false, ModelStatus.Kind.Download, "TRY AGAIN")]
    [InlineData(true, DownloadPhase.Done, null, "base", false, ModelStatus.Kind.Active, "● ACTIVE")]
    [InlineData(true, DownloadPhase.Idle, null, "tiny.en", true, ModelStatus.Kind.Waiting, "NEXT DICTATION")]
    [InlineData(true, DownloadPhase.Idle, null, "tiny.en", false, ModelStatus.Kind.Activate, "ACTIVATE")]
    public void RowWearsOneWord(bool installed, DownloadPhase phase, double? fraction, string serving, bool takeOpen, ModelStatus.Kind kind, string word)
    {
        var reading = ModelStatus.Of("base", installed, phase, fraction, serving, "BASE", takeOpen);
        Assert.Equal(new ModelStatus.Reading(kind, word), reading);
        Assert.True(ModelDownload.IsCellReading(word));
    }
}
