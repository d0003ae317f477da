namespace Inmost.Core;

/// <summary>One recording window's worth of bands the indicator draws next frame.</summary>
public readonly record struct MeterFrame(float[] Bands, float Peak)
{
    /// What the indicator draws after recording ends: one shared silent frame, since the indicator only reads it.
    public static MeterFrame Silent { get; } = new(new float[MeterBands.Count], 0f);
}
