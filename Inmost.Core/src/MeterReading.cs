namespace Inmost.Core;

/// <summary>One meter reading: the 28 bands and the loudness.</summary>
public readonly record struct MeterReading(float[] Bands, float Loudness)
{
    /// What a freshly armed recording starts from and what an idle state reads: one shared array.
    public static MeterReading Silent { get; } = new(new float[MeterBands.Count], 0f);
}
