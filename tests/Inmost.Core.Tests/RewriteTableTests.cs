using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class RewriteTableTests
{
    /// <summary>Job 10 as RewriteRow words its status cell: USE and a download offer are buttons, the row in use
    /// and a download's progress only report, and the engine page's ACTIVE chip is not a word this table prints.</summary>
    [Fact]
    public void RowStatusWordsTakeTheirVoices()
    {
        Assert.Equal(CellVoice.Press, RewriteModels.VoiceOf("USE"));
        Assert.Equal(CellVoice.Press, RewriteModels.VoiceOf(ModelDownload.ButtonTitle(DownloadPhase.Idle, null, onDisk: false)));
        Assert.Equal(CellVoice.Press, RewriteModels.VoiceOf(ModelDownload.ButtonTitle(DownloadPhase.Failed, null, onDisk: false)));
        Assert.Equal(CellVoice.ChipBold, RewriteModels.VoiceOf(RewriteModels.StatusWord(RewriteStatus.InUse)));
        Assert.Equal(CellVoice.ChipBold, RewriteModels.VoiceOf(ModelDownload.ButtonTitle(DownloadPhase.Downloading, 0.456, onDisk: false)));
        Assert.Throws<ArgumentException>(() => RewriteModels.VoiceOf(ModelDownload.ActiveChip));
    }
}
