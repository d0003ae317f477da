using System.Diagnostics;
using Inmost.Core;

namespace Inmost_Windows.Host;

// The install half of Updater: the offered zip is fetched, checked and unpacked, and the new build's
// install.ps1 replaces this one once this process has gone.
internal sealed partial class Updater
{
    /// <summary>
    /// Runs off the UI thread and its task is never awaited, so every failure is caught and logged
    /// here. Any step that fails returns before Quit, which leaves the running app as it was.
    /// </summary>
    private async Task InstallAsync(UpdateOffer offer)
    {
        try
        {
            // The manifest came over the network, so an address that is not https is not followed.
            if (!UpdateInstaller.IsWebAddress(offer.InstallerUrl))
            {
                Log.Write($"update: install refused, not an https address url={offer.InstallerUrl}");
                return;
            }
            var folder = UpdateInstaller.Folder(Path.GetTempPath(), offer.Version);
            var zip = UpdateInstaller.ZipPath(folder);
            Directory.CreateDirectory(folder);
            // The timeout covers only the wait for the headers; the body streams for as long as it takes.
            using (var client = new HttpClient())
            {
                // Download checks the bytes against the offer's SHA-256 and deletes a mismatch
                // before it takes the zip's name.
                var bytes = await Download.ToFileAsync(client, offer.InstallerUrl, zip, offer.Sha256,
                    "the zip that arrived is not the one the manifest names").ConfigureAwait(false);
                Log.Write($"update: downloaded bytes={bytes} to {zip}");
            }
            var from = UpdateInstaller.AppPath(folder);
            UpdateInstaller.Extract(zip, from);
            // The script is the new build's own, taken from the zip, so the installer matches the
            // files it installs. The install root is the data folder that holds app\Inmost.exe.
            var script = Path.Combine(from, "install.ps1");
            if (!File.Exists(script))
            {
                Log.Write($"update: install stopped, the zip holds no {script}");
                return;
            }
            var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in UpdateInstaller.InstallArguments(script, from, InmostPaths.Root, Environment.ProcessId))
                start.ArgumentList.Add(argument);
            using var installer = Process.Start(start);
            if (installer == null)
            {
                Log.Write("update: install stopped, powershell did not start");
                return;
            }
            // The script waits for this process to end before it copies, so the app quits now.
            Log.Write($"update: installer started pid={installer.Id} from={from}, quitting");
            Post(() => Quit?.Invoke());
        }
        catch (Exception error)
        {
            Log.Write($"update: install stopped {error.GetType().Name}: {error.Message}");
        }
    }
}
