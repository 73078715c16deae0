using System.Buffers.Binary;
using System.Text;

namespace ObreZa.Core;

/// <summary>RIFF/WAVE files of 24 kHz mono 16-bit PCM, the audio the sessions use.</summary>
public static class Wav
{
	const int Rate = 24000;

	/// <summary>The PCM samples of such a file; any other file throws <see cref="InvalidDataException"/>.</summary>
	public static byte[] Read(byte[] bytes)
	{
		if (bytes.Length < 12 || Ascii(bytes, 0) != "RIFF" || Ascii(bytes, 8) != "WAVE")
			throw new InvalidDataException("Not a WAV file: no RIFF/WAVE header.");
		var formatSeen = false;
		for (var at = 12; at + 8 <= bytes.Length;)
		{
			var id = Ascii(bytes, at);
			// A streaming writer may leave the size too large: the chunk ends with the file.
			var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4)), (uint)(bytes.Length - at - 8));
			var body = bytes.AsSpan(at + 8, size);
			if (id == "fmt ")
			{
				if (size < 16) throw new InvalidDataException("The WAV file's fmt chunk is too short.");
				var tag = BinaryPrimitives.ReadUInt16LittleEndian(body);
				var channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
				var rate = BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
				var bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
				if (tag != 1 || channels != 1 || rate != Rate || bits != 16)
					throw new InvalidDataException(
						$"The WAV file holds {(tag == 1 ? "PCM" : $"format {tag}")}, {rate} Hz, {channels} channel(s), {bits}-bit; 24 kHz mono 16-bit PCM is needed.");
				formatSeen = true;
			}
			else if (id == "data")
			{
				if (!formatSeen) throw new InvalidDataException("The WAV file has no fmt chunk before its data.");
				return body.ToArray();
			}
			// Chunks are padded to an even size.
			at += 8 + size + (size & 1);
		}
		throw new InvalidDataException("The WAV file has no data chunk.");
	}

	/// <summary>A WAV file holding <paramref name="pcm"/> as 24 kHz mono 16-bit samples.</summary>
	public static byte[] Write(byte[] pcm)
	{
		var file = new byte[44 + pcm.Length];
		var span = file.AsSpan();
		Encoding.ASCII.GetBytes("RIFF", span);
		BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + pcm.Length));
		Encoding.ASCII.GetBytes("WAVEfmt ", span[8..]);
		BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
		BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1); // PCM
		BinaryPrimitives.WriteUInt16LittleEndian(span[22..], 1); // mono
		BinaryPrimitives.WriteUInt32LittleEndian(span[24..], Rate);
		BinaryPrimitives.WriteUInt32LittleEndian(span[28..], Rate * 2); // bytes a second
		BinaryPrimitives.WriteUInt16LittleEndian(span[32..], 2); // bytes a frame
		BinaryPrimitives.WriteUInt16LittleEndian(span[34..], 16);
		Encoding.ASCII.GetBytes("data", span[36..]);
		BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)pcm.Length);
		pcm.CopyTo(span[44..]);
		return file;
	}

	static string Ascii(byte[] bytes, int at) => Encoding.ASCII.GetString(bytes, at, 4);
}
