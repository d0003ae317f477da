using System;
using System.Collections.Generic;

namespace Inmost.Core;

/// <summary>
/// Decodes the capture's interleaved PCM into a mono ring and, on the shared
/// clock's cadence, hands the latest window to the FFT.
///
/// The result is published as a single reference, and other threads read it
/// through <see cref="Target" />.
/// </summary>
public sealed class MeterFeed
{
    private readonly int _channels;
    private readonly int _sampleRate;

    private readonly float[] _window = new float[MeterBands.WindowSize];

    /// <summary>
    /// Holds eight windows of interleaved samples. Batches are converted in chunks of this length
    /// divided by the channel count, which is 4096 frames for stereo.
    /// </summary>
    private readonly float[] _scratch = new float[MeterBands.WindowSize * 8];

    private int _filled;
    private int _silentBatches;

    private MeterLevel _level = new();

    private readonly MeterCadence _cadence = new();
    private readonly MeterGate _gate = new();

    /// <summary>
    /// Replaced as a whole reference and accessed through Volatile, so a reader gets either the
    /// previous reading or the new one.
    /// </summary>
    private object _published = MeterReading.Silent;

    /// <summary>One analysis per cadence period, however the batches fall between them.</summary>
    public int Analyses => _cadence.Analyses;

    /// <summary>The audio instant of the first analysis, or -1 if none has run.</summary>
    public double FirstAnalysisMs => _cadence.FirstAnalysisMs;

    /// <summary>The recent gaps between consecutive analyses, in milliseconds.</summary>
    public IReadOnlyList<double> RecentGapsMs => _cadence.RecentGapsMs;

    /// <summary>The audio instants of the first analyses a run publishes.</summary>
    public IReadOnlyList<double> AnalysisTimesMs => _cadence.AnalysisTimesMs;

    /// <summary>The smallest gap the run has seen between two published analyses.</summary>
    public double MinGapMs => _cadence.MinGapMs;

    /// <summary>How many of the batches seen so far read as silence.</summary>
    public int SilentBatches => _silentBatches;

    /// <summary>The floor the counted buffers come to; what an analysis is gated on.</summary>
    public double GateFloor => _gate.Floor;

    /// <summary>The two percentile levels the floor is derived from.</summary>
    public (double Room, double Voice, int Buffers) GateRange => (_gate.Room, _gate.Voice, _gate.Buffers);

    public MeterFeed(int channels, int sampleRate)
    {
        // At least one channel and at least 8000 Hz, so the batch duration below never divides by
        // zero.
        _channels = Math.Max(1, channels);
        _sampleRate = Math.Max(8000, sampleRate);
    }

    public MeterReading Target
    {
        get
        {
            return Volatile.Read(ref _published) is MeterReading reading
                ? reading
                : MeterReading.Silent;
        }
    }

    /// <summary>
    /// count is the number of valid bytes in buffer, not a number of samples.
    /// </summary>
    public void PushBatch(byte[] buffer, int count, int bitsPerSample)
    {
        if (count <= 0)
        {
            return;
        }

        // A depth of 32 bits is read as float samples; any other depth is read as 16-bit integers.
        var bytesPerSample = bitsPerSample == 32 ? 4 : 2;
        // Trailing bytes that do not make a whole frame are dropped. For example, 10 bytes of
        // 16-bit stereo give 2 frames.
        var frames = count / bytesPerSample / _channels;

        if (frames <= 0)
        {
            return;
        }

        // Converted in chunks that fit the scratch buffer; only the first
        // channel lands in the ring.
        var offset = 0;

        while (offset < frames)
        {
            var chunk = Math.Min(frames - offset, Math.Max(1, _scratch.Length / _channels));
            var byteOffset = offset * _channels;
            var samples = chunk * _channels;

            for (var i = 0; i < samples; i++)
            {
                _scratch[i] = bitsPerSample == 32
                    ? BitConverter.ToSingle(buffer, (byteOffset + i) * 4)
                    : BitConverter.ToInt16(buffer, (byteOffset + i) * 2) / 32768f;
            }

            for (var frame = 0; frame < chunk; frame++)
            {
                Append(_scratch[frame * _channels]);
            }

            offset += chunk;
        }

        var seconds = frames / (double)_sampleRate;

        // Every full window counts one buffer onto the gate; the same RMS then
        // decides whether this batch is silent.
        var windowReady = _filled >= MeterBands.WindowSize;
        // The same RMS feeds both the gate's histogram and the silence test.
        var windowRms = windowReady ? MeterBands.FrameRms(_window) : 0;

        if (windowReady)
        {
            // Silent batches are counted too, which is how the gate learns the room.
            _gate.Observe(windowRms);
        }

        // Tested against a floor that already includes this window.
        var silent = windowReady && _gate.IsSilence(windowRms);

        if (silent)
        {
            _silentBatches++;
        }

        // Not-ready and silent batches still advance the cadence's audio time.
        if (!_cadence.Step(seconds, silent, windowReady))
        {
            // A silent batch publishes silence rather than holding the last frame.
            if (silent)
            {
                Volatile.Write(ref _published, MeterReading.Silent);
            }

            return;
        }

        // The gate's floor, which is at most SilenceRms, also serves as Analyze's silence
        // threshold.
        var reading = _level.Apply(MeterBands.Analyze(_window, _sampleRate, _gate.Floor));

        Volatile.Write(ref _published, reading);
    }

    private void Append(float sample)
    {
        if (_filled < _window.Length)
        {
            _window[_filled++] = sample;
            return;
        }

        // Shifting keeps the window in time order with the newest sample last, which is the end
        // Analyze and FrameRms read.
        Array.Copy(_window, 1, _window, 0, _window.Length - 1);
        _window[^1] = sample;
    }
}
