using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class UpdateManifestTests
{
    private const string Published =
        """{"latestVersion":"1.3.0","installerUrl":"https://updates.example/Inmost-win-x64.zip","sha256":"ab12","released":"2025-05-01"}""";

    private static readonly DateOnly Today = new(2025, 5, 2);

    /// <summary>Job 17 as Updater.Run checks at launch: no fresh cache, so the site is asked, the answer recorded for today, and the newer build offered; --update-test then reads the same offer from the cache.</summary>
    [Fact]
    public async Task NewerBuildIsFetchedRecordedAndOffered()
    {
        using var site = new LocalHttp(200, Published);
        using var http = new HttpClient();
        var path = Path.Combine(Scratch.Dir(), "updates", "windows.json");
        var cache = UpdateCheck.Read(path);
        Assert.False(UpdateCheck.IsFresh(cache, Today));
        var fresh = await UpdateCheck.FetchAsync(http, site.Url);
        UpdateCheck.Record(path, UpdateCheck.Kept(cache?.Manifest, fresh), Today);
        var offer = UpdateManifest.Offer(fresh, "1.2");
        Assert.Equal("Install Update 1.3.0…", offer?.MenuTitle);
        var cached = UpdateCheck.Read(path);
        Assert.True(UpdateCheck.IsFresh(cached, Today));
        Assert.Equal(offer, UpdateManifest.Offer(cached?.Manifest, "1.2"));
    }

    /// <summary>Offer compares numbers per component, pads the shorter version with zeros, and never offers an unparseable one.</summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.1", "1.2", false)]
    [InlineData("1.3-beta", "1.2", false)]
    public void OnlyANewerBuildIsOffered(string published, string current, bool offered) =>
        Assert.Equal(offered, UpdateManifest.Offer(UpdateManifest.Parse(Published.Replace("1.3.0", published)), current) is not null);

    /// <summary>A server error, a manifest missing a field, a body that is not JSON and no answer all fetch nothing, so Updater keeps its last answer.</summary>
    [Theory]
    [InlineData(500, Published)]
    [InlineData(200, """{"latestVersion":"9.0","installerUrl":"u","sha256":"s"}""")]
    [InlineData(200, "<html>")]
    [InlineData(0, "")]
    public async Task FailedFetchFetchesNothing(int status, string body)
    {
        using var site = status == 0 ? null : new LocalHttp(status, body);
        using var http = new HttpClient();
        Assert.Null(await UpdateCheck.FetchAsync(http, site?.Url ?? LocalHttp.Closed()));
    }

    /// <summary>A cached manifest never went through Parse, so Offer checks it is whole again; a cache that will not read is no cache.</summary>
    [Theory]
    [InlineData("""{"checked":"2025-05-02","manifest":{"latestVersion":"9.0"}}""")]
    [InlineData("not json")]
    public void BrokenCacheOffersNothing(string text)
    {
        var path = Path.Combine(Scratch.Dir(), "windows.json");
        File.WriteAllText(path, text);
        Assert.Null(UpdateManifest.Offer(UpdateCheck.Read(path)?.Manifest, "1.0"));
    }
}
