using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Inmost.Core;

/// <summary>
/// Talks to the local engine - <c>Inmost.Asr.exe</c>, a host that serves this
/// contract over loopback HTTP.
///
/// It makes the /v1/audio/transcriptions request and does not know or care what is
/// behind the port.
/// </summary>
public sealed class EngineClient : IDisposable
{
    /// <summary>
    /// One client serves every request, so its four-minute timeout bounds a health probe as much as
    /// a long transcription.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Our own engine process; null when we have not started one or after Stop. Owned reads it.
    /// </summary>
    private Process? _child;

    /// <summary>What <see cref="LastError"/> says before any start.</summary>
    public const string NotStarted = "not started";

    /// <summary>
    /// The last failure line Note wrote. A successful probe clears it, so the same failure is
    /// logged again after a recovery.
    /// </summary>
    private string _probeNote = string.Empty;
    private readonly List<string> _recent = new();
    /// <summary>
    /// Serialises the launch-or-wait step in EnsureAsync, so two callers cannot each start a child
    /// on the same port.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Turns the wanted model into the one to serve; null when there is no model file.</summary>
    public Func<string, string?> Resolve { get; set; } = EngineCatalog.Resolve;

    /// <summary>The model the engine last said it serves.</summary>
    public string Model { get; private set; } = string.Empty;

    /// <summary>Why the engine failed to work, as far as we can tell.</summary>
    public string LastError { get; private set; } = NotStarted;

    /// <summary>The start last made.</summary>
    /// <remarks>
    /// Kept apart from the log line so a caller can say what it cost - "switching:
    /// 5.3s - stop 2.3s + load 2.9s" - without parsing our own log format.
    /// </remarks>
    public EngineStart LastStart { get; private set; } = EngineStart.None;

    /// <summary>
    /// Lets a test run the app without the model, and without a child process.
    /// </summary>
    /// <remarks>
    /// The argument is the model the caller wants. Returning <c>null</c> ends the
    /// start as failed.
    /// </remarks>
    public Func<string, Process?> Launch { get; set; }

    /// <summary>Whether the engine answered the last probe.</summary>
    public bool Ready { get; private set; }

    /// <summary>
    /// The languages the serving model can hear, asked once and cached. Empty
    /// until asked, until an engine is up, and when the host gave none.
    /// </summary>
    public IReadOnlyList<EngineLanguage> Languages { get; private set; } = [];

    /// <summary>
    /// Why <see cref="Languages"/> is empty - read by the About page, which knows
    /// the engine is up (there are models in its list) and must not say it is not.
    /// </summary>
    /// <remarks>
    /// <c>"not asked yet"</c> until there is an answer to show.
    /// </remarks>
    public string LanguagesProblem { get; private set; } = "not asked yet";

    public EngineClient(Uri? baseUrl = null)
    {
        _http = new HttpClient
        {
            BaseAddress = baseUrl ?? new Uri(EngineContract.BaseUrl),
            Timeout = TimeSpan.FromMinutes(4),
        };
        // The default launcher; a test swaps it for one that starts nothing.
        Launch = StartEngine;
    }

    /// <summary>
    /// The engine's languages, making the request on the first call after an
    /// engine comes up - otherwise the combo lists only Auto until Settings is
    /// opened.
    /// </summary>
    /// <param name="cancel">
    /// The app passes its shutdown token: an answer that comes after the app is
    /// gone is work nobody is waiting for.
    /// </param>
    public async Task<IReadOnlyList<EngineLanguage>> AskLanguagesAsync(
        CancellationToken cancel = default)
    {
        // Only a non-empty list is cached. A failed or empty answer leaves Languages empty, so the
        // next call asks again.
        if (Languages.Count > 0)
        {
            return Languages;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/languages");
            Authorise(request);
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LanguagesProblem = $"the engine answered {(int)response.StatusCode}";
                Log.Write($"engine: languages failed {LanguagesProblem}");
                return Languages;
            }

            var codes = EngineContract.ParseLanguages(
                await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
            // An empty list counts as a failure, so nothing is cached and the next call retries.
            if (codes.Length is 0)
            {
                LanguagesProblem = "the engine named no languages";
                Log.Write($"engine: languages failed {LanguagesProblem}");
                return Languages;
            }

            Languages = EngineLanguage.From(codes);
            // An empty LanguagesProblem means there is a list to show.
            LanguagesProblem = string.Empty;
            Log.Write($"engine: languages={Languages.Count}");
            return Languages;
        }
        catch (Exception error)
        {
            // The shutdown token's cancellation also lands here and is recorded like any other
            // failure.
            LanguagesProblem = $"the engine did not answer ({error.GetType().Name})";
            Log.Write($"engine: languages failed {error.GetType().Name}: {error.Message}");
            return Languages;
        }
    }

    /// <summary>
    /// The engine host, if it is installed.
    /// </summary>
    public string? Executable() => EngineHost.Located();

    private Process? StartEngine(string model)
    {
        var executable = Executable();
        if (executable is null)
        {
            LastError = "the engine host is not installed";
            Log.Write($"engine: {LastError} " +
                      $"(looked for {EngineHost.FileName} in {InmostPaths.EngineDir})");
            return null;
        }

        // The host reads the token file itself, so it does not have to arrive by
        // argument and turn up in a process listing.
        var child = Process.Start(EngineLaunch.StartInfo(
            executable, EngineCatalog.PathOf(model), EngineContract.Port, InmostPaths.EngineDir));
        // No process means no child to watch; the caller sees null and the start fails.
        if (child is null)
        {
            LastError = "the engine did not start";
            return null;
        }

        Log.Write($"engine: launched pid={child.Id} model={model} {Path.GetFileName(executable)}");

        // Console.WriteLine in the host is what lands here.
        child.OutputDataReceived += (_, args) =>
        {
            // Blank lines are dropped so the log is not padded with empty rows.
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                Forward(args.Data);
            }
        };
        child.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                Forward(args.Data);
            }
        };

        // Both redirected pipes must be read. An unread pipe can fill up and stall the host on its
        // next write.
        child.BeginOutputReadLine();
        child.BeginErrorReadLine();
        return child;
    }

    /// <summary>
    /// Make sure an engine is up, serving <paramref name="preferredModel"/>.
    /// Starts one if none of ours is there; switches if one is serving the wrong
    /// model.
    /// </summary>
    /// <remarks>
    /// Only our own child can be asked to change, because the child owns the
    /// model and its whole lifetime - there is no message to send a running
    /// process. While something else serves the port we can only report that and
    /// leave the port alone; starting our own would fail on that port and forget
    /// the child.
    /// </remarks>
    public async Task<bool> EnsureAsync(string preferredModel, TimeSpan? timeout = null)
    {
        // Reset first, so an early return never reports the cost of a previous start.
        LastStart = EngineStart.None;
        var model = Resolve(preferredModel);
        var restarted = false;
        long stopMs = 0;

        // A probe also refreshes Model, which the comparison below reads.
        if (await ProbeAsync().ConfigureAwait(false))
        {
            // With no model file, whatever engine answers is accepted as it is.
            if (model is null || string.Equals(EngineCatalog.IdOf(Model), model, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!Owned)
            {
                LastError = $"the engine is serving {Model}, not {model}";
                Log.Write($"engine: port {EngineContract.Port} is serving {Model}, not {model}" +
                          "; leaving it alone");
                // True even though the model differs: the engine answers, and transcription can
                // still go to it.
                return true;
            }

            Log.Write($"engine: serving {Model} but {model} was asked for; restarting");
            var stop = Stopwatch.StartNew();
            Stop();
            stopMs = stop.ElapsedMilliseconds;
            restarted = true;
        }

        // Reached when nothing answered or after our engine was stopped. Either way a launch needs
        // a model file.
        if (model is null)
        {
            LastError = $"no model file in {InmostPaths.ModelsDir}";
            Log.Write($"engine: {LastError}");
            return false;
        }

        lock (_gate)
        {
            // Our child is alive but did not answer the probe. Wait for it rather than start a
            // second one on the same port.
            if (_child is { HasExited: false })
            {
                var wait = Stopwatch.StartNew();
                var ready = WaitAsync(timeout ?? TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
                // Here LoadMs is only the wait, since nothing was launched.
                LastStart = new EngineStart(restarted, stopMs, wait.ElapsedMilliseconds);
                LogStart();
                return ready;
            }

            // Load time runs from the launch to the first answer, e.g. 2.9s for a cold model.
            var load = Stopwatch.StartNew();
            try
            {
                _child = Launch(model);
            }
            catch (Exception error)
            {
                LastError = $"could not start the engine ({error.GetType().Name})";
                Log.Write($"engine: {LastError}: {error.Message}");
                return false;
            }
            // The default launcher has already set LastError when it returns null.
            if (_child is null)
            {
                return false;
            }

            // A fresh launch gets 45s by default, against 30s for waiting on a child that is
            // already running.
            var started = WaitAsync(timeout ?? TimeSpan.FromSeconds(45)).GetAwaiter().GetResult();
            LastStart = new EngineStart(restarted, stopMs, load.ElapsedMilliseconds);
            LogStart();
            return started;
        }
    }

    private bool Owned => _child is { HasExited: false };

    private void Forward(string line) => Log.Write("engine: " + line.Trim());

    /// <summary>
    /// What a start cost, in the log and for the work that measures it.
    /// </summary>
    /// <param name="Restarted">
    /// The engine was stopped first: either another model was wanted, or the
    /// process was there but would not answer.
    /// </param>
    /// <param name="StopMs">How long stopping the running engine took.</param>
    /// <param name="LoadMs">From launching to the first answer.</param>
    /// <seealso cref="Note"/>
    public sealed record EngineStart(bool Restarted, long StopMs, long LoadMs)
    {
        /// <summary>
        /// Both times are zero, so Note is empty and LogStart writes nothing.
        /// </summary>
        public static readonly EngineStart None = new(Restarted: false, StopMs: 0, LoadMs: 0);

        /// <summary>The log line for this start; empty when it was a reuse.</summary>
        public string Note =>
            StopMs is 0 && LoadMs is 0
                ? string.Empty
                : $"{(Restarted ? "restart" : "start")} stop={StopMs}ms load={LoadMs}ms";
    }

    /// <summary>The single forwarder, so a change here is made once.</summary>
    private void LogStart()
    {
        if (LastStart.Note.Length > 0)
        {
            Log.Write("engine: " + LastStart.Note);
        }
    }

    private async Task<bool> WaitAsync(TimeSpan timeout)
    {
        // With the 400ms delay, a 30s timeout allows about 75 probes at most.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(400).ConfigureAwait(false);
            if (await ProbeAsync().ConfigureAwait(false))
            {
                return true;
            }

            // Checked after each probe, so a child that crashes fails at once instead of waiting
            // out the deadline.
            if (_child is { HasExited: true } exited)
            {
                LastError = $"the engine exited with code {exited.ExitCode}";
                Log.Write($"engine: {LastError}");
                return false;
            }
        }

        LastError = "the engine did not answer in time";
        Log.Write($"engine: {LastError}");
        return false;
    }

    /// <summary>
    /// Ask the engine which model it serves. Also how the app confirms a model
    /// switch actually happened.
    /// </summary>
    public async Task<bool> ProbeAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/health");
            Authorise(request);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Note($"engine: health says {(int)response.StatusCode} " +
                     $"{response.ReasonPhrase}");
                Ready = false;
                return false;
            }

            // A body that is not JSON throws and is handled as a failed probe. A missing or null
            // "model" leaves Model empty.
            using var body = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            Model = body.RootElement.TryGetProperty("model", out var model)
                ? model.GetString() ?? string.Empty
                : string.Empty;
            Ready = true;
            // Clearing _probeNote lets the next failure be logged even if it matches the last one.
            LastError = string.Empty;
            _probeNote = string.Empty;
            return true;
        }
        catch (Exception error)
        {
            // Once per failure, not once per poll.
            Note($"engine: health failed {error.GetType().Name}: {error.Message}");
            Ready = false;
            return false;
        }
    }

    // Writes a failure line only when it differs from the last one: a run of
    // identical failures would otherwise be one row per poll.
    private void Note(string line)
    {
        // Ordinal, so only a byte-identical line is suppressed.
        if (string.Equals(_probeNote, line, StringComparison.Ordinal))
        {
            return;
        }
        _probeNote = line;
        Log.Write(line);
    }

    /// <param name="language">
    /// An ISO 639-1 code, or the empty string to let the engine detect it.
    /// </param>
    /// <param name="model">
    /// The model to be serving. Null keeps the one already up - what every call
    /// that is not about switching wants.
    /// </param>
    public async Task<Transcription> TranscribeAsync(
        byte[] wav, string language, string? model = null, CancellationToken cancel = default)
    {
        // The first dictation after the engine has stopped comes straight here.
        // Without this a take made before the probe had answered was lost.
        if (!await EnsureAsync(model ?? Model).ConfigureAwait(false))
        {
            // LastError already says why; the caller gets an empty result.
            return Failed();
        }

        try
        {
            using var form = new MultipartFormDataContent();

            var audio = new ByteArrayContent(wav);
            audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            form.Add(audio, "file", "take.wav");

            // Required by the route shape, ignored for content.
            form.Add(new StringContent("whisper-1"), "model");
            // Asks for JSON, which is what ParseResponse reads.
            form.Add(new StringContent("json"), "response_format");

            // Omitted entirely for auto-detect; the engine must then pass no
            // language to whisper, which is what selects detection.
            if (language.Length > 0)
            {
                form.Add(new StringContent(language), "language");
            }

            using var request = new HttpRequestMessage(
                HttpMethod.Post, "/v1/audio/transcriptions") { Content = form };
            Authorise(request);
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            // The body is read before the status check so a failure's text can be logged.
            var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Log.Write($"engine: transcribe failed status={(int)response.StatusCode} " +
                          $"{Shorten(body)}");
                return Failed();
            }

            var result = EngineContract.ParseResponse(body);

            // The model the engine says it used beats whichever it was asked for:
            // during a switch the two can differ.
            Log.Write(
                $"engine: model {result.Model} rtf={result.Rtf:0.00} " +
                $"chars={result.Text.Length} audio={result.Seconds:0.00}s");
            return result;
        }
        catch (Exception error)
        {
            Log.Write($"engine: transcribe failed {error.GetType().Name}: {error.Message}");
            // Marks the engine as not ready. The next call's EnsureAsync probes before sending
            // anything.
            Ready = false;
            return Failed();
        }
    }

    private static Transcription Failed() =>
        new(string.Empty, string.Empty, 0, 0);

    /// <summary>Attach our token when there is one; there is none in tests.</summary>
    private static void Authorise(HttpRequestMessage request)
    {
        // The token is read on every request, not once at construction.
        var token = EngineContract.ReadToken();
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// Caps an error body at 200 characters; a 500-character body logs its first 200.
    /// </summary>
    private static string Shorten(string value) =>
        value.Length > 200 ? value[..200] : value;

    /// <summary>
    /// Stops our engine - used when the engine has stopped answering, when
    /// switching models, and when quitting.
    /// </summary>
    /// <remarks>
    /// Closing stdin is the host's own exit signal: that ends its web server
    /// gracefully and lets the process die with a clean zero exit; a hard kill
    /// is the fallback after two seconds.
    /// </remarks>
    public void Stop()
    {
        var child = _child;
        // Cleared before waiting, so Owned is false at once and a later EnsureAsync launches
        // fresh.
        _child = null;
        Ready = false;
        // The next engine may serve another model, so its languages are asked afresh.
        Languages = [];
        LanguagesProblem = "not asked yet";
        if (child is null)
        {
            return;
        }

        try
        {
            if (!child.HasExited)
            {
                try
                {
                    // The child may exit between the check and the close; that error is ignored
                    // and the wait still runs.
                    child.StandardInput.Close();
                }
                catch
                {
                }

                // Two seconds for a clean exit, then the whole tree is killed, taking anything the
                // host spawned with it.
                if (!child.WaitForExit(2000))
                {
                    child.Kill(entireProcessTree: true);
                }
                Log.Write("engine: stopped");
            }
        }
        catch (Exception error)
        {
            // _child is already null, so a failed stop never blocks the next start.
            Log.Write($"engine: stop failed ({error.GetType().Name})");
        }
        finally
        {
            child.Dispose();
        }
    }

    public void Dispose()
    {
        // Stop runs before the HttpClient is disposed.
        Stop();
        _http.Dispose();
        _recent.Clear();
    }
}
