namespace Inmost.Core;

/// <summary>
/// How much audio is held from before a capture starts, so that the first spoken
/// syllable is not lost to the keypress.
/// </summary>
public static class CaptureWarmup
{
    /// <summary>How long a capture start is held, in seconds.</summary>
    public const double HoldSeconds = 0;

    /// <summary>The preroll a normal press takes from before its capture, in milliseconds.</summary>
    public const int PrerollMs = 250;

    /// <summary>The kept window a normal start allocates, in milliseconds.</summary>
    public const int RingMs = 800;

    /// <summary>Converts a byte rate and a duration into whole bytes, zero when either is not positive.</summary>
    public static int Bytes(int bytesPerSecond, int milliseconds)
    {
        // Worked example: 32000 bytes per second gives 8000 bytes over 250 ms and 25600 bytes over
        // 800 ms.
        return bytesPerSecond > 0 && milliseconds > 0
            ? (int)Math.Round(bytesPerSecond * (milliseconds / 1000.0))
            : 0;
    }

    /// <summary>The preroll window for a format, or null when the format has no byte rate.</summary>
    public static CaptureRing? Ring(int bytesPerSecond) =>
        bytesPerSecond > 0 ? new(Bytes(bytesPerSecond, RingMs)) : null;

    /// <summary>The preroll in bytes for a format.</summary>
    public static int Preroll(int bytesPerSecond) =>
        Bytes(bytesPerSecond, PrerollMs);

}

/// <summary>
/// A fixed-size window of the most recent audio: once full, appending discards
/// the oldest bytes.
/// </summary>
public sealed class CaptureRing
{
    /// <summary>
    /// _start is the index of the oldest byte and _count is how many are held; 0 &lt;= _count &lt;=
    /// capacity always holds.
    /// </summary>
    readonly byte[] _bytes;
    int _start, _count;

    /// <summary>An empty window of the given capacity in bytes.</summary>
    /// <remarks>
    /// A window of no bytes cannot hold a sample; a disabled window is Ring returning
    /// null, so a value this small never arrives from the product.
    /// </remarks>
    public CaptureRing(int capacity)
    {
        // A zero capacity would make the modulo arithmetic in Append and Tail divide by zero.
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity),
                "a ring with no room is not a ring");
        _bytes = new byte[capacity];
    }

    public int Capacity => _bytes.Length;
    public int Count => _count;

    /// <summary>Appends bytes, discarding the oldest ones once full.</summary>
    public void Append(ReadOnlySpan<byte> audio)
    {
        if (audio.Length == 0) return;
        // A chunk this large replaces everything, so the window restarts at index 0 and is full.
        if (audio.Length >= _bytes.Length)
        {
            // At least as many bytes as the window holds: keep the last capacity of them.
            int keep = _bytes.Length;
            audio[^keep..].CopyTo(_bytes);
            _start = 0;
            _count = _bytes.Length;
            return;
        }

        // end is where the next byte goes. Worked example: capacity 10, start 7 and count 5 give
        // end 2.
        int end = (_start + _count) % _bytes.Length;
        int first = Math.Min(audio.Length, _bytes.Length - end);
        audio[..first].CopyTo(_bytes.AsSpan(end));
        // This wrapped part is empty when the first copy took the whole chunk.
        audio[first..].CopyTo(_bytes);
        // over is how many of the oldest bytes were overwritten. Worked example: capacity 10,
        // count 8 and an append of 5 give over 3, so _start moves 3.
        var over = audio.Length - (_bytes.Length - _count);
        if (over <= 0)
        {
            _count += audio.Length;
            return;
        }
        _start = (_start + over) % _bytes.Length;
        _count = _bytes.Length;
    }

    /// <summary>The newest bytes, up to the given count.</summary>
    /// <remarks>Oldest first.</remarks>
    public byte[] Tail(int bytes)
    {
        // A request above the held count gives what is held, and a negative request gives an empty
        // array.
        int length = Math.Clamp(bytes, 0, _count);
        byte[] held = new byte[length];
        if (length == 0) return held;
        // Worked example: capacity 10, start 6, count 10 and length 4 give (6 + 10 - 4) % 10 = 2.
        int tail = (_start + _count - length) % _bytes.Length;
        int first = Math.Min(length, _bytes.Length - tail);
        Array.Copy(_bytes, tail, held, 0, first);
        // The tail wraps past the array's end, so the rest comes from index 0.
        if (first < length)
            Array.Copy(_bytes, 0, held, first, length - first);
        return held;
    }
}
