/*
 * Trims trailing silence from a 16-bit PCM WAV. Trim parses the header, measures loudness in 20 ms
 * hops, and keeps audio up to 200 ms past the last hop at or above the threshold. A new WAV is
 * built only when at least 100 ms would be removed. Otherwise the input array comes back with zero
 * seconds trimmed.
 */
namespace Inmost.Core;

public static class TailTrim
{
    public const int FrameMs = 20;
    public const int MarginMs = 200;
    public const int FloorMs = 100;

    public static (byte[] Pcm, double TrimmedSeconds, double DurationSeconds) Trim(byte[] wav, double silenceRms = 0.004)
    {
        var info = WavFile.Parse(wav);
        if (!info.Ok || info.DataBytes <= 0)
            return (wav, 0, 0);
        // Other sample widths are returned untouched, with their duration still reported.
        if (info.BitsPerSample != 16)
            return (wav, 0, info.Seconds);

        var frameBytes = Math.Max(1, info.Channels * info.BitsPerSample / 8);
        // At 16000 Hz mono, frameBytes is 2 and a hop is 320 samples, or 640 bytes.
        var hopBytes = Math.Max(1, info.SampleRate * FrameMs / 1000) * frameBytes;
        var data = wav.AsSpan(info.DataOffset, info.DataBytes);

        var lastVoiceEndByte = -1;
        for (var offset = 0; offset < info.DataBytes; offset += hopBytes)
        {
            var length = Math.Min(hopBytes, info.DataBytes - offset);
            if (Rms(data.Slice(offset, length)) >= silenceRms)
                lastVoiceEndByte = offset + length;
        }

        if (lastVoiceEndByte < 0)
            return (wav, 0, info.Seconds);

        // At 16000 Hz mono this margin is 3200 samples, or 6400 bytes.
        var marginBytes = info.SampleRate * MarginMs / 1000 * frameBytes;
        var cut = Math.Min(info.DataBytes, lastVoiceEndByte + marginBytes);
        var trimmedSeconds = (info.DataBytes - cut) / (double)frameBytes / info.SampleRate;
        // Cuts shorter than 100 ms are not worth rebuilding the file for.
        if (trimmedSeconds * 1000.0 < FloorMs)
            return (wav, 0, info.Seconds);

        var trimmed = WavFile.FromPcm16(data.Slice(0, cut), info.SampleRate, info.Channels);
        return (trimmed, trimmedSeconds, cut / frameBytes / (double)info.SampleRate);
    }

    private static double Rms(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 2)
            return 0;
        double sum = 0;
        var samples = 0;
        for (var i = 0; i + 1 < frame.Length; i += 2)
        {
            // Reads a little-endian signed sample and scales it to the range -1 to just under 1.
            var sample = (short)(frame[i] | (frame[i + 1] << 8)) / 32768.0;
            sum += sample * sample;
            samples++;
        }
        return samples == 0 ? 0 : Math.Sqrt(sum / samples);
    }
}
