/*
 * Adapts an AudioClip to NAudio's IWaveProvider. The constructor derives a WaveFormat from the
 * clip's format description, and Read forwards each request to the clip's read delegate. Two
 * nested Provider classes, one in AudioPlayers and one in LegacyAudioOutput, hold the same logic.
 */
using System.IO;
using NAudio.Wave;

namespace Calbetia.AudioPlayback
{
    /// <summary>
    /// Shaped like IWaveProvider.Read, so Provider.Read can forward to it unchanged.
    /// </summary>
    public delegate int ReadAudio(byte[] buffer, int offset, int count);

    public static partial class AudioPlayers
    {
        private sealed partial class Provider : IWaveProvider
        {
            public WaveFormat WaveFormat { get; }

            public Provider(AudioClip source)
            {
                this.source = source;
                AudioFormat format = source.Format;
                // A stored native format chunk takes precedence over the separate numeric fields.
                if (format.NativeFormat != null)
                {
                    using (var reader = new BinaryReader(new MemoryStream(format.NativeFormat)))
                    {
                        // The blob starts with a 32-bit chunk length, which FromFormatChunk needs
                        // in order to know how many of the following bytes to parse.
                        WaveFormat = WaveFormat.FromFormatChunk(reader, reader.ReadInt32());
                    }
                }
                else
                {
                    // Encoding passes through ushort because the wave format tag is a 16-bit
                    // field.
                    WaveFormat = WaveFormat.CreateCustomFormat((WaveFormatEncoding)(ushort)format.Encoding,
                        format.SampleRate, format.Channels, format.BytesPerSecond, format.BlockAlign, format.BitsPerSample);
                }
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // The clip's delegate decides the returned count, and NAudio treats zero as the
                // end of the stream.
                return source.Read.Invoke(buffer, offset, count);
            }
        }
    }

    internal sealed partial class LegacyAudioOutput : IAudioOutput
    {
        private sealed partial class Provider : IWaveProvider
        {
            public WaveFormat WaveFormat { get; }

            public Provider(AudioClip source)
            {
                this.source = source;
                AudioFormat format = source.Format;
                if (format.NativeFormat != null)
                {
                    using (var reader = new BinaryReader(new MemoryStream(format.NativeFormat)))
                    {
                        WaveFormat = WaveFormat.FromFormatChunk(reader, reader.ReadInt32());
                    }
                }
                else
                {
                    WaveFormat = WaveFormat.CreateCustomFormat((WaveFormatEncoding)(ushort)format.Encoding,
                        format.SampleRate, format.Channels, format.BytesPerSecond, format.BlockAlign, format.BitsPerSample);
                }
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                return source.Read.Invoke(buffer, offset, count);
            }
        }
    }
}
