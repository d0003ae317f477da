using System;

namespace Inmost.Core;

/// <summary>
/// A noise gate for the meter that learns the room from the buffers it counts.
///
/// Each window's RMS is counted into a histogram of half-octave buckets that
/// starts at <see cref="LeastRms" />. The room level is the histogram's 10th
/// percentile and the voice level its 90th. The floor moves only after
/// <see cref="LeastBuffers" /> buffers have been counted and the voice level
/// sits at least <see cref="RangeRatio" /> times above the room level. It then
/// lies <see cref="QuietShare" /> of the way from room to voice, never above
/// <see cref="MeterBands.SilenceRms" />. Until then the floor is
/// <see cref="MeterBands.SilenceRms" />.
/// </summary>
public sealed class MeterGate
{
    /// <summary>
    /// A ratio of 3 is about 9.5 dB between the 10th and 90th percentiles.
    /// </summary>
    public const double RangeRatio = 3;

    /// <summary>
    /// With room at 0.001 and voice at 0.01, the floor is 0.001 + 0.009 * 0.18 = 0.00262, under the
    /// 0.004 cap. Because of the cap, learning can only lower the threshold.
    /// </summary>
    public const double QuietShare = 0.18;

    public const int LeastBuffers = 20;

    /// <summary>The histogram's bottom edge, 2^-12 (about -72 dBFS).</summary>
    private const double LeastRms = 0.000244140625; // 2^-12

    /// <summary>Two buckets per octave.</summary>
    private const double BucketsPerOctave = 2;

    /// <summary>64 buckets, spanning 2^-12 up to 2^20.</summary>
    private const int BucketCount = 64;

    /// <summary>
    /// Counts never decay, so the percentiles cover every buffer since construction.
    /// </summary>
    private readonly int[] _counts = new int[BucketCount];

    /// <summary>How many buffers have been put through the gate so far.</summary>
    public int Buffers => _buffers;

    private int _buffers;

    /// <summary>The room percentile's level; held at 0 before the first buffer counts.</summary>
    public double Room => _buffers == 0 ? 0 : LevelOf(PercentileBucket(0.10));

    /// <summary>The voice percentile's level; held at 0 before the first buffer counts.</summary>
    public double Voice => _buffers == 0 ? 0 : LevelOf(PercentileBucket(0.90));

    /// <summary>
    /// Whether enough buffers have been counted and the voice percentile sits
    /// at least <see cref="RangeRatio" /> times above the room's.
    /// </summary>
    public bool HasRange => _buffers >= LeastBuffers && Voice >= Room * RangeRatio;

    /// <summary>
    /// The floor a batch is gated on: the boundary between the two
    /// percentiles while the range holds, <see cref="MeterBands.SilenceRms" />
    /// otherwise. Everything below it counts silent; at or above it, live.
    /// </summary>
    public double Floor => HasRange
        ? Math.Min(MeterBands.SilenceRms, Room + (Voice - Room) * QuietShare)
        : MeterBands.SilenceRms;

    /// <summary>
    /// Counts one window's RMS into the histogram; zero, negative and
    /// non-finite values do not count.
    /// </summary>
    public void Observe(double rms)
    {
        if (!double.IsFinite(rms) || rms <= 0)
        {
            return;
        }

        _counts[BucketOf(rms)]++;
        _buffers++;
    }

    /// <summary>Whether a window's RMS counts as silence under the current floor.</summary>
    public bool IsSilence(double rms) => !double.IsFinite(rms) || rms < Floor;

    /// <summary>
    /// An RMS of 0.001 lands in bucket floor(2 * log2(4.096)) = 4, which reads back at its lower
    /// edge, 2^-10 or about 0.000977. Anything under 2^-12 goes to bucket 0, and anything past the
    /// top goes to 63.
    /// </summary>
    private static int BucketOf(double rms) => Math.Clamp(
        (int)Math.Floor(Math.Log2(rms / LeastRms) * BucketsPerOctave),
        0,
        BucketCount - 1);

    /// <summary>The level at a bucket's lower edge.</summary>
    private static double LevelOf(int bucket) =>
        LeastRms * Math.Pow(2, bucket / BucketsPerOctave);

    /// <summary>The bucket the <paramref name="share" />-quantile falls into, nearest rank.</summary>
    private int PercentileBucket(double share)
    {
        // Nearest rank with 25 buffers: the 10th percentile is the 3rd smallest (ceil 2.5), and
        // the 90th is the 23rd (ceil 22.5).
        var rank = Math.Max(1, (int)Math.Ceiling(share * _buffers));
        var seen = 0;

        for (var i = 0; i < BucketCount; i++)
        {
            seen += _counts[i];

            if (seen >= rank)
            {
                return i;
            }
        }

        // Reached only if the counts fall short of the rank.
        return BucketCount - 1;
    }
}
