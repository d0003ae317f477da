/*
 * Builds a two-file install in a scratch folder and writes its manifest, then checks that
 * ArtifactManifest.Verify returns no problems for the untouched install and one line per kind of
 * tampering. The digest of the manifest text must equal the hash of the written file, so either
 * one can stand for the manifest.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class ArtifactManifestTests
{
    /// <summary>
    /// Each call makes a fresh folder with one file at the root and one under engine, so a manifest
    /// of it lists exactly two files.
    /// </summary>
    private static string Install()
    {
        var install = Scratch.Dir();
        Directory.CreateDirectory(Path.Combine(install, "engine"));
        File.WriteAllText(Path.Combine(install, "Inmost.exe"), "app");
        File.WriteAllText(Path.Combine(install, "engine", "Inmost.Asr.exe"), "engine");
        return install;
    }

    /// <summary>Job 25 as --manifest writes an install's manifest and --artifact-verify checks the install against it.</summary>
    [Fact]
    public void WrittenManifestVerifiesItsInstall()
    {
        var install = Install();
        var written = ArtifactManifest.Write(install, Path.Combine(Scratch.Dir(), ArtifactManifest.FileName));
        var text = File.ReadAllText(written);
        // One non-empty line per file that Install created.
        Assert.Equal(2, text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Empty(ArtifactManifest.Verify(install, text));
        // Hashing the saved file and digesting its text give the same value.
        Assert.Equal(ArtifactManifest.Hash(written), ArtifactManifest.Digest(text));
    }

    /// <summary>A changed file, a missing one, an extra one and a manifest that lists nothing each fail the check with their own line.</summary>
    [Theory]
    [InlineData("changed", "Inmost.exe is ")]
    [InlineData("short", "Inmost.exe is ")]
    [InlineData("missing", "engine/Inmost.Asr.exe is listed but not in the install")]
    [InlineData("extra", "extra.dll is in the install but not in the build's manifest")]
    [InlineData("empty", "the manifest lists no files")]
    public void TamperedInstallFails(string change, string problem)
    {
        var install = Install();
        // "empty" is a manifest of a lone newline, and "short" is one line whose hash abc cannot
        // match Inmost.exe. Every other case lists the install as Install left it, before any
        // change below.
        var text = change switch { "empty" => "\n", "short" => "abc  Inmost.exe\n", _ => ArtifactManifest.Text(install) };
        // These edits come after the manifest text is taken, so the text describes the install as
        // it was before the edit.
        if (change == "changed") File.AppendAllText(Path.Combine(install, "Inmost.exe"), "!");
        if (change == "missing") File.Delete(Path.Combine(install, "engine", "Inmost.Asr.exe"));
        if (change == "extra") File.WriteAllText(Path.Combine(install, "extra.dll"), "x");
        // Only the start of a problem line is matched, because the changed and short lines go on
        // past "Inmost.exe is ".
        Assert.Contains(ArtifactManifest.Verify(install, text), line => line.StartsWith(problem, StringComparison.Ordinal));
    }
}
