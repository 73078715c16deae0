// Stands in for OpenAI's speech recognition: the "speech" this stand-in hears is a tone alphabet.
// Letter i of a-z (i = 0 for 'a') is a 100 ms sine at 500 + 30·i Hz; letters are 20 ms apart,
// words 600 ms apart. Encode writes such audio; Decode hears it again (Goertzel per tone).
using System.Buffers.Binary;
using System.Text;

static class Tones
{
	public const int Rate = 24000;
	const double Amplitude = 0.5;

	/// <summary>The words' letters as 16-bit mono PCM at 24 kHz, with 300 ms of quiet at each end.</summary>
	public static byte[] Encode(string text)
	{
		var samples = new List<short>();
		void Quiet(int ms) => samples.AddRange(new short[Rate * ms / 1000]);
		Quiet(300);
		var words = text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		for (var w = 0; w < words.Length; w++)
		{
			if (w > 0) Quiet(600);
			var letters = words[w].Where(c => c is >= 'a' and <= 'z').ToArray();
			for (var l = 0; l < letters.Length; l++)
			{
				if (l > 0) Quiet(20);
				var frequency = 500 + 30 * (letters[l] - 'a');
				for (var n = 0; n < Rate / 10; n++)
					samples.Add((short)(Amplitude * 32767 * Math.Sin(2 * Math.PI * frequency * n / Rate)));
			}
		}
		Quiet(300);
		var pcm = new byte[samples.Count * 2];
		for (var i = 0; i < samples.Count; i++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), samples[i]);
		return pcm;
	}

	/// <summary>
	/// The words heard in 16-bit mono PCM. Tones are found by loudness in 5 ms frames; a tone of
	/// at least 40 ms is one letter, named by the strongest of the 26 frequencies over it; a quiet
	/// of 300 ms or more between tones parts words.
	/// </summary>
	public static string Decode(ReadOnlySpan<byte> pcm, int rate = Rate)
	{
		var samples = new double[pcm.Length / 2];
		for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm[(i * 2)..]) / 32768.0;
		var frame = rate / 200;
		var text = new StringBuilder();
		int start = -1, lastEnd = -1;
		for (var f = 0; f * frame <= samples.Length; f++)
		{
			var loud = (f + 1) * frame <= samples.Length && Rms(samples.AsSpan(f * frame, frame)) > 0.05;
			if (loud && start < 0) start = f * frame;
			if (loud || start < 0) continue;
			var end = f * frame;
			if (end - start >= rate * 40 / 1000)
			{
				if (lastEnd >= 0 && start - lastEnd >= rate * 300 / 1000) text.Append(' ');
				text.Append(Letter(samples.AsSpan(start, end - start), rate));
				lastEnd = end;
			}
			start = -1;
		}
		return text.ToString();
	}

	static double Rms(ReadOnlySpan<double> s)
	{
		double sum = 0;
		foreach (var x in s) sum += x * x;
		return Math.Sqrt(sum / s.Length);
	}

	static char Letter(ReadOnlySpan<double> tone, int rate)
	{
		var best = 0;
		double bestPower = -1;
		for (var i = 0; i < 26; i++)
		{
			// Goertzel: the power of one frequency over the tone.
			var coefficient = 2 * Math.Cos(2 * Math.PI * (500 + 30 * i) / rate);
			double s1 = 0, s2 = 0;
			foreach (var x in tone) (s1, s2) = (x + coefficient * s1 - s2, s1);
			var power = s1 * s1 + s2 * s2 - coefficient * s1 * s2;
			if (power > bestPower) (best, bestPower) = (i, power);
		}
		return (char)('a' + best);
	}

	/// <summary>A RIFF/WAVE file of 16-bit mono PCM at 24 kHz.</summary>
	public static byte[] Wav(byte[] pcm)
	{
		var file = new byte[44 + pcm.Length];
		var s = file.AsSpan();
		Encoding.ASCII.GetBytes("RIFF", s);
		BinaryPrimitives.WriteInt32LittleEndian(s[4..], 36 + pcm.Length);
		Encoding.ASCII.GetBytes("WAVEfmt ", s[8..]);
		BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16);
		BinaryPrimitives.WriteInt16LittleEndian(s[20..], 1);
		BinaryPrimitives.WriteInt16LittleEndian(s[22..], 1);
		BinaryPrimitives.WriteInt32LittleEndian(s[24..], Rate);
		BinaryPrimitives.WriteInt32LittleEndian(s[28..], Rate * 2);
		BinaryPrimitives.WriteInt16LittleEndian(s[32..], 2);
		BinaryPrimitives.WriteInt16LittleEndian(s[34..], 16);
		Encoding.ASCII.GetBytes("data", s[36..]);
		BinaryPrimitives.WriteInt32LittleEndian(s[40..], pcm.Length);
		pcm.CopyTo(s[44..]);
		return file;
	}

	/// <summary>The PCM and rate of a 16-bit mono PCM WAV file, or null for anything else.</summary>
	public static (byte[] Pcm, int Rate)? ReadWav(byte[] file)
	{
		if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != "RIFF" || Encoding.ASCII.GetString(file, 8, 4) != "WAVE") return null;
		int rate = 0;
		for (var at = 12; at + 8 <= file.Length;)
		{
			var id = Encoding.ASCII.GetString(file, at, 4);
			var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(at + 4)), (uint)(file.Length - at - 8));
			var body = file.AsSpan(at + 8, size);
			if (id == "fmt " && size >= 16)
			{
				if (BinaryPrimitives.ReadUInt16LittleEndian(body) != 1 || BinaryPrimitives.ReadUInt16LittleEndian(body[2..]) != 1
					|| BinaryPrimitives.ReadUInt16LittleEndian(body[14..]) != 16) return null;
				rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
			}
			else if (id == "data") return rate > 0 ? (body.ToArray(), rate) : null;
			at += 8 + size + (size & 1);
		}
		return null;
	}
}
