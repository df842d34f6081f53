/*
 * Reads and writes RIFF WAVE audio for the sound code. ReadMono walks the chunks, takes the format
 * from "fmt " and averages every channel of the first "data" chunk into one float per frame.
 * DecodeAnyMonoAsync has ffmpeg turn any file into a temporary 48 kHz float mono WAV, then reads
 * it back through ReadMono. WriteMono writes a whole mono buffer at once. Writer streams stereo
 * float and fills in its two length fields only when disposed.
 */
using System.Runtime.InteropServices;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Media;

/// <summary>Reads WAV files of the common sample formats down to mono, and writes 32-bit float ones.</summary>
public static class Wav
{
	public static (float[] Mono, double SampleRate) ReadMono(string path)
	{
		using var reader = new BinaryReader(File.OpenRead(path));
		// The RIFF size that follows is read and ignored; the chunk loop runs to the end of the
		// stream instead.
		if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file");
		reader.ReadInt32();
		if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV file");

		// These defaults are used when a data chunk comes before any fmt chunk.
		var format = 1;
		var channels = 1;
		var sampleRate = 48000;
		var bits = 16;

		while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
		{
			var id = new string(reader.ReadChars(4));
			var size = reader.ReadInt32();
			// Chunks are padded to an even size, so a 15-byte chunk is followed by the next one 16
			// bytes on.
			var next = reader.BaseStream.Position + size + (size & 1);

			if (id == "fmt ")
			{
				format = reader.ReadInt16();
				channels = reader.ReadInt16();
				sampleRate = reader.ReadInt32();
				reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16();
				// In the extensible format, cbSize, valid bits and channel mask come first; the
				// first two bytes of the subformat GUID then give the real format code, such as 3
				// for float.
				if (format == unchecked((short)0xFFFE) && size >= 26)
				{
					reader.ReadInt16(); reader.ReadInt16(); reader.ReadInt32();
					format = reader.ReadInt16();
				}
			}
			else if (id == "data")
			{
				var byteWidth = bits / 8;
				// Only whole frames count: stereo 16-bit with a 1000-byte chunk gives 1000 / 4 =
				// 250 frames.
				var count = size / Math.Max(byteWidth * channels, 1);
				var mono = new float[count];
				var data = reader.ReadBytes(count * byteWidth * channels);

				for (var i = 0; i < count; i++)
				{
					var sum = 0f;
					for (var c = 0; c < channels; c++)
					{
						var at = (i * channels + c) * byteWidth;
						// For 24-bit samples, the three bytes are placed at the top of an int, and
						// the arithmetic shift right sign-extends them before the value is scaled
						// by 2^23.
						sum += format == 3
							? bits switch
							{
								32 => BitConverter.ToSingle(data, at),
								16 => BitConverter.ToInt16(data, at) / 32768f,
								24 => ((data[at] << 8 | data[at + 1] << 16 | data[at + 2] << 24) >> 8) / 8388608f,
								_ => 0f
							}
							: bits switch
							{
								16 => BitConverter.ToInt16(data, at) / 32768f,
								24 => ((data[at] << 8 | data[at + 1] << 16 | data[at + 2] << 24) >> 8) / 8388608f,
								32 => BitConverter.ToInt32(data, at) / 2147483648f,
								_ => 0f
							};
					}
					mono[i] = sum / channels;
				}
				// Chunks after the first data chunk are never read.
				return (mono, sampleRate);
			}
			reader.BaseStream.Position = next;
		}
		throw new InvalidDataException("The WAV file has no sound");
	}

	public static void WriteMono(string path, ReadOnlySpan<float> samples)
	{
		using var stream = File.Create(path);
		using var writer = new BinaryWriter(stream);
		writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 4);
		writer.Write("WAVE"u8); writer.Write("fmt "u8); writer.Write(16);
		// The header says float, one channel and 48000 Hz, whatever rate the samples were taken
		// at, with 4 bytes per frame.
		writer.Write((short)3); writer.Write((short)1); writer.Write(48000); writer.Write(48000 * 4);
		writer.Write((short)4); writer.Write((short)32);
		writer.Write("data"u8); writer.Write(samples.Length * 4);
		writer.Write(MemoryMarshal.AsBytes(samples));
	}

	public static async Task<float[]> DecodeAnyMonoAsync(string path, double maximumSeconds = 1, CancellationToken cancel = default)
	{
		// The GUID gives each call its own temporary file.
		var temporary = Path.Combine(Path.GetTempPath(), $"torvetra-{Guid.NewGuid():N}.wav");
		try
		{
			await FFmpeg.RunAsync(["-v", "error", "-i", path, "-t", FFmpeg.N(maximumSeconds), "-vn", "-ac", "1", "-ar", "48000", "-c:a", "pcm_f32le", "-y", temporary], cancel);
			return ReadMono(temporary).Mono;
		}
		finally { try { File.Delete(temporary); } catch (IOException) { } }
	}

	/// <summary>Writes interleaved stereo float, patching the two lengths when disposed.</summary>
	public sealed class Writer : IDisposable
	{
		private readonly FileStream _stream;
		private readonly BinaryWriter _writer;
		private long _frames;

		public Writer(string path)
		{
			_stream = File.Create(path);
			_writer = new BinaryWriter(_stream);
			// The RIFF and data lengths are written as zero here, and Dispose patches them at
			// offsets 4 and 40.
			_writer.Write("RIFF"u8); _writer.Write(0);
			_writer.Write("WAVE"u8); _writer.Write("fmt "u8); _writer.Write(16);
			_writer.Write((short)3); _writer.Write((short)2); _writer.Write(48000); _writer.Write(48000 * 8);
			_writer.Write((short)8); _writer.Write((short)32);
			_writer.Write("data"u8); _writer.Write(0);
		}

		public void Write(ReadOnlySpan<float> stereo)
		{
			_writer.Write(MemoryMarshal.AsBytes(stereo));
			// This counts stereo frames, so 960 floats add 480.
			_frames += stereo.Length / 2;
		}

		public void Dispose()
		{
			var data = _frames * 2 * 4;
			_writer.Seek(4, SeekOrigin.Begin); _writer.Write((int)Math.Min(36 + data, uint.MaxValue));
			_writer.Seek(40, SeekOrigin.Begin); _writer.Write((int)Math.Min(data, uint.MaxValue));
			_writer.Dispose(); _stream.Dispose();
		}
	}
}
