/*
 * Nested provider that lets NAudio read an AudioClip. Its wave format is fixed in the constructor,
 * and reads go directly to the clip.
 */
using System;
using System.IO;

namespace Calbetia.AudioPlayback
{
	using NAudio.Wave;
	using NAudio.Wave.SampleProviders;

	sealed partial class LegacyAudioOutput : IAudioOutput, IDisposable
	{
		private sealed partial class Provider : IWaveProvider
		{
			public WaveFormat WaveFormat { get; }

			public Provider(AudioClip source)
			{
				this.source = source;
				var format = source.Format;
				if (format.NativeFormat != null)
				{
					// The leading Int32 gives the length of the format chunk that follows.
					using (var br = new BinaryReader(new MemoryStream(format.NativeFormat)))
						WaveFormat = WaveFormat.FromFormatChunk(br, br.ReadInt32());
				}
				else
				{
					// With no raw chunk, the clip's Encoding value is narrowed to short before it
					// becomes a WaveFormatEncoding.
					WaveFormat = WaveFormat.CreateCustomFormat(
						(WaveFormatEncoding)(short)format.Encoding,
						format.SampleRate,
						format.Channels,
						format.BytesPerSecond,
						format.BlockAlign,
						format.BitsPerSample);
				}
			}

			public int Read(byte[] buffer, int offset, int count)
				=> source.Read(buffer, offset, count);
		}
	}
}
