/*
 * Turns playback reference audio and microphone capture into 16 kHz mono sample streams for
 * acoustic analysis. AudioReferenceTap wraps a playing clip so each successful read is copied into
 * a timestamped AudioPcmFrame for its observers, and microphone capture arrives as frames of the
 * same type. AcousticCalibrationSession groups frames under a token between Begin and End and
 * keeps up to two finished windows queued. Update drains one window, converts each stream with its
 * own AudioPcmConverter and passes both to the analyzer. Reset raises the minimum accepted token,
 * so results from windows begun earlier are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Calbetia.AudioPlayback
{
    /// <summary>
    /// Owns a private copy of a whole number of sample frames in an analysable format, with the
    /// time it was captured.
    /// </summary>
    public sealed class AudioPcmFrame
    {
        /// <summary>
        /// Not handed out directly: CopyData returns a clone, while the converter in this assembly
        /// reads the array in place.
        /// </summary>
        internal readonly byte[] Data;

        public AudioFormat Format { get; }
        public double TimestampMilliseconds { get; }
        public int ByteCount => Data.Length;
        public int SampleFrames => Data.Length / Format.BlockAlign;
        /// <summary>
        /// Example: 960 sample frames at 48000 Hz gives 20 ms.
        /// </summary>
        public double DurationMilliseconds => SampleFrames * 1000d / Format.SampleRate;

        public AudioPcmFrame(AudioFormat format, byte[] data, int offset, int count, double timestampMilliseconds)
        {
            if (!Supported(format))
                throw new ArgumentException("声学分析仅接受有界的标准 PCM 或32位浮点格式。", nameof(format));
            if (data == null) throw new ArgumentNullException(nameof(data));
            // The length must hold whole sample frames and may not exceed two seconds of audio or
            // 4 MiB, whichever is smaller. The offset test subtracts, so offset plus count cannot
            // overflow.
            if (offset < 0 || count < 0 || offset > data.Length - count || count % format.BlockAlign != 0 ||
                count > Math.Min(4194304L, format.BytesPerSecond * 2L))
                throw new ArgumentOutOfRangeException(nameof(count), "声学帧须包含完整采样，且长度不超过两秒。");
            if (double.IsNaN(timestampMilliseconds) || double.IsInfinity(timestampMilliseconds) || timestampMilliseconds < 0)
                throw new ArgumentOutOfRangeException(nameof(timestampMilliseconds));

            Format = format;
            TimestampMilliseconds = timestampMilliseconds;
            Data = new byte[count];
            Buffer.BlockCopy(data, offset, Data, 0, count);
        }

        public byte[] CopyData() => (byte[])Data.Clone();

        /// <summary>
        /// Accepts 8 to 192 kHz and 1 to 8 channels, as integer PCM (encoding 1) at 8, 16, 24 or 32
        /// bits or as float (encoding 3) at 32 bits, and requires BlockAlign to equal channels
        /// times bytes per sample.
        /// </summary>
        internal static bool Supported(AudioFormat format)
            => format != null &&
               format.SampleRate >= 8000 && format.SampleRate <= 192000 &&
               format.Channels >= 1 && format.Channels <= 8 &&
               ((format.Encoding == 1 && (format.BitsPerSample == 8 ||
                 format.BitsPerSample == 16 || format.BitsPerSample == 24 || format.BitsPerSample == 32)) ||
                (format.Encoding == 3 && format.BitsPerSample == 32)) &&
               format.BlockAlign == format.Channels * (format.BitsPerSample / 8);
    }

    public static class AudioReferenceTap
    {
        public static AudioClip Wrap(AudioClip source, Action<AudioPcmFrame> observer)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // With nobody to notify, or a format that cannot be analysed, the source is returned
            // unchanged, so no copies are made.
            if (observer == null || !AudioPcmFrame.Supported(source.Format)) return source;

            // The wrapper reads through to the source and returns its count untouched, so
            // observing never alters what is played.
            return new AudioClip(source.Format, (buffer, index, count) =>
            {
                int read = source.Read(buffer, index, count);
                if (read > 0)
                {
                    try
                    {
                        // All observers share one frame stamped with the shared clock at read
                        // time. A read that is not whole sample frames, or is longer than two
                        // seconds, makes the constructor throw, and the outer catch drops it.
                        var frame = new AudioPcmFrame(source.Format, buffer, index, read, AcousticClock.Milliseconds);
                        // Each subscriber runs on its own, so an exception in one neither stops
                        // the rest nor reaches the playback reader.
                        foreach (var handler in observer.GetInvocationList().Cast<Action<AudioPcmFrame>>())
                        {
                            try { handler(frame); } catch { }
                        }
                    }
                    catch { }
                }
                return read;
            }, source.IsCancelled);
        }
    }

    /// <summary>
    /// Averages channels to mono, low-pass filters when the input rate is above the output rate,
    /// and resamples by linear interpolation to 16-bit samples. State carries across calls, so one
    /// stream's frames must pass through one instance in order.
    /// </summary>
    public sealed class AudioPcmConverter
    {
        private const int FilterLength = 63;

        private readonly int outputSampleRate;
        private AudioFormat format;
        private double[] taps;
        private double[] history;
        private int historyPosition;
        private long inputPosition;
        private long outputPosition;
        private double previous;

        public int OutputSampleRate => outputSampleRate;
        /// <summary>
        /// Half the filter length in input samples: 31 samples at 48 kHz is about 0.65 ms, and the
        /// value is zero when no filter is built.
        /// </summary>
        public double GroupDelayMilliseconds => taps == null || format == null ? 0d : 1000d * ((FilterLength - 1) / 2d) / format.SampleRate;

        public AudioPcmConverter(int outputSampleRate = 16000)
        {
            if (outputSampleRate < 8000 || outputSampleRate > 48000) throw new ArgumentOutOfRangeException(nameof(outputSampleRate));
            this.outputSampleRate = outputSampleRate;
        }

        public void Reset()
        {
            format = null;
            taps = null;
            history = null;
            historyPosition = 0;
            inputPosition = outputPosition = 0;
            previous = 0d;
        }

        public short[] Convert(AudioPcmFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            // A format change restarts the stream, rebuilding positions, history and filter for
            // the new rate.
            if (format == null || !format.Equals(frame.Format)) Initialize(frame.Format);
            int samples = frame.SampleFrames;
            if (samples == 0) return Array.Empty<short>();

            var output = new List<short>((int)Math.Min(96002d,
                Math.Ceiling(samples * (double)outputSampleRate / format.SampleRate) + 2));
            int width = format.BitsPerSample / 8;
            for (int i = 0; i < samples; i++)
            {
                int frameOffset = i * format.BlockAlign;
                double value = 0;
                for (int ch = 0; ch < format.Channels; ch++)
                    value += Decode(frame.Data, frameOffset + ch * width, width, format.Encoding);
                value /= format.Channels;
                if (taps != null) value = LowPass(value);

                // The first input sample becomes output sample 0, so the loop below starts at
                // output index 1.
                if (inputPosition == 0)
                {
                    output.Add(ToInt16(value));
                    outputPosition = 1;
                }

                // Emits every output sample whose time falls at or before the current input. From
                // 8000 to 16000 Hz, when input 1 arrives, output 1 at source position 0.5 takes
                // the midpoint of inputs 0 and 1, and output 2 takes input 1. From 48000 to 16000
                // Hz only every third input emits.
                while ((double)outputPosition * format.SampleRate <= (double)inputPosition * outputSampleRate)
                {
                    double sourcePosition = outputPosition * (double)format.SampleRate / outputSampleRate;
                    double ratio = Math.Max(0, Math.Min(1, sourcePosition - (inputPosition - 1)));
                    output.Add(ToInt16(previous + (value - previous) * ratio));
                    outputPosition++;
                }
                previous = value;
                inputPosition++;
            }
            return output.ToArray();
        }

        private void Initialize(AudioFormat next)
        {
            Reset();
            format = next;
            // At or below the output rate no filter is built and taps stays null.
            if (next.SampleRate <= outputSampleRate) return;

            // 低通 + Blackman 窗。截止比例相对原始采样率。
            taps = new double[FilterLength];
            history = new double[FilterLength];
            // The cutoff is in cycles per input sample, at 45% of the output rate: 48000 to 16000
            // Hz gives 0.15, which is 7200 Hz.
            double cutoff = 0.45 * outputSampleRate / next.SampleRate;
            double sum = 0;
            const int center = (FilterLength - 1) / 2;
            for (int i = 0; i < FilterLength; i++)
            {
                int n = i - center;
                double sinc = n == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * n) / (Math.PI * n);
                double window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (FilterLength - 1)) +
                                0.08 * Math.Cos(4 * Math.PI * i / (FilterLength - 1));
                sum += taps[i] = sinc * window;
            }
            // Normalising by the sum gives unity gain at DC, so a constant level passes unchanged.
            for (int i = 0; i < FilterLength; i++) taps[i] /= sum;
        }

        /// <summary>
        /// A circular buffer of the last 63 inputs, read backwards from the newest. Because the
        /// taps are symmetric, this equals the convolution in either order. Until the buffer fills,
        /// its zeroed entries act as silence.
        /// </summary>
        private double LowPass(double value)
        {
            history[historyPosition] = value;
            double result = 0;
            int read = historyPosition;
            for (int i = 0; i < FilterLength; i++)
            {
                result += taps[i] * history[read];
                if (--read < 0) read = FilterLength - 1;
            }
            if (++historyPosition == FilterLength) historyPosition = 0;
            return result;
        }

        private static double Decode(byte[] data, int index, int width, int encoding)
        {
            // 8-bit PCM is unsigned, with 128 as silence.
            if (width == 1) return (data[index] - 128) / 128d;
            int value = data[index] | (data[index + 1] << 8);
            if (width == 2) return (short)value / 32768d;
            value |= data[index + 2] << 16;
            // Shifting left and then arithmetically right sign-extends the 24-bit value.
            if (width == 3) return ((value << 8) >> 8) / 8388608d;
            value |= data[index + 3] << 24;
            if (encoding == 3)
            {
                // The explicit-layout struct reinterprets the bits as a float. NaN and infinity
                // become silence, and other values are clamped to ±1.
                var bits = new FloatBits { Integer = value };
                return float.IsNaN(bits.Float) || float.IsInfinity(bits.Float) ? 0 : Math.Max(-1, Math.Min(1, bits.Float));
            }
            return value / 2147483648d;
        }

        /// <summary>
        /// Scales by 32768, rounding away from zero, then clamps: 1.0 becomes 32767.
        /// </summary>
        private static short ToInt16(double value) => (short)Math.Max(short.MinValue,
            Math.Min(short.MaxValue, Math.Round(value * 32768, MidpointRounding.AwayFromZero)));

        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)]
            public int Integer;
            [FieldOffset(0)]
            public float Float;
        }
    }

    /// <summary>
    /// Collects reference and microphone frames for one playback window at a time, each window
    /// named by an increasing token. Shared state is guarded by gate, while Update converts and
    /// analyses outside the lock.
    /// </summary>
    public sealed class AcousticCalibrationSession
    {
        private readonly SpeexAcousticAnalyzer analyzer;
        private readonly object gate = new object();
        private readonly Queue<Session> ready = new Queue<Session>();
        private Session current;
        private long identity;
        /// <summary>
        /// Tokens below this belong to windows started before the last Reset.
        /// </summary>
        private long minimumToken;

        public string Status { get; private set; } = "waiting-playback";

        public AcousticCalibrationSession() : this(new SpeexAcousticAnalyzer(null)) { }

        internal AcousticCalibrationSession(SpeexAcousticAnalyzer analyzer)
        {
            this.analyzer = analyzer;
        }

        /// <summary>
        /// A new window retires the current one. Only an ended, valid window is queued; an
        /// unfinished or overflowed one is dropped.
        /// </summary>
        public long Begin(float playbackGain)
        {
            lock (gate)
            {
                if (current?.Ended == true && !current.Invalid)
                {
                    // 两个校准窗口并行管线化。只保留最新两段，避免处理延迟累积。
                    if (ready.Count == 2) ready.Dequeue();
                    ready.Enqueue(current);
                }
                current = new Session { Token = ++identity, Gain = playbackGain };
                Status = "collecting";
                return current.Token;
            }
        }

        public void AddReference(long token, AudioPcmFrame frame)
        {
            lock (gate)
            {
                // Reference frames are accepted only for the running window and only until End.
                if (current?.Token == token && !current.Ended) Enqueue(true, frame);
            }
        }

        public void AddMicrophone(AudioPcmFrame frame)
        {
            lock (gate)
            {
                // 播放通常跨越正常的音频驱动缓冲与调度延迟。先保存真实采集帧，
                // 由时间戳对齐负责匹配；在开始帧到达时裁掉会破坏后续校准窗口。
                Enqueue(false, frame);
            }
        }

        private void Enqueue(bool reference, AudioPcmFrame frame)
        {
            if (current == null || current.Invalid || frame == null) return;
            // Limits are 256 frames, 512 KiB per frame and 2 MiB per window, with the total tested
            // by subtraction to avoid overflow. Breaking any limit empties the window and marks it
            // invalid, and later frames for it are ignored.
            if (current.Frames.Count >= 256 || frame.ByteCount > 512 * 1024 || current.Bytes > 2 * 1024 * 1024 - frame.ByteCount)
            {
                current.Invalid = true;
                current.Frames.Clear();
                current.Bytes = 0;
                Status = "audio-overflow";
                return;
            }
            current.Frames.Enqueue(Tuple.Create(reference, frame));
            current.Bytes += frame.ByteCount;
        }

        public void End(long token, bool completed, double now)
        {
            lock (gate)
            {
                if (current?.Token != token) return;
                if (!completed)
                {
                    current = null;
                    Status = "playback-incomplete";
                    return;
                }
                // The window stays current after End, so microphone frames keep arriving until
                // Update takes it.
                current.Ended = true;
                current.EndedAt = now;
            }
        }

        public void Reset()
        {
            lock (gate)
            {
                // Every token issued so far is now below minimumToken, so results of windows
                // already being analysed are discarded.
                minimumToken = ++identity;
                current = null;
                ready.Clear();
                Status = "waiting-playback";
            }
        }

        /// <summary>
        /// Returns null when nothing is ready or the result is discarded. The token reports the
        /// window examined, or the latest issued token when there was none.
        /// </summary>
        public AcousticMeasurement Update(double now, out long token)
        {
            Session candidate;
            lock (gate)
            {
                token = identity;
                // Queued windows are served first. The current window is taken only 500 ms after
                // its End time, which leaves room for late microphone frames.
                if (ready.Count > 0)
                {
                    candidate = ready.Dequeue();
                }
                else if (current?.Ended == true && now - current.EndedAt >= 500)
                {
                    candidate = current;
                    current = null;
                }
                else
                {
                    return null;
                }
                token = candidate.Token;
            }

            var reference = new List<short>();
            var microphone = new List<short>();
            // Each stream is capped at ten seconds of 16 kHz audio. Going over invalidates the
            // window with the default reason audio-overflow.
            const int maximumSamples = 16000 * 10;
            const int maximumGapMilliseconds = 150;
            var referenceConverter = new AudioPcmConverter(16000);
            var microphoneConverter = new AudioPcmConverter(16000);
            double microphoneExpected = double.NaN;
            string invalidReason = "audio-overflow";
            while (candidate.Frames.Count > 0 && !candidate.Invalid)
            {
                var item = candidate.Frames.Dequeue();
                if (!item.Item1)
                {
                    // Microphone frames must be spaced by about the new frame's duration. A 20 ms
                    // frame at 1020 ms after one at 1000 ms gives 0; at 1200 ms it gives 180,
                    // which is past the 150 ms allowance.
                    if (!double.IsNaN(microphoneExpected) &&
                        Math.Abs(item.Item2.TimestampMilliseconds - microphoneExpected - item.Item2.DurationMilliseconds) > maximumGapMilliseconds)
                    {
                        candidate.Invalid = true;
                        invalidReason = "capture-discontinuity";
                        break;
                    }
                    microphoneExpected = item.Item2.TimestampMilliseconds;
                }
                try
                {
                    var converted = (item.Item1 ? referenceConverter : microphoneConverter).Convert(item.Item2);
                    var destination = item.Item1 ? reference : microphone;
                    if (converted.Length > maximumSamples - destination.Count) { candidate.Invalid = true; break; }
                    destination.AddRange(converted);
                }
                catch
                {
                    candidate.Invalid = true;
                    invalidReason = "unsupported-format";
                }
            }

            // An invalid window still yields an analysis carrying its reason, and that reason
            // becomes Status.
            var analysis = candidate.Invalid
                ? new AcousticAnalysis(invalidReason)
                : analyzer.Analyze(reference.ToArray(), microphone.ToArray(), candidate.Gain);
            lock (gate)
            {
                // Drops the result if Reset ran while the analysis was outside the lock.
                if (token < minimumToken) return null;
                Status = analysis.Reason;
                return analysis.Measurement;
            }
        }

        public bool IsCurrent(long token)
        {
            lock (gate) return token >= minimumToken && token <= identity;
        }
        private sealed class Session
        {
            public long Token;
            public float Gain;
            public bool Ended;
            public bool Invalid;
            public double EndedAt;
            public int Bytes;
            public readonly Queue<Tuple<bool, AudioPcmFrame>> Frames = new Queue<Tuple<bool, AudioPcmFrame>>();
        }
    }
}
