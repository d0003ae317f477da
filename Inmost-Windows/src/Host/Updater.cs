using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Inmost.Core;

namespace Inmost_Windows.Host
{
    // Asks the download server whether the installed build is the latest one, once per launch.
    //
    // There is no prompt and no dialog. The answer lands on the tray icon's menu, and Install is run
    // only when the user asks for it.
    internal sealed partial class Updater
    {
        private readonly string _current;
        private volatile UpdateOffer? _offer;

        public Action<Action> Post { get; set; } = action => action();

        public Updater(string current) => _current = current;

        public UpdateOffer? Offer => _offer;

        public Action? Quit { get; set; }
        public Action? Changed { get; set; }

        /// <summary>
        /// Each call starts a new thread and check, so call it once per launch.
        /// </summary>
        public void Start(bool mayFetch)
        {
            new Thread(() => Run(mayFetch)) { IsBackground = true, Name = "inmost-update" }.Start();
        }

        private void Run(bool mayFetch)
        {
            try
            {
                // UpdateCheck decides from the cached record and the local date whether to go to
                // the network. With mayFetch false, only the cache is used.
                var today = DateOnly.FromDateTime(DateTime.Now);
                var cache = UpdateCheck.Read(InmostPaths.UpdateFile);
                var manifest = cache?.Manifest;
                var answer = "cached";
                if (mayFetch && !UpdateCheck.IsFresh(cache, today))
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    // Blocking is confined to this background thread. A null result is logged as
                    // unreachable, and the cached manifest stays in use.
                    var fresh = UpdateCheck.FetchAsync(client, "https://updates.example/windows.json", default).GetAwaiter().GetResult();
                    // Today is recorded even when the fetch returns null, with whatever Kept picks
                    // from the old and new manifests.
                    UpdateCheck.Record(InmostPaths.UpdateFile, UpdateCheck.Kept(manifest, fresh), today);
                    if (fresh != null) manifest = fresh;
                    answer = fresh == null ? "unreachable" : "network";
                }
                _offer = UpdateManifest.Offer(manifest, _current);
                Log.Write($"update: current={_current} published={manifest?.LatestVersion ?? "none"} " +
                    $"answer={answer} offer={_offer?.Version ?? "none"}");
                // Changed runs only when there is an offer, and through Post, on the host's thread.
                if (_offer != null && Changed is { } changed) Post(changed);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Log.Write($"update: check stopped {error.GetType().Name}: {error.Message}");
            }
        }

        public void Install()
        {
            // The offer is read once so the check and the install use the same one.
            var offer = _offer;
            if (offer == null) return;
            Log.Write($"update: install version={offer.Version} url={offer.InstallerUrl}");
            _ = Task.Run(() => { InstallAsync(offer); });
        }
    }
}
