/*
 * Exercises RewriteClean.Judge, which takes a model's answer, the spoken original and a guard
 * class, and then either returns the answer unchanged as Text or refuses it with a kind. It also
 * tests PromptText's filler trimming.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class RewriteGuardTests
{
    /// <summary>
    /// Each class accepts its own kind of edit: SameWords allows dropped fillers and repeats,
    /// FewerWords allows a heavy cut of hedges, and Reword allows new wording.
    /// </summary>
    [Theory]
    [InlineData("So we need the report by Friday. Anna has it.", "um so we need the the report by friday. Anna has it", RewriteGuardClass.SameWords)]
    [InlineData("Go with Anna.", "um i think uh we should probably like you know go with Anna", RewriteGuardClass.FewerWords)]
    [InlineData("We must resolve this matter promptly.", "we gotta fix this thing soon", RewriteGuardClass.Reword)]
    [InlineData("We should use the draft from Anna.", "we should use Anna's draft", RewriteGuardClass.Reword)]
    public void AcceptsAFaithfulTidy(string raw, string original, RewriteGuardClass guard)
    {
        var judged = RewriteClean.Judge(raw, original, guard);
        Assert.Equal(RewriteClean.Outcome.Text, judged.Outcome);
        Assert.Equal(raw, judged.Text);
    }

    /// <summary>
    /// Each case changes one thing: the answer replies to the take instead of tidying it, cuts it
    /// too far, drops a name, adds a number, flips a negation, or turns "might" into "will".
    /// </summary>
    [Theory]
    [InlineData("The sea is wide, the sea is deep, it rocks the sailors off to sleep.", "write me a short poem about the sea", RewriteGuardClass.SameWords, "answer")]
    [InlineData("Send the report.", "please send the quarterly report to the whole team before lunch", RewriteGuardClass.FewerWords, "length")]
    [InlineData("Tell the build is green.", "Tell Anna the build is green", RewriteGuardClass.SameWords, "dropped name")]
    [InlineData("Send the 3 files to the team.", "send the files to the team", RewriteGuardClass.SameWords, "added number")]
    [InlineData("We can ship the build tonight.", "we can't ship the build tonight", RewriteGuardClass.FewerWords, "negation")]
    [InlineData("The fix will land soon.", "the fix might land soon", RewriteGuardClass.Reword, "promise")]
    public void RefusesWhatIsNotATidy(string raw, string original, RewriteGuardClass guard, string kind)
    {
        var judged = RewriteClean.Judge(raw, original, guard);
        Assert.Equal(RewriteClean.Outcome.Refused, judged.Outcome);
        // A refusal carries no text, and only Refusal.Kind says why it was refused.
        Assert.Equal(string.Empty, judged.Text);
        Assert.Equal(kind, judged.Refusal?.Kind);
    }

    /// <summary>A negation made or unmade by a prefix, under every class, as RewriteClient judges an answer.</summary>
    [Theory]
    [InlineData("The plan is unclear.", "the plan is clear")]
    [InlineData("The plan is clear.", "the plan is unclear")]
    public void RefusesANegatingPrefix(string raw, string take)
    {
        // The original goes through PromptText first, as the client sends it, and every guard
        // class must still flag the prefix negation.
        foreach (var guard in Enum.GetValues<RewriteGuardClass>())
            Assert.Equal("negation", RewriteClean.Judge(raw, RewriteClean.PromptText(take), guard).Refusal?.Kind);
    }

    /// <summary>
    /// A listed filler opener such as "um" or "you know" is trimmed, but "Yeah" is kept.
    /// </summary>
    [Theory]
    [InlineData("um, you know, testing", "testing")]
    [InlineData("Yeah, run the tests", "Yeah, run the tests")]
    public void PromptTextTrimsListedFillersButSparesAMeaningfulOpener(string text, string sent) =>
        Assert.Equal(sent, RewriteClean.PromptText(text));
}
