using System.Diagnostics;
using Inmost.Core;

namespace Inmost_Windows;

// The rewrite model's lifecycle on port 8021: starts the host with the chosen model file, checks
// that the host actually serves that file, and stops it again. A port answered by something this
// process did not start is left alone.
internal static class RewriteHost
{
    private static Process? _child;
    private static readonly object Gate = new();

    // Loaded, not the same thing as a live process: a process exists for a while before the
    // model is in memory. A client must never POST before this is true.
    private static bool _ready;
    private static string _loaded = string.Empty;

    /// <summary>
    /// Ready needs the loaded flag and also either our child still running or something answering
    /// on the port.
    /// </summary>
    public static bool Ready => _ready && Live();

    // The host was started but the model had not finished loading by the deadline.
    public static bool Starting { get; private set; }
    public const string StillLoading = "the model is still loading";

    // The file actually in memory, which is enough to tell a catalogue switch from a repeat.
    public static string Loaded => _loaded;
    public static string LastError { get; private set; } = string.Empty;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    // Looks in the engine folder first, then beside the app.
    public static string? Executable()
    {
        // The first file that exists wins, in this order.
        foreach (var candidate in new[]
        {
            Path.Combine(InmostPaths.EngineDir, "Inmost.Rewrite.exe"),
            Path.Combine(AppContext.BaseDirectory, "Inmost.Rewrite.exe"),
            Path.Combine(AppContext.BaseDirectory, "engine", "Inmost.Rewrite.exe"),
        })
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    // A file it already serves is no reason to spawn.
    public static async Task<bool> EnsureAsync(string? modelId, TimeSpan timeout)
    {
        var selected = RewriteCatalog.Find(modelId);
        if (selected is not RewriteModel model) { LastError = "no rewrite model is chosen"; return false; }
        var path = RewriteCatalog.PathOf(model.Id);
        if (!File.Exists(path)) { LastError = $"the {model.Name} weights are not on this PC"; return false; }
        // The weights must pass their integrity check before anything is spawned on them.
        if (await ModelFetcher.VerifyAsync(path, model.Sha256).ConfigureAwait(false) is { } integrity)
        {
            LastError = integrity;
            Log.Write($"rewrite: {path}: {integrity}");
            return false;
        }

        var wanted = Path.GetFileName(path);
        // The fast path needs the same full path already loaded, not just the same file name.
        if (_ready && Live() && string.Equals(_loaded, path, StringComparison.OrdinalIgnoreCase))
        {
            // The host can die between calls. Confirm with one cheap health read and respawn if
            // it no longer stands for us.
            var health = await HealthAsync().ConfigureAwait(false);
            // A ready host that serves another file falls through to the launch below.
            if (health is { Ready: true } current && Serves(current, wanted))
                return true;
            Log.Write("rewrite: the host stopped answering though it was ready; starting it again");
        }
        // File names are compared here, so the same weights under another folder do not count as a
        // switch.
        if (Live() && _loaded.Length > 0 && !string.Equals(Path.GetFileName(_loaded), wanted, StringComparison.OrdinalIgnoreCase))
        {
            // The port belongs to something. If it is ours, a catalogue switch replaces it; if it
            // is not, it is left alone.
            if (_child is { HasExited: false })
            {
                Log.Write($"rewrite: replacing {Path.GetFileName(_loaded)} with {wanted}");
                Stop();
                // Give the old engine up to three seconds to let go of the port.
                WaitQuiet(TimeSpan.FromSeconds(3));
            }
            else
            {
                LastError = "another rewrite model is already answering on this port";
                Log.Write($"rewrite: {LastError} (it serves {Path.GetFileName(_loaded)}, not {wanted})");
                return false;
            }
        }

        // Ready reads false for the whole load, so no client POSTs to a half-loaded model.
        _ready = false;
        Starting = true;
        LastError = string.Empty;
        // There are at most two launches: the first, and one retry after stopping our own child.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            Launch(path);
            // Nothing started and nothing answers: Launch has said why, and there is nothing to wait for.
            if (!Live()) break;
            var health = await WaitForModelAsync(wanted, timeout).ConfigureAwait(false);
            if (health is not null)
            {
                _ready = true;
                Starting = false;
                _loaded = path;
                LastError = string.Empty;
                LoadedNote(health.Value);
                return true;
            }
            // A host still loading at the deadline is left to load, so the caller can wait.
            if (LastError.Length == 0 || LastError == StillLoading) break;

            // Only our own running child serving another file is stopped and tried once more.
            if (_child is null or { HasExited: true }) break;
            Stop();
        }
        if (LastError.Length == 0) LastError = StillLoading;
        // Starting stays true only for a timeout while something is still alive, so a caller can
        // wait rather than give up.
        Starting = LastError == StillLoading && Live();
        Log.Write($"rewrite: not ready ({LastError}); the take went out as dictated");
        return false;
    }

    private static async Task<RewriteContract.RewriteHealth?> WaitForModelAsync(
        string wanted, TimeSpan timeout)
    {
        // The deadline is checked between polls, and each health read may take up to 3 s. A 10 s
        // timeout can therefore end around 13 s.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var health = await HealthAsync().ConfigureAwait(false);
            if (health is { Ready: true } current)
            {
                if (Serves(current, wanted))
                    return current;
                // A host that is ready with the wrong file will not change, so this returns at
                // once instead of polling on.
                LastError = $"the host is serving {Path.GetFileName(current.Model)} rather than {wanted}";
                Log.Write($"rewrite: {LastError}");
                return null;
            }
            await Task.Delay(RewriteContract.PollInterval).ConfigureAwait(false);
        }

        // A deadline is not a verdict: the model may still be loading, so say so rather than fail.
        LastError = StillLoading;
        return null;
    }

    private static void WaitQuiet(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        // Each round is a probe of up to 400 ms plus a 100 ms sleep. Three seconds allow at least
        // six rounds.
        while (DateTime.UtcNow < until && PortAnswers())
            Thread.Sleep(100);
    }

    private static bool Serves(RewriteContract.RewriteHealth health, string file)
        => string.Equals(Path.GetFileName(health.Model), file, StringComparison.OrdinalIgnoreCase);

    private static bool Live()
        => _child is { HasExited: false } || PortAnswers();

    private static void LoadedNote(RewriteContract.RewriteHealth health)
        => Log.Write($"rewrite: ready pid={health.Pid} model={Path.GetFileName(health.Model)} threads={health.Threads}");

    private static void Launch(string path)
    {
        lock (Gate)
        {
            // The lock and this check keep two concurrent callers from spawning two hosts.
            if (_child is { HasExited: false }) return;
            if (Executable() is not { } exe)
            {
                LastError = "the rewrite host is not installed";
                Log.Write($"rewrite: {LastError} (looked for Inmost.Rewrite.exe in {InmostPaths.EngineDir})");
                return;
            }
            if (PortAnswers())
            {
                // Something else already holds the port; leave it alone.
                LastError = $"port {RewriteContract.Port} is already answering; leaving it alone";
                Log.Write($"rewrite: {LastError}");
                return;
            }

            var info = EngineLaunch.StartInfo(exe, path, RewriteContract.Port, Path.GetDirectoryName(exe) ?? InmostPaths.EngineDir,
                new[] { "--idle-minutes", ((int)RewriteContract.IdleTimeout.TotalMinutes).ToString() }
            );
            try
            {
                var process = Process.Start(info);
                if (process is null) { LastError = "the rewrite host did not start"; return; }
                _child = process;
                Log.Write($"rewrite: launched pid={process.Id} file={Path.GetFileName(path)}");
                // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine so
                // that no early line is missed.
                process.OutputDataReceived += (_, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) Log.Write($"rewrite-host: {args.Data}"); };
                process.ErrorDataReceived += (_, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) Log.Write($"rewrite-host: {args.Data}"); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                LastError = $"could not start the rewrite host ({ex.GetType().Name})";
                Log.Write($"rewrite: {LastError}: {ex.Message}");
            }
        }
    }

    // Only says that something answers on the port, not what it is.
    private static bool PortAnswers()
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // A connect still pending after 400 ms counts as no answer. A refused connection
            // throws and is caught as false.
            return client.ConnectAsync("127.0.0.1", RewriteContract.Port).Wait(TimeSpan.FromMilliseconds(400))
                && client.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async Task<RewriteContract.RewriteHealth?> HealthAsync()
    {
        var token = EngineToken.Ensure();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(new Uri(RewriteContract.BaseUrl(RewriteContract.Port)), RewriteContract.Health.TrimStart('/')));
            if (token.Length > 0)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return RewriteContract.ParseHealth(raw);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    // Ask the host to quit, then give it two seconds before killing the whole tree.
    public static void Stop()
    {
        var token = EngineToken.Ensure();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(new Uri(RewriteContract.BaseUrl(RewriteContract.Port)), "quit"));
            if (token.Length > 0)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // This is a synchronous send that waits only for headers. The response itself is not
            // used.
            using var response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (Exception)
        {
            // Nothing answering is already the outcome, and Kill then has nothing to kill.
        }
        lock (Gate)
        {
            if (_child is { HasExited: false } process)
            {
                // The process can exit between the check and Kill, so exceptions here are ignored.
                try { if (!process.WaitForExit(2000)) process.Kill(entireProcessTree: true); }
                catch (Exception) { }
            }
            // The Process object holds a handle and the redirected pipes, so it is released too.
            var ended = _child;
            _child = null;
            ended?.Dispose();
        }
        // State is cleared even when a host this process did not start still answers on the port.
        _ready = false;
        _loaded = string.Empty;
        Starting = false;
    }
}
