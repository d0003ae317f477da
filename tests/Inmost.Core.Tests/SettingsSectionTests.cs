using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class SettingsSectionTests
{
    /// <summary>Job 7: MainPage builds the rail from All, one header per group, and finds the
    /// page for its section id; feedback has no section.</summary>
    [Fact]
    public void RailShowsEachGroupOnceAndFindsItsPages()
    {
        var headers = SettingsSection.All.Where((section, i) => i == 0 || section.Group != SettingsSection.All[i - 1].Group);
        Assert.Equal(SettingsSection.Groups, headers.Select(section => section.Group));
        Assert.Equal("History", SettingsSection.Find("HISTORY")?.Label);
        Assert.Null(SettingsSection.Find("feedback"));
    }
}
