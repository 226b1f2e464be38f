/*
 * Describes a PCM or 32-bit float audio format, built either from explicit rate, width and channel
 * count or by parsing a length-prefixed native format block. Frames, converters and the
 * calibration session compare formats with Equals, so two instances count as one stream only if
 * every field and any stored native block match.
 */
using System;
using System.IO;
using System.Linq;

namespace Calbetia.AudioPlayback
{
    public sealed class AudioFormat : IEquatable<AudioFormat>
    {
        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
        public int Encoding { get; }
        public int BlockAlign { get; }
        public int BytesPerSecond { get; }
        internal byte[] NativeFormat { get; }

        public AudioFormat(int sampleRate, int bitsPerSample, int channels, int encoding = 1)
        {
            if (sampleRate <= 0 || channels <= 0 || channels > 32767 ||
                (bitsPerSample != 8 && bitsPerSample != 16 && bitsPerSample != 24 && bitsPerSample != 32) ||
                (encoding != 1 && encoding != 3) ||
                (encoding == 3 && bitsPerSample != 32))
            {
                throw new ArgumentException("只支持完整采样帧的 PCM 或 32 位浮点音频。");
            }

            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Channels = channels;
            Encoding = encoding;
            // checked guards the multiplication. 2 channels at 16 bits gives 4 bytes per frame,
            // and 48000 Hz then gives 192000 bytes per second.
            BlockAlign = checked(channels * bitsPerSample) / 8;
            if (BlockAlign > short.MaxValue)
                throw new ArgumentException("音频采样帧超出底层格式支持范围。", nameof(channels));
            BytesPerSecond = checked(sampleRate * BlockAlign);
        }

        /// <summary>
        /// Reads a 4-byte length followed by a little-endian WAVEFORMATEX layout. The length must
        /// equal the rest of the array, and the extra-size field must cover every byte past the 18
        /// standard ones.
        /// </summary>
        public AudioFormat(byte[] serializedWaveFormat)
        {
            if (serializedWaveFormat == null) throw new ArgumentNullException(nameof(serializedWaveFormat));
            // The block is cloned, so later changes to the caller's array leave the format
            // unaffected.
            NativeFormat = (byte[])serializedWaveFormat.Clone();
            using (var reader = new BinaryReader(new MemoryStream(NativeFormat)))
            {
                int chunkSize = reader.ReadInt32();
                if (chunkSize < 18 || chunkSize != NativeFormat.Length - 4)
                    throw new ArgumentException("音频格式块长度不正确。");
                Encoding = reader.ReadUInt16();
                Channels = reader.ReadInt16();
                SampleRate = reader.ReadInt32();
                BytesPerSecond = reader.ReadInt32();
                BlockAlign = reader.ReadInt16();
                BitsPerSample = reader.ReadInt16();
                int extraSize = reader.ReadUInt16();
                if (SampleRate <= 0 || Channels <= 0 || BytesPerSecond <= 0 || BlockAlign <= 0 ||
                    extraSize != chunkSize - 18)
                    throw new ArgumentException("音频格式块内容不正确。");
            }
        }

        /// <summary>
        /// A format parsed from bytes keeps its native block, so it never equals one built from
        /// numbers, even when every field matches.
        /// </summary>
        public bool Equals(AudioFormat other) =>
            other != null &&
            SampleRate == other.SampleRate && BitsPerSample == other.BitsPerSample &&
            Channels == other.Channels && Encoding == other.Encoding &&
            BlockAlign == other.BlockAlign && BytesPerSecond == other.BytesPerSecond &&
            (NativeFormat is null
                ? other.NativeFormat is null
                : other.NativeFormat != null && NativeFormat.SequenceEqual(other.NativeFormat));

        public override bool Equals(object obj) => Equals(obj as AudioFormat);

        /// <summary>
        /// NativeFormat is left out of the hash, so formats that are equal still hash alike.
        /// </summary>
        public override int GetHashCode() => SampleRate ^ (BitsPerSample << 16) ^ (Channels << 8) ^ Encoding;
    }
}
