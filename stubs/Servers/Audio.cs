/*
 * The recordings the stand-ins hold, as 8 kHz 16-bit mono PCM, and the two forms they hand out: a
 * WAV file (CRM) and GSM 06.10 frames (PBX). The GSM encoder is a plain one, not the full RPE-LTP
 * analysis: it leaves the LPC and long-term predictors neutral and codes the pre-emphasised signal
 * itself as regular pulses, so any GSM 06.10 decoder turns its frames back into audible speech-band
 * audio.
 */
namespace StandIns;

public static class Audio
{
	/// <summary>A recording of the call: two tones in turn, as a caller and an agent would alternate.</summary>
	public static short[] Recording(int seconds) =>
		[.. Enumerable.Range(0, seconds * 8000).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * (i / 4000 % 2 == 0 ? 440 : 660) * i / 8000)))];

	public static byte[] Wav(short[] pcm)
	{
		using var stream = new MemoryStream();
		using var writer = new BinaryWriter(stream);
		writer.Write("RIFF"u8);
		writer.Write(36 + pcm.Length * 2);
		writer.Write("WAVEfmt "u8);
		writer.Write(16);
		writer.Write((short)1);
		writer.Write((short)1);
		writer.Write(8000);
		writer.Write(16000);
		writer.Write((short)2);
		writer.Write((short)16);
		writer.Write("data"u8);
		writer.Write(pcm.Length * 2);
		foreach (var sample in pcm) writer.Write(sample);
		writer.Flush();
		return stream.ToArray();
	}

	// LAR codes that decode to reflection coefficients near zero, so the synthesis filter passes
	// the excitation through.
	private static readonly int[] NeutralLar = [32, 32, 20, 11, 8, 4, 3, 2];
	private static readonly int[] LarBits = [6, 6, 5, 5, 4, 4, 3, 3];
	private static readonly int[] Fac = [18431, 20479, 22527, 24575, 26623, 28671, 30719, 32767];

	/// <summary>33-byte GSM 06.10 frames, 160 samples each.</summary>
	public static byte[] Gsm(short[] pcm)
	{
		var frames = new List<byte>();
		double previous = 0;
		for (int start = 0; start + 160 <= pcm.Length; start += 160)
		{
			var bits = new Bits();
			bits.Put(0xD, 4);
			for (int i = 0; i < 8; i++) bits.Put(NeutralLar[i], LarBits[i]);
			for (int sub = 0; sub < 4; sub++)
			{
				// The decoder de-emphasises and doubles, so the encoder pre-emphasises and halves.
				var x = new double[40];
				for (int k = 0; k < 40; k++)
				{
					double s = pcm[start + sub * 40 + k];
					x[k] = (s - 0.86 * previous) / 2;
					previous = s;
				}
				int grid = Enumerable.Range(0, 4).MaxBy(m => Enumerable.Range(0, 13).Sum(i => x[m + 3 * i] * x[m + 3 * i]));
				var pulses = Enumerable.Range(0, 13).Select(i => x[grid + 3 * i]).ToArray();
				double peak = pulses.Max(Math.Abs);
				int xmaxc = Enumerable.Range(0, 64).FirstOrDefault(c => Level(c, 7) >= peak, 63);
				bits.Put(40, 7);
				bits.Put(0, 2);
				bits.Put(grid, 2);
				bits.Put(xmaxc, 6);
				foreach (var pulse in pulses) bits.Put(Enumerable.Range(0, 8).MinBy(code => Math.Abs(Level(xmaxc, code) - pulse)), 3);
			}
			frames.AddRange(bits.Bytes);
		}
		return [.. frames];
	}

	/// <summary>The pulse value a decoder gives for a block maximum code and a pulse code.</summary>
	private static double Level(int xmaxc, int code)
	{
		int exp = xmaxc > 15 ? (xmaxc >> 3) - 1 : 0;
		int mant = xmaxc - (exp << 3);
		if (mant == 0) { exp = -4; mant = 7; }
		else { while ((mant & 8) == 0) { mant = (mant << 1) | 1; exp--; } mant -= 8; }
		return Fac[mant] / 32768.0 * ((code << 1) - 7) * 4096 / Math.Pow(2, 6 - exp);
	}

	private sealed class Bits
	{
		private readonly List<byte> _bytes = [];
		private int _used = 8;

		public IReadOnlyList<byte> Bytes => _bytes;

		public void Put(int value, int count)
		{
			for (int i = count - 1; i >= 0; i--)
			{
				if (_used == 8) { _bytes.Add(0); _used = 0; }
				_bytes[^1] |= (byte)(((value >> i) & 1) << (7 - _used++));
			}
		}
	}
}
