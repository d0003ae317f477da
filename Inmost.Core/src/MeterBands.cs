using System;

namespace Inmost.Core;

/// <summary>
/// Turns the newest window of mono PCM into <see cref="Count" /> frequency bands.
///
/// A Hann window of <see cref="WindowSize" /> samples is taken from the end of
/// the buffer and run through a fast Fourier transform. The half-spectrum is
/// then cut into logarithmically spaced bands between <see cref="LowHz" /> and
/// <see cref="HighHz" />, or just below Nyquist if that is lower. Each band's
/// average magnitude has <see cref="BandFloor" /> taken off it.
///
/// The input is the latest read of whatever the capture delivered, not
/// something that has to be a power of two; the window is whatever sits at the
/// end of that buffer.
/// </summary>
public static class MeterBands
{
    /// <summary>
    /// MirrorIndex spreads these 28 slots across outputs 0 to 27, each output used once.
    /// </summary>
    public const int Count = 28;

    /// <summary>The number of samples each analysis transforms.</summary>
    public const int WindowSize = 1024;

    public const double LowHz = 90;

    public const double HighHz = 6000;

    /// <summary>
    /// At 8000 Hz Nyquist is 4000 Hz, so the top edge becomes 3920 Hz instead of HighHz. From 44100
    /// Hz up, HighHz is the lower of the two and wins.
    /// </summary>
    public const double NyquistShare = 0.98;

    /// <summary>
    /// Taken off each band's normalised average, so a band at or under it reads exactly 0.
    /// </summary>
    public const double BandFloor = 0.00002;

    /// <summary>
    /// The default threshold on the newest window's RMS; Analyze returns MeterFrame.Silent below
    /// it. MeterGate never lets its floor go above this.
    /// </summary>
    public const double SilenceRms = 0.004;

    private static readonly double[] Window = HannWindow(WindowSize);

    /// <summary>Keeps the Hann taper from flattening the readings.</summary>
    private const double HannScale = 1.632993161855452; // sqrt(8 / 3)

    /// <summary>
    /// Fifty milliseconds gives twenty analyses a second; MeterCadence derives its default period
    /// from this.
    /// </summary>
    public const int IntervalMs = 50;

    /// <summary>
    /// Which output a slot lands on: the upper half fills the even outputs
    /// and the lower half, mirrored, the odd ones.
    /// </summary>
    public static int MirrorIndex(int slot, int count)
    {
        var half = count / 2;

        // With count 28, half is 14. Slot 14 goes to 0 and slot 27 to 26, while slot 13 goes to 1
        // and slot 0 to 27.
        return slot >= half
            ? (slot - half) * 2
            : (half - 1 - slot) * 2 + 1;
    }

    /// <summary>
    /// Returns MeterFrame.Silent when the buffer is shorter than a window, the rate is not
    /// positive, or the window's RMS is below silenceRms.
    /// </summary>
    public static MeterFrame Analyze(ReadOnlySpan<float> mono, int sampleRate, double silenceRms = SilenceRms)
    {
        if (mono.Length < WindowSize || sampleRate <= 0)
        {
            return MeterFrame.Silent;
        }

        if (FrameRms(mono) < silenceRms)
        {
            return MeterFrame.Silent;
        }

        // The newest window, not the oldest: that is the sound on the clock.
        var offset = mono.Length - WindowSize;
        var real = new double[WindowSize];
        var imaginary = new double[WindowSize];

        for (var i = 0; i < WindowSize; i++)
        {
            real[i] = mono[offset + i] * Window[i];
        }

        // Transform needs a power-of-two length, and 1024 is 2^10.
        Transform(real, imaginary);

        var half = WindowSize / 2;
        var spectrum = new double[half];

        for (var i = 0; i < half; i++)
        {
            // Doubled because only the positive-frequency half is kept, and each real sine's
            // magnitude is split across both halves.
            spectrum[i] = 2 * Math.Sqrt(real[i] * real[i] + imaginary[i] * imaginary[i]);
        }

        var bands = new float[Count];
        var peak = 0f;

        var top = Math.Min(HighHz, sampleRate / 2.0 * NyquistShare);
        // Hz per bin, for example 48000 / 1024 = 46.875.
        var resolution = (double)sampleRate / WindowSize;
        var last = half - 1;

        for (var band = 0; band < Count; band++)
        {
            // The edges are geometric from LowHz to top, so every band spans the same ratio. At
            // 48000 Hz that ratio is (6000 / 90)^(1/28), about 1.162, so band 0 runs from 90 to
            // about 104.6 Hz.
            var lowerHz = LowHz * Math.Pow(top / LowHz, band / (double)Count);
            var upperHz = LowHz * Math.Pow(top / LowHz, (band + 1) / (double)Count);
            var lowerBin = (int)(lowerHz / resolution);
            var upperBin = (int)(upperHz / resolution);

            var start = Math.Min(lowerBin, last);
            // end is a bin count that is never below 1, and start + end never passes half. A band
            // narrower than a bin still reads one bin, and neighbouring bands can read the same
            // one.
            var end = Math.Max(Math.Min(Math.Max(upperBin, start + 1), last), start + 1) - start;

            var sum = 0.0;

            for (var bin = start; bin < start + end; bin++)
            {
                sum += spectrum[bin];
            }

            // Dividing by the bin count averages the band, and dividing by WindowSize scales the
            // unnormalised transform. The floor comes off afterwards, and negatives clamp to 0.
            var energy = (float)Math.Max(0, sum / end / WindowSize - BandFloor);

            bands[band] = energy;
            // The largest band after the floor, or 0 when every band is under it.
            peak = Math.Max(peak, energy);
        }

        return new MeterFrame(bands, peak);
    }

    /// <summary>
    /// The root mean square of the newest window's samples, or 0 while the
    /// buffer is shorter than a window.
    /// </summary>
    public static double FrameRms(ReadOnlySpan<float> mono)
    {
        if (mono.Length < WindowSize)
        {
            return 0;
        }

        var offset = mono.Length - WindowSize;
        var energy = 0.0;

        for (var i = 0; i < WindowSize; i++)
        {
            var sample = mono[offset + i];
            energy += sample * sample;
        }

        return Math.Sqrt(energy / WindowSize);
    }

    // The scale keeps the windowed energy at the level of its input, which is
    // what lets the floor be read as an absolute energy.
    private static double[] HannWindow(int size)
    {
        var coefficients = new double[size];

        for (var i = 0; i < size; i++)
        {
            // The divisor is size rather than size - 1, which gives the periodic form. Its mean
            // square over a period is 3/8, so sqrt(8/3) brings it back to 1.
            coefficients[i] = HannScale * 0.5 * (1 - Math.Cos(2 * Math.PI * i / size));
        }

        return coefficients;
    }

    /// <summary>
    /// Iterative radix-2 transform, done in place, so the length has to be a power of two. The
    /// negative angle makes it the forward transform, and the output is not divided by the length.
    /// </summary>
    private static void Transform(double[] real, double[] imaginary)
    {
        var length = real.Length;

        // Bit-reversal reorder: j is i with its bits reversed. Swapping only when i < j moves each
        // pair once.
        for (int i = 1, j = 0; i < length; i++)
        {
            var bit = length >> 1;

            while ((j & bit) != 0)
            {
                j ^= bit;
                bit >>= 1;
            }

            j ^= bit;

            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
            }
        }

        for (var size = 2; size <= length; size *= 2)
        {
            var angle = -2 * Math.PI / size;
            var waveReal = Math.Cos(angle);
            var waveImaginary = Math.Sin(angle);

            for (var start = 0; start < length; start += size)
            {
                var stepReal = 1.0;
                var stepImaginary = 0.0;

                for (var pair = 0; pair < size / 2; pair++)
                {
                    var evenReal = real[start + pair];
                    var evenImaginary = imaginary[start + pair];

                    var oddReal = real[start + pair + size / 2] * stepReal
                                  - imaginary[start + pair + size / 2] * stepImaginary;

                    var oddImaginary = real[start + pair + size / 2] * stepImaginary
                                       + imaginary[start + pair + size / 2] * stepReal;

                    real[start + pair] = evenReal + oddReal;
                    imaginary[start + pair] = evenImaginary + oddImaginary;
                    real[start + pair + size / 2] = evenReal - oddReal;
                    imaginary[start + pair + size / 2] = evenImaginary - oddImaginary;

                    // The twiddle advances by one complex multiply per pair instead of a fresh cos
                    // and sin, so rounding builds up over at most length / 2 steps.
                    var next = stepReal * waveReal - stepImaginary * waveImaginary;
                    stepImaginary = stepReal * waveImaginary + stepImaginary * waveReal;
                    stepReal = next;
                }
            }
        }
    }
}
