using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using ComInterop = System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Inmost.Core;
using WinRT;
using static Inmost_Windows.Kit;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.Networking.Sockets;
using Windows.Security.Authentication.Web;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.Web.Http;
using Windows.Web.Http.Headers;
using Windows.Web;
using WinRT.Interop;
using Windows.Media.Playback;
using Process = System.Diagnostics.Process;


namespace Inmost_Windows;
/// <summary>
/// Fraction is null when no share is known. Failure is empty except in the Failed phase.
/// </summary>
internal readonly record struct DownloadRow(DownloadPhase Phase, double? Fraction, string Failure);

/// <summary>
/// One progress line per id, so the model page can ask any time whether its file is coming
/// down, came down, or did not.
/// </summary>
internal sealed class ModelDownloads
{
    private readonly object _sync = new object();
    /// <summary>
    /// Ids that differ only in case share one row and count as the same download.
    /// </summary>
    private readonly Dictionary<string, DownloadRow> _rows = new Dictionary<string, DownloadRow>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The id holding the single download slot, or null when the slot is free. Only one fetch runs
    /// at a time across both model kinds.
    /// </summary>
    private string? _running;

    /// <summary>May be raised on a background thread; the page marshals before it reads.</summary>
    public event Action? Changed;

    public DownloadRow StateOf(string id)
    {
        lock (_sync)
            return _rows.TryGetValue(id, out DownloadRow row) ? row : new DownloadRow(DownloadPhase.Idle, null, string.Empty);
    }

    /// <summary>
    /// Starts fetching one ASR model. A second request while a download is still running is
    /// refused rather than queued behind it.
    /// </summary>
    public void Start(string id, EngineModel model)
    {
        if (!Claim(id))
            return;
        Log.Write("download: start " + id + " from " + ModelDownload.UrlFor(model.FileName));
        // Raised after the claim, outside the lock, so the page sees Running before any bytes
        // arrive.
        Changed?.Invoke();
        Run(
            id,
            fetcher => fetcher.FetchAsync(model, share => Progress(id, share)),
            () => ModelFetcher.DestinationOf(id));
    }

    /// <summary>
    /// The same for one rewrite model, with its own URL, path and checksum.
    /// </summary>
    public void StartRewrite(RewriteModel model)
    {
        if (!Claim(model.Id))
            return;
        Log.Write("download: start " + model.Id + " from " + model.Url);
        Changed?.Invoke();
        Run(
            model.Id,
            fetcher => fetcher.FetchAsync(model.Url, RewriteCatalog.PathOf(model.Id), model.Sha256, share => Progress(model.Id, share)),
            () => RewriteCatalog.PathOf(model.Id));
    }

    /// <summary>
    /// Takes the one download slot, or returns false when a download is already running. Done
    /// under the lock, so two taps a breath apart cannot both start a fetch.
    /// </summary>
    private bool Claim(string id)
    {
        lock (_sync)
        {
            // Refused while any download holds the slot, or while this id's row still reads
            // Downloading.
            if (_running is not null || (_rows.TryGetValue(id, out DownloadRow current) && current.Phase == DownloadPhase.Downloading))
                return false;
            _running = id;
            // The fraction stays null until the fetcher reports its first share.
            _rows[id] = new DownloadRow(DownloadPhase.Downloading, null, string.Empty);
        }
        return true;
    }

    private void Progress(string id, double? share)
    {
        lock (_sync)
            _rows[id] = new DownloadRow(DownloadPhase.Downloading, share, string.Empty);
        // Raised outside the lock so handlers never run while it is held.
        Changed?.Invoke();
    }

    private void Run(string id, Func<ModelFetcher, Task<long>> fetch, Func<string> destination)
    {
        // Fire and forget: failures become a Failed row inside, not a faulted task that someone
        // awaits.
        _ = Task.Run(async () =>
        {
            using ModelFetcher fetcher = new ModelFetcher();
            try
            {
                long bytes = await fetch(fetcher).ConfigureAwait(false);
                lock (_sync)
                    _rows[id] = new DownloadRow(DownloadPhase.Done, null, string.Empty);
                Log.Write("download: done " + id + " bytes=" + bytes + " at " + destination());
            }
            catch (Exception failed)
            {
                string sentence = Sentence(failed);
                lock (_sync)
                    _rows[id] = new DownloadRow(DownloadPhase.Failed, null, sentence);
                Log.Write("download: failed " + id + " " + failed.GetType().Name + ": " + failed.Message);
            }
            finally
            {
                // The slot is freed on success and on failure alike. Changed fires after that, so
                // the page sees the final phase with the slot already free.
                lock (_sync)
                    _running = null;
                Changed?.Invoke();
            }
        });
    }

    /// <summary>
    /// A checksum miss is said in its own words: by then the file is gone, so the line says
    /// the download is the thing to repeat.
    /// </summary>
    private static string Sentence(Exception error) =>
        error is InvalidDataException
            ? "The file that arrived does not match the checksum this page shows for it, so it was deleted."
            : ModelFetcher.SentenceOf(error);
}
