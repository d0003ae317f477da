using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class SetupRepeatTests
{
    /// <summary>Job 21's "Set up again" as the page runs it, with the models folder read from disk: every step in order, and what is missing named.</summary>
    [Fact]
    public void SetUpAgainNamesWhatIsMissing()
    {
        var models = Scratch.Dir();
        File.WriteAllBytes(Path.Combine(models, "GGML-BASE.EN.BIN"), []);
        var result = SetupRepeat.Run(new(false, false, "", ModelFolderReading.Read(models), "base.en", GrantReading.Denied, LoginReading.Off));
        Assert.Equal(SetupRepeat.StepIds, result.Steps.Select(step => step.Id));
        Assert.Equal(["NOT INSTALLED", "INSTALLED", "DENIED", "OFF"], result.Steps.Select(step => step.Value));
        Assert.Equal(("2 MISSING", "Missing: engine and microphone. Each one has its own row below."), (result.Headline, result.Sentence));
    }

    /// <summary>All set only when every step reads; a step that could not be read makes it NOT CHECKED, even beside a missing one.</summary>
    [Theory]
    [InlineData(true, true, "ALL SET", "Everything a dictation needs is in place.")]
    [InlineData(true, false, "NOT CHECKED", "Some of the setup could not be read, so nothing is claimed about it.")]
    [InlineData(false, false, "NOT CHECKED", "Missing: engine. Each one has its own row below; the rest could not be read.")]
    public void HeadlineWeighsUnreadSteps(bool host, bool folderRead, string headline, string sentence)
    {
        var folder = folderRead ? new ModelFolderReading([], null) : new ModelFolderReading(null, "denied");
        var result = SetupRepeat.Run(new(host, false, "", folder, "", GrantReading.Granted, LoginReading.On));
        Assert.Equal((headline, sentence), (result.Headline, result.Sentence));
    }
}
