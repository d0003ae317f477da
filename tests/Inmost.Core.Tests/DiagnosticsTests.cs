using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class DiagnosticsTests
{
    /// <summary>Job 19 as AdvancedPage reads the data folder: recordings, kept takes, speech and rewrite models, the log and the last take, on the ids the panel asks for.</summary>
    [Fact]
    public void DataFolderIsCounted()
    {
        var root = Scratch.Dir();
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        Directory.CreateDirectory(Path.Combine(root, "models"));
        File.WriteAllBytes(Path.Combine(root, "logs", "take-20250101-000000.wav"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(root, "logs", "inmost.log"), new byte[300]);
        File.WriteAllBytes(Path.Combine(root, "models", "qwen.gguf"), new byte[3 << 20]);
        File.WriteAllBytes(Path.Combine(root, "models", "ggml-base.en.bin"), new byte[1 << 20]);
        new TakeHistory(Path.Combine(root, TakeHistory.FileName)).Keep("hello", "1", DateTimeOffset.Now, _ => { });
        var timing = new TakeTiming { Outcome = TakeTiming.Inserted, Stages = [new("press", 0), new("paste", 412)] };
        var numbers = Diagnostics.Read(root, "1.2.0", "abc123", timing);
        Assert.Equal(
            ["recordings=1 · 2 KB", "kept=1 · 1 KB", "models=2 · 4 MB", "log=1 KB", "last-take=0.41 s, inserted", "version=1.2.0", "build=abc123"],
            Diagnostics.Rows(numbers).Select(row => $"{row.Id}={row.Value}"));
        Assert.Equal("1 KEPT", Diagnostics.Summary(numbers));
    }

    /// <summary>A fresh install, with no folder at all, reads none of anything rather than failing.</summary>
    [Fact]
    public void MissingFolderReadsNone()
    {
        var numbers = Diagnostics.Read(Path.Combine(Scratch.Dir(), "absent"), "1.2.0", "abc123", null);
        Assert.Equal(["None · 0 MB", "None · 0 MB", "None · 0 MB", "0 MB", "—"], Diagnostics.Rows(numbers).Take(5).Select(row => row.Value));
        Assert.Equal("NOTHING KEPT YET", Diagnostics.Summary(numbers));
    }

    /// <summary>A size reads in one unit: nothing as 0 MB, a small file as at least 1 KB, binary MB below 1024, then GB.</summary>
    [Theory]
    [InlineData(0, "0 MB")]
    [InlineData(300, "1 KB")]
    [InlineData(1_073_479_680, "1024 MB")]
    [InlineData(1_624_555_275, "1.5 GB")]
    public void SizeReadsInOneUnit(long bytes, string text) => Assert.Equal(text, Diagnostics.Text(bytes));
}
