using NAudio.Wave;

namespace Inmost_Windows.Host;

/// The fixed signal the meter test drives: a 1000 Hz tone at -6 dBFS
/// (amplitude 0.5), 48 kHz stereo float, fed in batches. A tone rather than
/// noise, so the meter moves to a value that means loudest rather than
/// somewhere in the middle of the noise.
internal sealed class MeterProbe
{
    public const int Rate = 48000;
    public const int Channels = 2;
    public const double ToneHz = 1000;
    public const float Amplitude = 0.5f;
    public const int BatchMs = 10;
    public const int ToneBatches = 100;
    public const int SettleBatches = 20;
    public const int SilenceBatches = 40;
    public const int ResumeBatches = 30;
    public const int HoldBatches = 300;
    /// <summary>
    /// 100 + 20 + 40 + 30 = 190 batches, which is 1.9 s at 10 ms each. HoldBatches is not part of
    /// this count.
    /// </summary>
    public const int Batches = ToneBatches + SettleBatches + SilenceBatches
        + ResumeBatches;
    /// The length of the test that mixes batch lengths: twenty repetitions of
    /// the four-length cycle, so every length is fed equally often and the
    /// result does not depend on where in the cycle the run began.
    public const int MixedBatches = 80;
    public const int Slots = 28;

    private double _phase;
    private int _mixedBatch;
    public static readonly int[] MixedBatchMs = [10, 20, 7, 100];

    public byte[] Tone() => Tone(BatchMs);

    /// A 1000 Hz tone at amplitude 0.5 for the length given (-6 dBFS), and
    /// remembers the phase it stopped at so the next one continues rather than
    /// restarts: a phase reset is a step the ear hears as a click.
    public byte[] Tone(int milliseconds)
    {
        // For example, 10 ms is 48000 × 10 / 1000 = 480 frames, which is 480 × 2 × 4 = 3840 bytes.
        // 7 ms is 336 frames.
        var frames = Rate * milliseconds / 1000;
        var buffer = new byte[frames * Channels * sizeof(float)];
        // The phase step is 2π × 1000 / 48000 ≈ 0.1309 rad per frame, so one cycle spans 48
        // frames.
        var angle = 2.0 * Math.PI * ToneHz / Rate;
        for (var i = 0; i < frames; i++)
        {
            var sample = (float)(Amplitude * Math.Sin(_phase));
            _phase += angle;
            // Wrapping keeps the phase small, so Sin does not lose precision over long runs.
            if (_phase > 2.0 * Math.PI) _phase -= 2.0 * Math.PI;
            for (var channel = 0; channel < Channels; channel++)
            {
                // The same sample goes to each channel, interleaved left then right.
                BitConverter.TryWriteBytes(
                    buffer.AsSpan((i * Channels + channel) * sizeof(float)), sample);
            }
        }
        return buffer;
    }

    /// <summary>
    /// All zeros, and the same 3840 bytes as a default 10 ms tone batch.
    /// </summary>
    public byte[] Silence() => new byte[Rate * BatchMs / 1000 * Channels * sizeof(float)];

    /// The next of the cycling batch lengths, so the meter is run on batches
    /// of mixed lengths rather than the one length the unmixed probe feeds
    /// every batch.
    public byte[] ToneOfMixedSize()
    {
        // One cycle of 10 + 20 + 7 + 100 ms lasts 137 ms. Eighty batches are twenty cycles, 2740
        // ms in all.
        var milliseconds = MixedBatchMs[_mixedBatch % MixedBatchMs.Length];
        _mixedBatch++;
        return Tone(milliseconds);
    }

    public static WaveFormat Format { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels);
}
