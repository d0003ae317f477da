using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Inmost.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Inmost_Windows.Host;

// Capture reads the default input through one shared-mode WASAPI stream client.
// The client is built once and kept for as long as the device stays alive, and
// it is rebuilt only when the device goes away. A session starts the client for
// a take and stops it again once no take has arrived for HoldSeconds.
//
// The session keeps a rolling preroll of the microphone's own feed, so a take
// begins with the audio captured just before it was asked for.
//
// The device is read on its own thread. Takes are run on the session thread,
// and their audio is converted on the thread pool.
internal sealed class AudioCapture
{
    private const int TargetRate = 16000;
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan OpenWait = TimeSpan.FromSeconds(2);

    // The capture size cap, in seconds: the longest choice offered under
    // Settings.AutoStopChoices.
    private static readonly double MaxTakeSeconds = TakeLimit.Seconds(Settings.AutoStopChoices);

    /// <summary>
    /// _gate guards the take, session and wire fields; _build only serialises building the client.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _build = new();
    private Session? _session;
    private Wire? _wire;
    private Take? _take;

    // How long the session keeps the stream running after the last take before
    // it stops it. Zero stops it at once.
    public double HoldSeconds { get; set; }

    public AudioCapture() { }

    public StartFacts LastStart { get; private set; }

    // A take's measured start: whether the session was already open, what
    // opening and activating it cost, and how much preroll the take began with.
    public readonly record struct StartFacts(
        bool Warm, long OpenMs, int PrerollMs, long ActivateMs);

    // True while a take is open.
    public bool IsRunning
    {
        get
        {
            lock (_gate) return _take is not null;
        }
    }

    // A probe's report, in one structure rather than a tuple.
    public readonly record struct ProbeResult(
        string Device, string Format, int Callbacks, long Bytes, string Error);

    // One session: the started stream client and the takes waiting for it.
    private sealed class Session
    {
        public bool Opened;
        public long OpenMs;
        public long ActivateMs;
        public Take? Current;
        public int Starting;
        public bool Closed;
        public Wire? Wire { get; set; }
        public CaptureRing? Ring { get; set; }
        public WaveFormat Format { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(TargetRate, 1);
        public string DeviceName { get; set; } = "the default input";
        public readonly ManualResetEventSlim Ready = new(false);
        public readonly AutoResetEvent Attached = new(false);
        public readonly ConcurrentQueue<Take> Pending = new();
        public readonly ManualResetEventSlim DeviceStoppedSignal = new(false);

        // The device failure in its exception type name.
        public volatile string DeviceFailure = string.Empty;
    }

    // The OS handles for the device, released together when the device goes
    // away. Broken is written when the device stops producing audio.
    private sealed class Wire
    {
        public volatile bool Started;
        public volatile bool Broken;
        public MMDevice? Device { get; set; }
        public AudioClient? Client { get; set; }
        public AudioCaptureClient? Capture { get; set; }
        public Thread? Reader { get; set; }
        public WaveFormat Format { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(TargetRate, 1);
        public AutoResetEvent Signal { get; set; } = new(false);
        public string DeviceName { get; set; } = "the default input";
    }

    private sealed class Take
    {
        private readonly object _buffer = new();
        private readonly MemoryStream _raw = new();
        private int _firstBufferAnnounced;

        public ManualResetEventSlim Stop { get; } = new(false);
        /// <summary>
        /// Continuations run asynchronously because results are also set while _gate is held, for
        /// the orphaned takes in SessionThread. Inline continuations would otherwise run under the
        /// lock.
        /// </summary>
        public TaskCompletionSource<CaptureResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTime StartedUtc { get; } = DateTime.UtcNow;

        // Set by whoever collects the result, under _gate.
        public bool Collected { get; set; }

        // Set under _gate once the session thread is done with the take.
        public bool Ended { get; set; }

        public MeterFeed? Meter { get; set; }

        // The preroll taken from the session ring when the take started, in
        // bytes at the session format.
        public int PrerollBytes { get; set; }

        public void Append(byte[] buffer, int count)
        {
            if (count <= 0) return;
            lock (_buffer) _raw.Write(buffer, 0, count);
        }

        // True once per take.
        public bool AnnounceFirstBuffer() => Interlocked.Exchange(ref _firstBufferAnnounced, 1) == 0;

        public (byte[] Raw, int PrerollBytes) Snapshot()
        {
            lock (_buffer) return (_raw.ToArray(), PrerollBytes);
        }
    }

    private static float PeakOf(byte[] buffer, int count, WaveFormat format)
    {
        float peak = 0;
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            for (int i = 0; i + 4 <= count; i += 4)
            {
                float v = Math.Abs(BitConverter.ToSingle(buffer, i));
                if (v > peak) peak = v;
            }
        }
        else if (format.BitsPerSample == 16)
        {
            for (int i = 0; i + 2 <= count; i += 2)
            {
                // 16-bit samples are divided by 32768 so that full scale is 1.0. Formats other
                // than 32-bit float and 16-bit give 0.
                float v = Math.Abs(BitConverter.ToInt16(buffer, i)) / 32768f;
                if (v > peak) peak = v;
            }
        }
        return peak;
    }

    // Averages the channels of each frame into one.
    private sealed class Downmix : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private float[] _buffer = Array.Empty<float>();

        public Downmix(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in output frames, so 1000 mono samples from a stereo source read 2000. A
            // trailing partial frame from the source is dropped by the division.
            int need = count * _channels;
            if (_buffer.Length < need) _buffer = new float[need];
            int frames = _source.Read(_buffer, 0, need) / _channels;
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < _channels; c++) sum += _buffer[f * _channels + c];
                buffer[offset + f] = sum / _channels;
            }
            return frames;
        }
    }

    // One enumerator, shared by every lookup of the default input.
    private static readonly Lazy<MMDeviceEnumerator> Enumerator =
        new(() => new MMDeviceEnumerator());

    // The name of the current default input, or "unknown" when it cannot be read.
    public static string DeviceName()
    {
        try { return DefaultInput()?.FriendlyName ?? "the default input"; }
        catch { return "unknown"; }
    }

    private static MMDevice? DefaultInput()
    {
        var enumerator = Enumerator.Value;
        return enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
            : null;
    }

    // A diagnostic, not a capture: opens the default input and reports what the
    // device gave, so "is the microphone working" can be answered without
    // hearing a recording.
    public static ProbeResult Probe(double seconds)
    {
        var device = DefaultInput();
        using var mic = device is null ? new WasapiCapture() : new WasapiCapture(device);
        var format = mic.WaveFormat;
        int callbacks = 0;
        long bytes = 0;
        string failure = string.Empty;
        var stopped = new ManualResetEventSlim(false);
        mic.RecordingStopped += (_, args) =>
        {
            if (args.Exception is not null) failure = args.Exception.GetType().Name;
            stopped.Set();
        };
        mic.DataAvailable += (_, args) =>
        {
            if (args.BytesRecorded <= 0) return;
            callbacks++;
            bytes += args.BytesRecorded;
        };
        mic.StartRecording();
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        mic.StopRecording();

        // Classify is told whether RecordingStopped arrived within 2 s.
        var end = CaptureVerdict.Classify(stopped.Wait(TimeSpan.FromSeconds(2)), failure);
        return new ProbeResult(device?.FriendlyName ?? "the default input",
            Describe(format), callbacks, bytes, CaptureVerdict.Describe(end, failure));
    }

    // A diagnostic: opens the default input, lets it idle, then times the
    // next start, for the given number of rounds.
    public static string ProbeRestart(int idleSeconds, int rounds)
    {
        var report = new List<string>();
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
        using var client = device.AudioClient;
        var watch = Stopwatch.StartNew();
        // The buffer length matches BuildWire so the timings compare with real takes. No event
        // callback is used, since nothing is read.
        client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None,
            client.DefaultDevicePeriod * 4, 0, client.MixFormat, Guid.Empty);
        report.Add($"restart: initialize={watch.ElapsedMilliseconds}ms");
        watch.Restart();
        client.Start();
        report.Add($"restart: press=1 first start={watch.ElapsedMilliseconds}ms");
        client.Stop();
        // Rounds count from 2 because press 1 is the first start above, making rounds + 1 presses
        // in all.
        for (int round = 2; round <= rounds + 1; round++)
        {
            Thread.Sleep(TimeSpan.FromSeconds(idleSeconds));
            watch.Restart();
            client.Start();
            report.Add($"restart: press={round} idle={idleSeconds}s start={watch.ElapsedMilliseconds}ms");
            client.Stop();
        }
        return string.Join(", ", report);
    }

    // A diagnostic: times a second client initialised beside an idle one, and
    // then one initialised alone after another idle spell.
    public static string ProbeKeepalive(int idleSeconds)
    {
        var report = new List<string>();
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
        var client = device.AudioClient;
        var watch = Stopwatch.StartNew();
        client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None,
            client.DefaultDevicePeriod * 4, 0, client.MixFormat, Guid.Empty);
        report.Add($"keepalive: initialize={watch.ElapsedMilliseconds}ms idle={idleSeconds}s");
        Thread.Sleep(TimeSpan.FromSeconds(idleSeconds));
        // The first client stays initialised but unstarted while the second is built beside it.
        var next = device.AudioClient;
        watch.Restart();
        next.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None,
            next.DefaultDevicePeriod * 4, 0, next.MixFormat, Guid.Empty);
        var initialize = watch.ElapsedMilliseconds;
        watch.Restart();
        next.Start();
        report.Add($"keepalive: beside initialize={initialize}ms start={watch.ElapsedMilliseconds}ms");
        next.Stop();
        next.Dispose();
        client.Dispose();
        Thread.Sleep(TimeSpan.FromSeconds(idleSeconds));
        var alone = device.AudioClient;
        watch.Restart();
        alone.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None,
            alone.DefaultDevicePeriod * 4, 0, alone.MixFormat, Guid.Empty);
        report.Add($"keepalive: alone initialize={watch.ElapsedMilliseconds}ms");
        alone.Dispose();
        return string.Join(", ", report);
    }

    public async Task<bool> StartAsync()
    {
        Session session;
        Take take;
        bool warm;
        lock (_gate)
        {
            if (_take is not null)
            {
                Log.Write("capture: start refused, a take is already open");
                return false;
            }
            take = new Take();
            _take = take;

            var existing = _session;
            if (existing is null || existing.Closed)
            {
                session = new Session();
                _session = session;
                StartSessionThread(session);
            }
            else
            {
                session = existing;
            }
            // Warm means an earlier take already opened this session. Its open and activate costs
            // are then reported as zero below.
            warm = session.Ready.IsSet;
            session.Starting++;
        }

        // The wait runs on the pool, so the caller's thread is not blocked for up to OpenWait.
        if (!await Task.Run(() => session.Ready.Wait(OpenWait)).ConfigureAwait(false))
        {
            lock (_gate) session.Starting--;
            Refuse(take, "the microphone did not open in 2 s");
            return false;
        }

        bool attached = false;
        lock (_gate)
        {
            session.Starting--;
            if (session.Opened && !session.Closed)
            {
                Attach(session, take);
                attached = true;
            }
        }
        if (!attached)
        {
            Refuse(take, "the microphone did not open");
            return false;
        }

        // For example, 38400 preroll bytes at 48 kHz stereo float (384000 bytes per second) is 100
        // ms.
        int prerollMs = session.Format.AverageBytesPerSecond > 0
            ? take.PrerollBytes * 1000 / session.Format.AverageBytesPerSecond
            : 0;
        LastStart = new StartFacts(warm, warm ? 0 : session.OpenMs, prerollMs, warm ? 0 : session.ActivateMs);
        Log.Write($"capture: take started warm={warm} open={LastStart.OpenMs}ms " +
                  $"activate={LastStart.ActivateMs}ms" +
                  $" preroll={prerollMs}ms" +
                  $" device=\"{session.DeviceName}\" {Describe(session.Format)}");
        return true;
    }

    // Builds the stream client ahead of any take, and reports how long it took,
    // or -1 when there is no microphone.
    public async Task<long> WarmAsync()
    {
        var watch = Stopwatch.StartNew();
        var wire = await Task.Run(EnsureWire).ConfigureAwait(false);
        if (wire is null)
        {
            Log.Write("capture: warm-up failed, there is no microphone to build");
            return -1;
        }
        return watch.ElapsedMilliseconds;
    }

    // Seconds since the open take started, and its meter reading.
    public (double Seconds, MeterReading Reading) Live()
    {
        lock (_gate)
        {
            var take = _take;
            if (take is null) return (0, MeterReading.Silent);
            return ((DateTime.UtcNow - take.StartedUtc).TotalSeconds, take.Meter?.Target ?? MeterReading.Silent);
        }
    }

    // The last seconds of the open take as a WAV, or null when there is none.
    public byte[]? Tail(double seconds)
    {
        lock (_gate)
        {
            var take = _take;
            var session = _session;
            if (take is null || session is null) return null;
            var format = session.Format;
            var (raw, _) = take.Snapshot();
            int rate = format.AverageBytesPerSecond;
            if (raw.Length == 0 || rate <= 0 || seconds <= 0) return null;

            // For example, 2 s at 384000 bytes per second asks for 768000 bytes. Trimming to
            // BlockAlign keeps the slice starting on a frame boundary, since raw holds whole
            // frames.
            int bytes = (int)Math.Min(raw.Length, seconds * rate);
            bytes -= bytes % Math.Max(1, format.BlockAlign);
            if (bytes <= 0) return null;

            byte[] wav = Convert(raw[^bytes..], format).Wav;
            // A WAV of exactly 44 bytes is a header with no samples.
            return wav.Length > 44 ? wav : null;
        }
    }

    // Stops the open take and waits for its audio. The stream itself stays warm
    // for a while after.
    public Task<CaptureResult> StopAsync()
    {
        lock (_gate)
        {
            var take = _take;
            if (take is null) return Task.FromResult(CaptureResult.Failed("nothing is recording"));

            take.Collected = true;
            take.Stop.Set();
            // If the session thread is still running the take, it clears _take itself once the
            // audio is snapshotted.
            if (take.Ended) _take = null;
            return take.Completion.Task;
        }
    }

    private void Refuse(Take take, string reason)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_take, take)) _take = null;
            take.Collected = true;
        }
        Log.Write("capture: " + reason);
        // The caller always gets the same failure text; the specific reason goes only to the log.
        take.Completion.TrySetResult(CaptureResult.Failed("the microphone did not open"));
    }

    // Gives the take its meter and the session's preroll, and hands it to the
    // session thread.
    private static void Attach(Session session, Take take)
    {
        take.Meter = new MeterFeed(session.Format.Channels, session.Format.SampleRate);
        var preroll = session.Ring?.Tail(CaptureWarmup.Preroll(session.Format.AverageBytesPerSecond))
                      ?? Array.Empty<byte>();
        take.Append(preroll, preroll.Length);
        take.PrerollBytes = preroll.Length;
        session.Current = take;
        session.Pending.Enqueue(take);
        session.Attached.Set();
    }

    private void StartSessionThread(Session session)
    {
        var thread = new Thread(() => SessionThread(session))
        {
            IsBackground = true,
            Name = "inmost-capture",
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    private void SessionThread(Session session)
    {
        bool warmWire = false;
        try
        {
            var sw = Stopwatch.StartNew();
            var wire = EnsureWire();
            if (wire is null)
            {
                Log.Write("capture: the microphone did not open");
                session.Ready.Set();
                return;
            }

            // ActivateMs is near zero when the client was already built.
            session.ActivateMs = sw.ElapsedMilliseconds;
            session.Wire = wire;
            session.Format = wire.Format;
            session.Ring = CaptureWarmup.Ring(wire.Format.AverageBytesPerSecond);
            session.DeviceName = wire.DeviceName;

            var start = Stopwatch.StartNew();
            try
            {
                // Started is set before the client starts, so the first packets after Start are
                // delivered rather than released by the reader.
                wire.Started = true;
                wire.Client!.Start();
            }
            catch (Exception ex)
            {
                Log.Write($"capture: the device would not start ({ex.GetType().Name}: {ex.Message})");
                session.DeviceFailure = ex.GetType().Name;
                BreakWire(wire);
                session.Ready.Set();
                return;
            }
            session.OpenMs = start.ElapsedMilliseconds;
            session.Opened = true;
            Log.Write($"capture: started device=\"{session.DeviceName}\" {Describe(session.Format)}" +
                      $" activate={session.ActivateMs}ms start={session.OpenMs}ms");
            session.Ready.Set();

            while (true)
            {
                var take = NextTake(session);
                if (take is not null)
                {
                    RunTake(session, take);
                    continue;
                }
                if (session.DeviceStoppedSignal.IsSet)
                {
                    // The device went away with nothing to deliver.
                    Log.Write("capture: the device stopped with no take open, releasing the stream");
                    return;
                }
                if (Close(session)) break;
            }
            warmWire = true;
            Log.Write($"capture: stream stopped after {HoldSeconds:0.0} s with nothing pressed, the client is kept");
        }
        catch (Exception ex)
        {
            Log.Write("capture: failed " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // The client is stopped on every exit, by Close after an idle close. Then the wire is
            // left unbroken for the next session to reuse; on any other exit DeviceStoppedSignal is set.
            var held = warmWire ? null : session.Wire;
            if (held is not null)
            {
                // Started is cleared before Stop, so packets still signalled are released rather
                // than delivered.
                held.Started = false;
                try { held.Client?.Stop(); } catch { }
            }
            lock (_gate)
            {
                session.Closed = true;
                if (ReferenceEquals(_session, session)) _session = null;

                // Takes that were queued but never run are failed here, so no StopAsync waits on
                // them for ever. Each is ended as RunTake ends a take, so _take is cleared and
                // the next start is not refused.
                while (session.Pending.TryDequeue(out var orphan))
                {
                    orphan.Ended = true;
                    if (ReferenceEquals(_take, orphan) && orphan.Collected) _take = null;
                    orphan.Completion.TrySetResult(CaptureResult.Failed("the microphone closed"));
                }
            }
            // Ready is set again so a StartAsync still waiting wakes up, sees Closed and refuses.
            session.Ready.Set();
            if (!warmWire) session.DeviceStoppedSignal.Set();
        }
    }

    // The next take handed to the session, or null once HoldSeconds pass with
    // none or the device stops.
    private Take? NextTake(Session session)
    {
        // HoldSeconds is read once per call, so a change applies from the next idle wait.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(HoldSeconds);
        while (true)
        {
            if (session.Pending.TryDequeue(out var take)) return take;
            if (session.DeviceStoppedSignal.IsSet) return null;
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return null;
            var wait = left < Poll ? left : Poll;
            // Attached is auto-reset, and one Set may cover several queued takes, so the queue is
            // checked again before each wait.
            WaitHandle.WaitAny(new WaitHandle[] { session.Attached, session.DeviceStoppedSignal.WaitHandle }, wait);
        }
    }

    // Closes the session unless a taker is waiting on it or a take is in flight.
    private bool Close(Session session)
    {
        lock (_gate)
        {
            // Starting counts StartAsync calls that chose this session but have not attached yet.
            // Closing under them would make them refuse a take on a session that was open when
            // they chose it.
            if (session.Starting > 0 || session.Current is not null || !session.Pending.IsEmpty) return false;
            session.Closed = true;
            // The shared client is stopped before _session is cleared, under the same lock, so a
            // session started after this one never has its client stopped by this one's exit.
            if (session.Wire is { } held)
            {
                held.Started = false;
                try { held.Client?.Stop(); } catch { }
            }
            if (ReferenceEquals(_session, session)) _session = null;
            return true;
        }
    }

    private void RunTake(Session session, Take take)
    {
        var start = DateTime.UtcNow;
        var cap = start.AddSeconds(MaxTakeSeconds);
        var waits = new[] { take.Stop.WaitHandle, session.DeviceStoppedSignal.WaitHandle };
        bool deviceEnded = false;
        int index;
        do
        {
            // The 50 ms wait lets the loop check the cap between signals. Index 0 is Stop and 1 is
            // the device stopping, matching the order in waits.
            index = WaitHandle.WaitAny(waits, 50);
            if (index == 0) break;
            if (index == 1)
            {
                Log.Write("capture: the device stopped under the take, so the take ends here");
                deviceEnded = true;
                break;
            }
        }
        while (DateTime.UtcNow <= cap);

        // WaitTimeout remains only when the cap ended the loop.
        if (index == WaitHandle.WaitTimeout)
            Log.Write(
                $"capture: the take reached the {MaxTakeSeconds:0} s cap, keeping it for the chord");

        // Current is cleared under _gate before the snapshot, so Deliver can no longer append and
        // the snapshot holds the whole take.
        lock (_gate)
        {
            if (ReferenceEquals(session.Current, take)) session.Current = null;
        }

        var (collected, prerollBytes) = take.Snapshot();
        var meter = take.Meter;
        var deviceFailure = session.DeviceFailure;

        // _take is cleared here only if StopAsync has already collected the take; otherwise
        // StopAsync clears it when it sees Ended. Either order clears it once, and a new take is
        // refused until then.
        lock (_gate)
        {
            take.Ended = true;
            if (ReferenceEquals(_take, take) && take.Collected)
                _take = null;
        }

        var format = session.Format;
        // Conversion runs on the pool so the session thread can pick up the next take at once.
        _ = Task.Run(() => Finish(take, collected, prerollBytes, format, deviceFailure, meter, deviceEnded));
    }

    private void Finish(Take take, byte[] collected, int prerollBytes, WaveFormat format,
        string deviceFailure, MeterFeed? meter, bool deviceEnded)
    {
        try
        {
            var verdict = CaptureVerdict.ForTake(true, deviceFailure, collected.Length);
            var (wav, stats) = Convert(collected, format);
            // A 44-byte header is followed by two bytes per sample, so 32044 bytes is 1.0 s at 16
            // kHz.
            double seconds = wav.Length > 44 ? (wav.Length - 44) / 2d / TargetRate : 0d;
            int preroll = format.AverageBytesPerSecond > 0
                ? prerollBytes * 1000 / format.AverageBytesPerSecond
                : 0;

            if (!verdict.Ok)
            {
                Log.Write($"capture: stopped {seconds:0.00} s frames={stats.Frames} preroll={preroll}ms but {verdict.Error}" +
                          (verdict.KeepAudio ? "; the audio collected so far is kept" : string.Empty));
                var result = new CaptureResult(false, verdict.Error, verdict.KeepAudio ? wav : null,
                    seconds, stats.Voiced, stats.Peak);
                take.Completion.TrySetResult(result);
                if (deviceEnded) AnnounceDeviceStopped(result);
                return;
            }

            Log.Write($"capture: stopped {seconds:0.00} s frames={stats.Frames} voiced={stats.Voiced} peak={stats.Peak:0.000} preroll={preroll}ms" +
                $" gate={meter?.GateFloor ?? 0d:0.0000} room={meter?.GateRange.Room ?? 0d:0.0000} voice={meter?.GateRange.Voice ?? 0d:0.0000} buffers={meter?.GateRange.Buffers ?? 0}");
            take.Completion.TrySetResult(new CaptureResult(true, string.Empty, wav, seconds, stats.Voiced, stats.Peak));
        }
        catch (Exception exception)
        {
            Log.Write("capture: failed " + exception.GetType().Name + ": " + exception.Message);
            take.Completion.TrySetResult(CaptureResult.Failed(exception.GetType().Name + ": " + exception.Message));
        }
    }

    // Called on the reader thread with each buffer the device gave: it feeds the
    // session ring, and the open take and its meter.
    private void Deliver(byte[] buffer, int count)
    {
        if (count <= 0) return;
        Take? take;
        Session? session;
        // The ring append and the read of Current share _gate with Attach, which takes the preroll
        // and sets Current in one locked step. So every buffer lands either in the preroll or in
        // the take, never in both and never in neither.
        lock (_gate)
        {
            session = _session;
            session?.Ring?.Append(new ReadOnlySpan<byte>(buffer, 0, count));
            take = session?.Current;
            take?.Append(buffer, count);
        }
        if (take is null || session is null) return;

        if (take.AnnounceFirstBuffer()) AnnounceFirstBuffer();
        try
        {
            take.Meter?.PushBatch(buffer, count, session.Format.BitsPerSample);
        }
        catch (Exception ex)
        {
            Log.Write("capture: meter skipped " + ex.GetType().Name);
        }
    }

    // The live stream client, built once and rebuilt only when it broke.
    private Wire? EnsureWire()
    {
        lock (_gate)
        {
            var wire = _wire;
            if (wire is not null && !wire.Broken) return wire;
            // A broken wire is dropped here so the build below replaces it.
            _wire = null;
        }
        // Only one BuildWire runs at a time, because building happens under _build. The wire is
        // checked again under _gate because another thread may have finished building while this
        // one waited. Locks are always taken _build first and then _gate, never the reverse, and
        // BuildWire takes _gate while _build is held.
        lock (_build)
        {
            lock (_gate)
            {
                var built = _wire;
                if (built is not null && !built.Broken) return built;
            }
            return BuildWire();
        }
    }

    private Wire? BuildWire()
    {
        Wire wire;
        MMDevice? device = null;
        AudioClient? client = null;
        AutoResetEvent? signal = null;
        try
        {
            device = DefaultInput() ?? throw new InvalidOperationException("there is no default input");
            client = device.AudioClient;
            var mix = client.MixFormat;
            signal = new AutoResetEvent(false);
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback,
                client.DefaultDevicePeriod * 4, 0, mix, Guid.Empty);
            // With EventCallback the handle has to be set before Start; without it WASAPI refuses
            // to start the stream.
            client.SetEventHandle(signal.SafeWaitHandle.DangerousGetHandle());
            wire = new Wire
            {
                Device = device,
                Client = client,
                Capture = client.AudioCaptureClient,
            };
            // WaveFormatExtensible becomes a plain PCM or IEEE float format, so code that checks
            // Encoding sees the real sample type.
            wire.Format = mix is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : mix;
            wire.Signal = signal;
            wire.DeviceName = string.IsNullOrEmpty(device.FriendlyName) ? "the default input" : device.FriendlyName;
        }
        catch (Exception ex)
        {
            Log.Write($"capture: the microphone could not be built ({ex.GetType().Name}: {ex.Message})");
            // What was made before the failure is released, as BreakWire releases a wire.
            try { client?.Dispose(); } catch { }
            try { device?.Dispose(); } catch { }
            signal?.Dispose();
            return null;
        }

        wire.Reader = new Thread(() => ReaderLoop(wire))
        {
            IsBackground = true,
            Name = "inmost-capture-reader",
        };
        wire.Reader.SetApartmentState(ApartmentState.MTA);
        wire.Reader.Start();
        lock (_gate) _wire = wire;
        Log.Write("capture: stream client built device=\"" + wire.DeviceName + "\" " + Describe(wire.Format));
        return wire;
    }

    // Reads the device's packets as they are signalled. Packets read while the
    // stream is not started are released without being delivered; silent
    // packets are delivered as zeros.
    private void ReaderLoop(Wire wire)
    {
        while (!wire.Broken)
        {
            try
            {
                // The timed wait lets the loop see Broken within Poll even when the device signals
                // nothing.
                if (!wire.Signal.WaitOne(Poll)) continue;
                var capture = wire.Capture;
                if (capture is null) continue;

                while (capture.GetNextPacketSize() > 0)
                {
                    // Started is read once per packet, before GetBuffer, so each packet is either
                    // delivered whole or dropped whole.
                    bool started = wire.Started;
                    var data = capture.GetBuffer(out int frames, out AudioClientBufferFlags flags);
                    // For example, 480 frames of 48 kHz stereo 32-bit float (BlockAlign 8) is 3840
                    // bytes.
                    int bytes = frames * wire.Format.BlockAlign;
                    if (started && bytes > 0)
                    {
                        var chunk = new byte[bytes];
                        // Silent packets leave the chunk zeroed, so the take keeps its length and
                        // timing through silence.
                        if (data != IntPtr.Zero && (flags & AudioClientBufferFlags.Silent) == 0)
                            Marshal.Copy(data, chunk, 0, bytes);
                        Deliver(chunk, bytes);
                    }
                    // Every packet is released, delivered or not, so the device buffer keeps
                    // draining.
                    capture.ReleaseBuffer(frames);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"capture: the device failed while reading ({ex.GetType().Name}: {ex.Message})");
                Session? session;
                lock (_gate)
                {
                    session = _session;
                    if (session is not null) session.DeviceFailure = ex.GetType().Name;
                }
                BreakWire(wire);
                session?.DeviceStoppedSignal.Set();
                break;
            }
        }
    }

    private void BreakWire(Wire wire)
    {
        // Broken ends the reader loop and makes EnsureWire build afresh.
        wire.Broken = true;
        wire.Started = false;
        lock (_gate)
        {
            if (ReferenceEquals(_wire, wire)) _wire = null;
        }
        // Each handle is disposed in its own try, so one failure does not leave the others open.
        try { wire.Client?.Dispose(); } catch { }
        try { wire.Device?.Dispose(); } catch { }
        try { wire.Signal.Dispose(); } catch { }
    }

    public event Action<CaptureResult>? DeviceStopped;
    public event Action? FirstBuffer;

    private void AnnounceFirstBuffer()
    {
        var handler = FirstBuffer;
        if (handler is null) return;
        try { handler(); }
        catch (Exception ex) { Log.Write("capture: a first-buffer listener failed (" + ex.GetType().Name + ")"); }
    }

    private void AnnounceDeviceStopped(CaptureResult result)
    {
        var handlers = DeviceStopped;
        if (handlers is null) return;
        // Each listener is called on its own, so one that throws does not skip the rest.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action<CaptureResult>)handler)(result); }
            catch (Exception ex) { Log.Write("capture: a device-stop listener failed (" + ex.GetType().Name + ")"); }
        }
    }

    // Converts captured bytes to a 16 kHz mono 16-bit WAV, with the number of
    // voiced tenths of a second, the peak and the sample count.
    private static (byte[] Wav, (int Voiced, float Peak, int Frames) Stats) Convert(byte[] raw, WaveFormat format)
    {
        if (raw.Length == 0)
            return (WavFile.ToPcm16(ReadOnlySpan<float>.Empty, TargetRate), (0, 0f, 0));

        using var stream = new RawSourceWaveStream(new MemoryStream(raw), format);
        ISampleProvider provider = stream.ToSampleProvider();
        // Channels are averaged before resampling, so the resampler handles only one channel.
        if (provider.WaveFormat.Channels > 1) provider = new Downmix(provider);
        if (provider.WaveFormat.SampleRate != TargetRate) provider = new WdlResamplingSampleProvider(provider, TargetRate);

        var samples = new List<float>(raw.Length / 2);
        var buffer = new float[TargetRate];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++) samples.Add(buffer[i]);
        }

        int voiced = 0;
        float peak = 0f;
        // 1600 samples is 0.1 s at 16 kHz, and a tenth counts as voiced when its peak passes 0.01.
        // The last block may be shorter.
        for (int block = 0; block < samples.Count; block += 1600)
        {
            float blockPeak = 0f;
            for (int i = block; i < Math.Min(block + 1600, samples.Count); i++)
            {
                float v = Math.Abs(samples[i]);
                if (v > blockPeak) blockPeak = v;
            }
            if (blockPeak > 0.01f) voiced++;
            if (blockPeak > peak) peak = blockPeak;
        }

        return (WavFile.ToPcm16(new ReadOnlySpan<float>(samples.ToArray()), TargetRate), (voiced, peak, samples.Count));
    }

    private static string Describe(WaveFormat format)
        => $"{format.SampleRate} Hz {format.Channels} ch {format.BitsPerSample}-bit {format.Encoding}";
}

/// <summary>
/// One take's audio. Error is empty when Ok; a failed take may still carry the audio collected
/// so far, and VoicedBatches counts its tenths of a second whose peak passed 0.01.
/// </summary>
internal sealed record CaptureResult(bool Ok, string Error, byte[]? Wav, double Seconds, int VoicedBatches, float Peak)
{
    public static CaptureResult Failed(string error) => new(false, error, null, 0, 0, 0);
}
