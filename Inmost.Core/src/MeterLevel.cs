using System;

namespace Inmost.Core;

/// <summary>
/// Reads peak-normalised band magnitudes against the run's own recent loud
/// level, so the bars can reach their ceiling even when the music sits well
/// below full scale.  The band shape is shown through a 48 dB window under the
/// frame's peak.  The overall level rides separately, from 30 dB below the
/// reference to 12 dB above it, so quiet audio still reads lower.
///
/// The reference follows the peaks slowly.  It can be seeded from the first
/// frame.  After that it moves a small step toward each frame's peak, and a
/// spike counts only up to a multiple of the reference.
/// </summary>
public sealed class MeterLevel
{
    /// <summary>The spectrum is normalised to its own peak, so this is the window it is shown through.</summary>
    public const float WindowDb = 48;
    /// <summary>
    /// The level spans 42 dB, so a peak equal to the reference reads (0 + 30) / 42, about 0.714.
    /// </summary>
    public const float FloorDb = -30;
    public const float CeilingDb = 12;

    /// <summary>
    /// Where the reference opens before any frame arrives, and the highest
    /// value the first frame may seed it with.
    /// </summary>
    public const float InitialReference = 0.08f;

    /// <summary>How low the reference is allowed to fall.</summary>
    public const float MinimumReference = 0.002f;

    /// <summary>Whether any frame has reached the reference yet.</summary>
    public bool Seeded { get; private set; }

    /// <summary>
    /// Where the trust in louder frames ends: nothing is believed past this
    /// multiple of the reference. Without it a single spike could drag the
    /// whole window for the rest of the run.
    /// </summary>
    public const float ObservationLimit = 2f;

    /// <summary>The share of the distance to each observed peak that the reference moves per frame.</summary>
    public const float ReferenceWeight = 0.02f;

    /// <summary>How much of the height is spread over the spectrum's shape; the rest is the overall level.</summary>
    public const float BaseShare = 0.2f;

    /// <summary>
    /// Starts at InitialReference and never falls below MinimumReference.
    /// </summary>
    public float Reference { get; private set; } = InitialReference;

    public MeterLevel(bool seedFromFirstFrame = true) => _seedFromFirstFrame = seedFromFirstFrame;

    /// <summary>If true, the first frame seeds the reference directly.</summary>
    private readonly bool _seedFromFirstFrame;

    /// <summary>How loud a band is against the loudest part of the spectrum: 0 at 48 dB below the peak, 1 at the peak itself.</summary>
    public static float Shape(float band, float peak)
    {
        // Zero or non-finite inputs read 0 instead of sending the logarithm to minus infinity or
        // NaN.
        if (!float.IsFinite(band) || !float.IsFinite(peak) || band <= 0 || peak <= 0)
        {
            return 0;
        }

        // A band at a tenth of the peak sits at -20 dB and reads (48 - 20) / 48, about 0.583.
        return Math.Clamp((20 * MathF.Log10(band / peak) + WindowDb) / WindowDb, 0, 1);
    }

    /// <summary>How the whole frame reads against the run's recent loudness, from -30 dB (0) to +12 dB (1).</summary>
    public static float Level(float peak, float reference)
    {
        if (!float.IsFinite(peak) || !float.IsFinite(reference) || peak <= 0 || reference <= 0)
        {
            return 0;
        }

        return Math.Clamp((20 * MathF.Log10(peak / reference) - FloorDb) / (CeilingDb - FloorDb), 0, 1);
    }

    /// <summary>
    /// A band's final height: a quiet one of a loud frame still moves a little,
    /// and a loud one of a quiet frame still fades.
    /// </summary>
    public static float Height(float band, float peak, float reference)
    {
        var level = Level(peak, reference);

        // Level 0 keeps 20% of the shape and level 1 keeps all of it. A band at the peak with
        // level 0.714 stands at 0.2 + 0.8 * 0.714, about 0.771.
        return Shape(band, peak) * (BaseShare + (1 - BaseShare) * level);
    }

    public MeterReading Apply(MeterFrame frame)
    {
        // Observed first, so this frame's own peak already moves the reference it is read against.
        Observe(frame.Peak);

        var reference = Reference;
        var level = Level(frame.Peak, reference);
        var bands = new float[MeterBands.Count];

        for (var i = 0; i < bands.Length; i++)
        {
            // Bands missing from the frame read 0.
            bands[i] = Height(i < frame.Bands.Length ? frame.Bands[i] : 0, frame.Peak, reference);
        }

        return new MeterReading(bands, level);
    }

    /// <summary>
    /// Moves the reference <see cref="ReferenceWeight" /> of the way toward the
    /// frame's peak, capped at <see cref="ObservationLimit" /> times the
    /// reference; when seeding, the first frame sets it directly.
    /// </summary>
    public void Observe(float peak)
    {
        // Zero peaks leave the reference alone, so silent frames never drag it down.
        if (!float.IsFinite(peak) || peak <= 0)
        {
            return;
        }

        if (!Seeded && _seedFromFirstFrame)
        {
            Seeded = true;
            // A first peak of 0.5 seeds 0.08, and a first peak of 0.001 seeds 0.002.
            Reference = Math.Clamp(peak, MinimumReference, InitialReference);

            return;
        }

        // Set even when seeding is off, so Seeded reports that any positive peak has been
        // observed.
        Seeded = true;

        // Starting from 0.08, a peak of 1 counts only as 0.16 and moves the reference to 0.08 +
        // 0.02 * 0.08 = 0.0816.
        var observed = Math.Min(peak, Reference * ObservationLimit);

        Reference = Math.Max(MinimumReference, Reference + ReferenceWeight * (observed - Reference));
    }
}
