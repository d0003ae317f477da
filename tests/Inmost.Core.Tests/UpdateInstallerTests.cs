/*
 * Walks the update install path. It builds an offer from a manifest naming a newer version and
 * picks a per-version folder under a temp root. It downloads the zip through a handler that
 * returns fixed bytes and checks the SHA-256. It unpacks into the app folder, replacing what was
 * there, and builds the installer script's arguments. Further tests check three things. A hash
 * mismatch leaves no file behind. Only absolute https addresses are followed. A version string
 * cannot climb out of the temp root.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

/// <summary>The offer-to-install path the app's Updater runs: folder, download and check, unpack, arguments.</summary>
public sealed class UpdateInstallerTests : IDisposable
{
    /// <summary>
    /// Unique per test instance; the "N" format writes the GUID without hyphens.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "inmost-update-tests-" + Guid.NewGuid().ToString("N"));

    public UpdateInstallerTests() => Directory.CreateDirectory(_temp);

    /// <summary>
    /// The recursive delete removes every folder and file the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>Serves one fixed body for every request, in place of the update site.</summary>
    private sealed class Site(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// The request is ignored: every call gets 200 with the same body, so no URL in the offer
        /// reaches the network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    /// <summary>
    /// Builds an in-memory zip with two entries, each holding its own name as text.
    /// </summary>
    private static byte[] AppZip()
    {
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray, because ZipArchive writes its central
        // directory on dispose; reading the stream earlier gives an incomplete zip.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "Inmost.exe", "install.ps1" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(name);
            }
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The manifest names 1.2 against a current 1.1, so Offer returns a value and the
    /// null-forgiving operator holds.
    /// </summary>
    private static UpdateOffer OfferFor(string sha256) =>
        UpdateManifest.Offer(UpdateManifest.Parse(
            $$"""{"latestVersion":"1.2","installerUrl":"https://updates.example/{{UpdateInstaller.ZipName}}","sha256":"{{sha256}}","released":"2025-01-01"}"""),
            "1.1")!;

    [Fact]
    public async Task OfferDownloadsUnpacksAndNamesTheInstallerArguments()
    {
        var body = AppZip();
        // The expected hash is taken from the exact bytes Site serves, so the download check
        // passes.
        var offer = OfferFor(Convert.ToHexString(SHA256.HashData(body)));
        Assert.True(UpdateInstaller.IsWebAddress(offer.InstallerUrl));

        var folder = UpdateInstaller.Folder(_temp, offer.Version);
        // Version 1.2 gives the folder "Inmost-update-1.2" directly under the temp root.
        Assert.Equal(Path.Combine(_temp, "Inmost-update-1.2"), folder);
        var zip = UpdateInstaller.ZipPath(folder);
        Directory.CreateDirectory(folder);
        using var client = new HttpClient(new Site(body));
        await Download.ToFileAsync(client, offer.InstallerUrl, zip, offer.Sha256);

        // A file left by an earlier unpack of this version must not mix into the new app.
        var from = UpdateInstaller.AppPath(folder);
        Directory.CreateDirectory(from);
        // A leftover file in the app folder; after Extract only the two zip entries remain, so
        // Extract clears the target first.
        File.WriteAllText(Path.Combine(from, "stale.dll"), "old");
        UpdateInstaller.Extract(zip, from);
        Assert.Equal(new[] { "Inmost.exe", "install.ps1" },
            Directory.GetFiles(from).Select(Path.GetFileName).Order().ToArray());

        var script = Path.Combine(from, "install.ps1");
        // Each flag is looked up by name and its value is the next element, so the order of the
        // flag pairs is not fixed by this test.
        var arguments = UpdateInstaller.InstallArguments(script, from, @"C:\Users\me\Inmost", 4321);
        Assert.Equal(script, arguments[arguments.ToList().IndexOf("-File") + 1]);
        Assert.Equal(from, arguments[arguments.ToList().IndexOf("-From") + 1]);
        Assert.Equal(@"C:\Users\me\Inmost", arguments[arguments.ToList().IndexOf("-InstallRoot") + 1]);
        Assert.Equal("4321", arguments[arguments.ToList().IndexOf("-WaitFor") + 1]);
        Assert.Contains("-Start", arguments);
    }

    [Fact]
    public async Task ZipThatDoesNotMatchTheOfferIsRefusedAndRemoved()
    {
        // The hash is of other bytes, so the served zip cannot match.
        var offer = OfferFor(Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })));
        var folder = UpdateInstaller.Folder(_temp, offer.Version);
        var zip = UpdateInstaller.ZipPath(folder);
        Directory.CreateDirectory(folder);
        using var client = new HttpClient(new Site(AppZip()));

        await Assert.ThrowsAsync<InvalidDataException>(() => Download.ToFileAsync(client, offer.InstallerUrl, zip, offer.Sha256));
        // After the failed check the folder is empty, so the downloaded zip was deleted.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void OnlyAnAbsoluteHttpsAddressIsFollowed()
    {
        // A plain http address, a file URI and a relative path are all rejected.
        Assert.False(UpdateInstaller.IsWebAddress("http://updates.example/" + UpdateInstaller.ZipName));
        Assert.False(UpdateInstaller.IsWebAddress("file:///C:/Temp/" + UpdateInstaller.ZipName));
        Assert.False(UpdateInstaller.IsWebAddress("/" + UpdateInstaller.ZipName));
    }

    [Fact]
    public void VersionCannotLeaveTheTempFolder()
    {
        // Both "1.2/../.." and ".." resolve to a direct child of the temp root, and "/" gives
        // "Inmost-update-build".
        Assert.Equal(_temp, Path.GetDirectoryName(Path.GetFullPath(UpdateInstaller.Folder(_temp, "1.2/../.."))));
        Assert.Equal(_temp, Path.GetDirectoryName(Path.GetFullPath(UpdateInstaller.Folder(_temp, ".."))));
        Assert.Equal(Path.Combine(_temp, "Inmost-update-build"), UpdateInstaller.Folder(_temp, "/"));
    }
}
