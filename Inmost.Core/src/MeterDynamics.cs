using System;

namespace Inmost.Core;

/// <summary>
/// Glides the displayed meter toward each new target instead of letting it
/// snap.  The meter updates about twenty times a second; with this the bars
/// rise quickly to follow a beat and fall back slowly between.
///
/// Two time constants rather than one is the point: a single smoothing time
/// either lags the music or flickers with it.
/// </summary>
public sealed class MeterDynamics
{
    /// <summary>
    /// At a 50 ms step a rise covers 1 - e^-1, about 63% of the distance.
    /// </summary>
    public const float AttackTau = 0.05f;

    /// <summary>
    /// At a 50 ms step a fall covers 1 - e^(-0.05 / 0.29), about 16% of the distance.
    /// </summary>
    public const float ReleaseTau = 0.29f;

    /// <summary>One two-hundred-fortieth of a second: the shortest interval one step accounts for.</summary>
    public const float MinStep = 1f / 240f;

    /// <summary>
    /// One fifteenth of a second: the longest interval one step accounts for,
    /// so a stall does not carry the meter straight to the newest target.
    /// </summary>
    public const float MaxStep = 1f / 15f;

    private float _loudness;

    public MeterReading Current { get; private set; } = MeterReading.Silent;

    /// <summary>
    /// What an elapsed interval moves the glide by, kept between
    /// <see cref="MinStep" /> and <see cref="MaxStep" />.
    /// </summary>
    public static double Step(double elapsedSeconds) =>
        Math.Clamp(elapsedSeconds, MinStep, MaxStep);

    public MeterReading Advance(MeterReading target, double elapsedSeconds)
    {
        // A one-second stall counts as 1/15 s, so a rise covers about 74% of the distance instead
        // of arriving.
        var step = Step(elapsedSeconds);

        for (var i = 0; i < _bands.Length; i++)
        {
            // Bands missing from the target glide to 0.
            _bands[i] = Move(_bands[i], i < target.Bands.Length ? target.Bands[i] : 0, step);
        }

        _loudness = Move(_loudness, target.Loudness, step);

        // A copy, so later calls do not change a reading already handed out.
        Current = new MeterReading((float[])_bands.Clone(), _loudness);

        return Current;
    }

    public void Reset()
    {
        Array.Clear(_bands);
        _loudness = 0;

        Current = MeterReading.Silent;
    }

    private static float Move(float level, float target, double dt)
    {
        var tau = target > level ? AttackTau : ReleaseTau;
        var next = level + (target - level) * (1 - Math.Exp(-dt / tau));

        // Each level stays within 0 to 1 whatever the target.
        return (float)Math.Clamp(next, 0, 1);
    }

    private readonly float[] _bands = new float[MeterBands.Count];
}
