using System.Buffers.Binary;
using System.Text;

namespace Inmost.Core;

/// <summary>Everything <see cref="WavFile.Parse"/> learned about a wav.</summary>
public readonly record struct WavInfo(
	int SampleRate,
	int Channels,
	int BitsPerSample,
	int FormatTag,
	int Frames,
	int DataOffset,
	int DataBytes,
	float[] Samples,
	string Problem)
{
	/// <summary>True when the bytes were a wav this build can hear.</summary>
	public bool Ok => Problem.Length == 0;

	/// <summary>Length in seconds, 0 when unreadable.</summary>
	public double Seconds => SampleRate > 0 ? (double) Frames / SampleRate : 0;

	/// <summary>“44100 Hz mono 16-bit 3.20 s” — naming the failure instead when there is one.</summary>
	public string Describe() => Ok
		? $"{SampleRate} Hz {(Channels == 1 ? "mono" : Channels == 2 ? "stereo" : $"{Channels} ch")} {BitsPerSample}-bit {Seconds:0.00} s"
		: "unreadable (" + Problem + ")";
}

/// <summary>
/// Wav files, without depending on anything: writing 16-bit PCM, and reading the
/// common sample formats back as floats.
/// </summary>
public static class WavFile
{
	/// <summary>RIFF(12) + fmt(24) + data(8).</summary>
	public const int HeaderBytes = 44;

	/// <summary>Floats to a 16-bit mono wav.</summary>
	/// <remarks>
	/// Samples are clamped to [-1, 1]; NaN becomes silence.
	/// </remarks>
	public static byte[] ToPcm16(ReadOnlySpan<float> samples, int sampleRate)
	{
		// Two bytes per sample, one channel.
		byte[] pcm = new byte[samples.Length * sizeof(short)];
		for(int i = 0; i < samples.Length; ++i) {
			float x = samples[i];
			// NaN fails both comparisons, so it is tested only after them; infinities clamp like
			// any out-of-range value.
			if(x > 1f) x = 1f;
			else if(x < -1f) x = -1f;
			else if(float.IsNaN(x)) x = 0;
			// Scaling by 32767 maps 1.0 to 32767 and -1.0 to -32767; -32768 is never written.
			BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * sizeof(short)), (short) (x * 32767));
		}

		return FromPcm16(pcm, sampleRate, 1);
	}

	/// <summary>PCM s16le bytes to a wav, whatever its channels.</summary>
	public static byte[] FromPcm16(ReadOnlySpan<byte> pcm, int sampleRate, int channels)
	{
		byte[] header = Header(pcm.Length, sampleRate, channels, 16);
		byte[] wav = new byte[header.Length + pcm.Length];
		header.CopyTo(wav, 0);
		pcm.CopyTo(wav.AsSpan(header.Length));
		return wav;
	}

	/// <summary>The 44 bytes before the samples of a wav.</summary>
	public static byte[] Header(int dataBytes, int sampleRate, int channels, int bitsPerSample)
	{
		byte[] header = new byte[HeaderBytes];
		Span<byte> h = header.AsSpan();
		// Bytes per frame: stereo 16-bit gives 2 × 16 / 8 = 4.
		short block = (short) (channels * bitsPerSample / 8);

		Encoding.ASCII.GetBytes("RIFF").CopyTo(h[0.. 4]);
		// The RIFF size excludes its first 8 bytes: the 36 header bytes after them plus the data,
		// so 32000 data bytes give 32036.
		BinaryPrimitives.WriteInt32LittleEndian(h[ 4.. 8], 36 + dataBytes);
		Encoding.ASCII.GetBytes("WAVE").CopyTo(h[ 8..12]);
		Encoding.ASCII.GetBytes("fmt ").CopyTo(h[12..16]);
		BinaryPrimitives.WriteInt32LittleEndian(h[16..20], 16);
		// Format tag 1 is integer PCM, the only encoding written here.
		BinaryPrimitives.WriteInt16LittleEndian(h[20..22], 1);
		BinaryPrimitives.WriteInt16LittleEndian(h[22..24], (short) channels);
		BinaryPrimitives.WriteInt32LittleEndian(h[24..28], sampleRate);
		// Byte rate, e.g. 16000 Hz mono 16-bit gives 16000 × 2 = 32000.
		BinaryPrimitives.WriteInt32LittleEndian(h[28..32], sampleRate * block);
		BinaryPrimitives.WriteInt16LittleEndian(h[32..34], block);
		BinaryPrimitives.WriteInt16LittleEndian(h[34..36], (short) bitsPerSample);
		Encoding.ASCII.GetBytes("data").CopyTo(h[36..40]);
		BinaryPrimitives.WriteInt32LittleEndian(h[40..44], dataBytes);
		return header;
	}

	/// <summary>
	/// Walks the RIFF chunks instead of assuming 44 bytes of header, because
	/// some encoders write LIST, JUNK or fact chunks in between. Decodes to
	/// float on the way out. Every malformation yields an empty result, never
	/// a throw.
	/// </summary>
	public static WavInfo Parse(ReadOnlySpan<byte> wav)
	{
		// Every failure has zero counts and no samples, so Ok is false and Seconds is 0.
		WavInfo bad(string problem) => new(0, 0, 0, 0, 0, 0, 0, Array.Empty<float>(), problem);

		// Twelve bytes are the least that can hold "RIFF", its size and "WAVE".
		if(wav.Length < 12) return bad("not a WAV");
		if(!"RIFF"u8.SequenceEqual(wav[0.. 4]) || !"WAVE"u8.SequenceEqual(wav[8..12])) return bad("not a WAV");

		int rate = 0, channels = 0, bits = 0, tag = 0;
		int dataOffset = 0;
		ReadOnlySpan<byte> data = default;
		int p = 12;

		// A trailing fragment shorter than a chunk header is ignored.
		while(p + 8 <= wav.Length) {
			ReadOnlySpan<byte> id = wav.Slice(p, 4);
			int size = I32(wav[(p + 4)..]);
			int body = p + 8;
			// A negative or overlong size, as in a truncated file, is cut to the bytes that
			// remain, so a cut-off data chunk still decodes what exists.
			if(size < 0 || size > wav.Length - body) size = Math.Max(0, wav.Length - body);

			if("fmt "u8.SequenceEqual(id) && size >= 16) {
				tag = I16(wav[body..]);
				channels = I16(wav[(body + 2)..]);
				rate = I32(wav[(body + 4)..]);
				bits = I16(wav[(body + 14)..]);
				// I16 sign-extends, so the extensible tag 0xFFFE reads as -2 and is masked before
				// comparing. Its real format sits in the first two bytes of the sub-format field
				// at offset 24, so extensible PCM reports tag 1.
				if((tag & 0xFFFF) == 0xFFFE && size >= 26) tag = I16(wav[(body + 24)..]);
			} else if("data"u8.SequenceEqual(id)) {
				// A later data chunk replaces an earlier one, and likewise for fmt.
				data = wav.Slice(body, size);
				dataOffset = body;
			}
			// Chunks are word aligned: an odd size is followed by one pad byte, so size 7 puts the
			// next chunk at body + 8.
			p = body + size + size % 2;
		}

		if(rate <= 0 || channels <= 0 || bits <= 0) return bad("not a WAV");
		if(data.Length == 0) return bad("not a WAV");

		// An encoding ToFloats does not know still parses as Ok, with no samples and zero frames.
		float[] samples = ToFloats(data, tag, bits);
		int frames = samples.Length / Math.Max(1, channels);
		return new(rate, channels, bits, tag, frames, dataOffset, data.Length, samples, string.Empty);
	}

	/// <summary>Decodes 32-bit float, 16-, 24- or 8-bit PCM; anything else yields no samples.</summary>
	static float[] ToFloats(ReadOnlySpan<byte> data, int tag, int bits)
	{
		// Tag 3 marks IEEE float. The integer depths below are chosen by bit count alone, and
		// trailing bytes short of a whole sample are dropped.
		if(tag == 3 && bits == 32) {
			int n = data.Length / sizeof(float);
			float[] result = new float[n];
			for(int i = 0; i < n; ++i) result[i] = BinaryPrimitives.ReadSingleLittleEndian(data[(i * sizeof(float))..]);
			return result;
		}
		if(bits == 16) {
			int frames = data.Length / sizeof(short);
			float[] result = new float[frames];
			// Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
			for(int i = 0; i < frames; ++i) result[i] = BinaryPrimitives.ReadInt16LittleEndian(data[(i * sizeof(short))..]) / 32768f;
			return result;
		}
		if(bits == 24) {
			int frames = data.Length / 3;
			float[] result = new float[frames];
			for(int i = 0; i < frames; ++i) {
				ReadOnlySpan<byte> b = data.Slice(i * 3, 3);
				int v = b[0] | (b[1] << 8) | (b[2] << 16);
				// Bit 23 is the sign, so the top byte is filled: FF FF FF becomes -1, then -1 /
				// 8388608.
				if((v & 0x800000) != 0) v |= unchecked((int) 0xFF000000);
				result[i] = v / 8388608f;
			}
			return result;
		}
		if(bits == 8) {
			float[] result = new float[data.Length];
			// 8-bit samples are unsigned around 128: 0 gives -1, 128 gives 0, 255 gives 127/128.
			for(int i = 0; i < data.Length; ++i) result[i] = (data[i] - 128) / 128f;
			return result;
		}
		return Array.Empty<float>();
	}

	/// <summary>
	/// A span too short for the field reads as 0, so a truncated header counts as missing instead
	/// of throwing.
	/// </summary>
	private static int I32(ReadOnlySpan<byte> b) => b.Length < 4 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(b);
	private static int I16(ReadOnlySpan<byte> b) => b.Length < 2 ? 0 : BinaryPrimitives.ReadInt16LittleEndian(b);
}

/// <summary>
/// Concatenates two wavs. Only two 16-bit mono PCM wavs of the same shape are joined;
/// otherwise the readable one, or the later one, is returned as it is.
/// </summary>
public static class WavJoin
{
	public static byte[] Join(byte[] front, byte[] back)
	{
		// An empty side yields the other one unchanged.
		if(front is null || front.Length == 0) return back ?? Array.Empty<byte>();
		if(back is null || back.Length == 0) return front;

		WavInfo a = WavFile.Parse(front);
		WavInfo b = WavFile.Parse(back);
		// An unreadable front gives back even when back is unreadable too.
		if(!a.Ok) return back;
		if(!b.Ok) return front;

		// Any difference in shape returns the later wav untouched.
		if(a.SampleRate != b.SampleRate || a.Channels != b.Channels
			|| a.BitsPerSample != b.BitsPerSample || a.FormatTag != b.FormatTag) return back;

		if(a.FormatTag != 1 || a.BitsPerSample != 16 || a.Channels != 1) return back;

		// Only the sample bytes of each input are copied and a fresh header is built, so any LIST,
		// JUNK or fact chunks of either input are dropped.
		byte[] data = new byte[a.DataBytes + b.DataBytes];
		front.AsSpan(a.DataOffset, a.DataBytes).CopyTo(data);
		back.AsSpan(b.DataOffset, b.DataBytes).CopyTo(data.AsSpan(a.DataBytes));

		return WavFile.FromPcm16(data, a.SampleRate, a.Channels);
	}
}
