using System.Text;
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

[Collection(InmostRoot.Name)]
public class ModelFetcherTests
{
    private static readonly byte[] Weights = Encoding.ASCII.GetBytes("model weights for a test");

    private static string Sha(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Job 12 as ModelDownloads.Start fetches a speech model onto DestinationOf, and a language then finds it.</summary>
    [Fact]
    public async Task SpeechModelLandsWhereTheEngineLoadsIt()
    {
        using var root = new InmostRoot();
        using var host = new LocalHttp(200, Weights);
        var shares = new List<double?>();
        using var fetcher = new ModelFetcher();
        Assert.Equal(Weights.Length, await fetcher.FetchAsync(host.Url + "ggml-base.bin", ModelFetcher.DestinationOf("base"), null, shares.Add));
        Assert.Equal([null, 1.0], shares);
        Assert.Equal(["base"], ModelFolderReading.Read(InmostPaths.ModelsDir).Ids);
        Assert.Equal(new SettingsEdit("base", "de", false), EngineSwitch.AfterLanguage("tiny.en", "", "de", EngineCatalog.MultilingualOnDisk()));
    }

    /// <summary>Job 10 as ModelDownloads.StartRewrite fetches a rewrite file, checked against its row's hash, onto RewriteCatalog.PathOf.</summary>
    [Fact]
    public async Task RewriteFileIsCheckedAndOnDisk()
    {
        using var root = new InmostRoot();
        using var host = new LocalHttp(200, Weights);
        var model = RewriteCatalog.Recommended with { Sha256 = Sha(Weights) };
        Assert.StartsWith("Not on disk yet", RewriteCatalog.StateNote(model));
        using var fetcher = new ModelFetcher();
        await fetcher.FetchAsync(host.Url + model.FileName, RewriteCatalog.PathOf(model.Id), model.Sha256, null);
        Assert.Equal("On disk, 0 MB.", RewriteCatalog.StateNote(model));
        Assert.Null(await ModelFetcher.VerifyAsync(RewriteCatalog.PathOf(model.Id), model.Sha256));
    }

    /// <summary>A refusal, a body cut short and bytes that are not the row's each fail the fetch with a sentence and leave no file under the model's name.</summary>
    [Theory]
    [InlineData(404, null, typeof(HttpRequestException), "The model host did not answer")]
    [InlineData(200, 1000L, typeof(IOException), "The download stopped")]
    [InlineData(200, null, typeof(InvalidDataException), "The download stopped")]
    public async Task FailedFetchLeavesNoModel(int status, long? length, Type error, string sentence)
    {
        using var root = new InmostRoot();
        using var host = new LocalHttp(status, Weights, length);
        var destination = RewriteCatalog.PathOf(RewriteCatalog.Default);
        using var fetcher = new ModelFetcher();
        var thrown = await Assert.ThrowsAnyAsync<Exception>(() => fetcher.FetchAsync(host.Url, destination, Sha([1]), null));
        Assert.IsAssignableFrom(error, thrown);
        Assert.StartsWith(sentence, ModelFetcher.SentenceOf(thrown));
        Assert.False(File.Exists(destination));
    }

    /// <summary>A copy already on disk is verified instead of fetched again: a matching one is kept, a wrong one removed.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CopyOnDiskIsVerifiedNotFetched(bool intact)
    {
        using var root = new InmostRoot();
        var path = RewriteCatalog.PathOf(RewriteCatalog.Default);
        Directory.CreateDirectory(InmostPaths.ModelsDir);
        File.WriteAllBytes(path, intact ? Weights : [1, 2, 3]);
        using var fetcher = new ModelFetcher();
        var fetch = fetcher.FetchAsync(LocalHttp.Closed(), path, Sha(Weights), null);
        if (intact) Assert.Equal(Weights.Length, await fetch);
        else await Assert.ThrowsAsync<InvalidDataException>(() => fetch);
        Assert.Equal(intact, File.Exists(path));
    }
}
