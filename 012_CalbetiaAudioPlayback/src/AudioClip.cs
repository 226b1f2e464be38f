using System;
using System.Threading;
using NAudio.Wave;

namespace Calbetia.AudioPlayback
{
    /// <summary>
    /// A playable clip: its format and the delegate that fills buffers. Once the cancel check says
    /// so, Read returns 0, which ends playback like the end of the audio.
    /// </summary>
    public sealed class AudioClip
    {
        public AudioClip(AudioFormat format, ReadAudio read, Func<bool> isCancelled = null)
        {
            Format = format ?? throw new ArgumentNullException(nameof(format));
            if (read == null) throw new ArgumentNullException(nameof(read));
            IsCancelled = isCancelled ?? (() => false);
            Read = (buffer, offset, count) => IsCancelled() ? 0 : read(buffer, offset, count);
        }

        public AudioFormat Format { get; }
        public ReadAudio Read { get; }
        public Func<bool> IsCancelled { get; }
    }

    public static partial class AudioPlayers
    {
        /// <summary>A player on the default output (NAudio's WaveOut).</summary>
        public static IAudioPlayer CreatePlayer() { return new AudioPlayer(() => new LegacyAudioOutput()); }

        private sealed partial class Provider { private readonly AudioClip source; }
    }

    /// <summary>
    /// Plays one clip at a time: a second Play while one is playing is refused; the end of the clip,
    /// an output error or Stop free the output.
    /// </summary>
    internal sealed class AudioPlayer : IAudioPlayer
    {
        private readonly Func<IAudioOutput> createOutput;
        private readonly object gate = new object();
        private IAudioOutput output;
        private bool disposed;

        internal AudioPlayer(Func<IAudioOutput> createOutput) { this.createOutput = createOutput ?? throw new ArgumentNullException(nameof(createOutput)); }

        public bool IsPlaying { get { lock (gate) return output != null; } }

        public bool Play(AudioClip clip)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            IAudioOutput started;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(AudioPlayer));
                if (output != null || clip.IsCancelled()) return false;
                started = createOutput();
                try
                {
                    started.Init(clip);
                    started.Stopped += error => Finished(started);
                    output = started;
                    started.Play();
                }
                catch (Exception)
                {
                    output = null;
                    started.Dispose();
                    return false;
                }
            }
            return true;
        }

        private void Finished(IAudioOutput finished)
        {
            lock (gate)
            {
                if (!ReferenceEquals(output, finished)) return;
                output = null;
            }
            finished.Dispose();
        }

        public void Stop()
        {
            IAudioOutput stopping;
            lock (gate) { stopping = output; output = null; }
            if (stopping == null) return;
            try { stopping.Stop(); } finally { stopping.Dispose(); }
        }

        public void Dispose()
        {
            lock (gate) disposed = true;
            Stop();
        }
    }

    internal sealed partial class LegacyAudioOutput
    {
        private WaveOutEvent waveOut;
        public event Action<Exception> Stopped;

        public void Init(AudioClip source)
        {
            var device = new WaveOutEvent();
            device.PlaybackStopped += (sender, args) => Stopped?.Invoke(args.Exception);
            device.Init(new Provider(source));
            waveOut = device;
        }

        public void Play() { waveOut.Play(); }
        public void Stop() { waveOut?.Stop(); }

        public void Dispose()
        {
            waveOut?.Dispose();
            waveOut = null;
        }

        private sealed partial class Provider { private readonly AudioClip source; }
    }

    public sealed class MicrophoneLevel
    {
        public MicrophoneLevel(double decibelsFullScale, bool nonZero, int frames)
        {
            DecibelsFullScale = decibelsFullScale;
            NonZero = nonZero;
            Frames = frames;
        }

        public double DecibelsFullScale { get; }
        /// <summary>False when every sample was zero, as a muted or absent microphone delivers.</summary>
        public bool NonZero { get; }
        public int Frames { get; }
    }

    /// <summary>Codes: no_device, open_failed, stop_failed, capture_failed, capture_stopped, dispose_failed.</summary>
    public sealed class MicrophoneCaptureFailure
    {
        public MicrophoneCaptureFailure(string code, int? nativeError, bool accessDenied)
        {
            Code = code;
            NativeError = nativeError;
            AccessDenied = accessDenied;
        }

        public string Code { get; }
        public int? NativeError { get; }
        public bool AccessDenied { get; }
    }

    /// <summary>A device failure with its native (MMSYSERR/WAVERR) code; 32 is WaveBadFormat.</summary>
    public sealed class MicrophoneDeviceException : Exception
    {
        public MicrophoneDeviceException(int nativeError, string message = null) : base(message ?? "麦克风设备错误：" + nativeError) { NativeError = nativeError; }
        public int NativeError { get; }
    }

    /// <summary>
    /// Stop bookkeeping of one capture device: the stop is sent at most once, and not after the
    /// device has stopped on its own.
    /// </summary>
    internal sealed class MicrophoneStopGate
    {
        private readonly Action stop;
        private int requested, stopped;
        private long observed;

        internal MicrophoneStopGate(Action stop) { this.stop = stop ?? throw new ArgumentNullException(nameof(stop)); }

        internal long ObservedBuffers => Interlocked.Read(ref observed);
        internal bool StopRequested => Volatile.Read(ref requested) != 0;
        internal void ObserveData() { Interlocked.Increment(ref observed); }
        internal void MarkStopped() { Volatile.Write(ref stopped, 1); }

        internal void RequestStop()
        {
            if (Interlocked.Exchange(ref requested, 1) != 0 || Volatile.Read(ref stopped) != 0) return;
            stop();
        }
    }

    public sealed partial class MicrophoneLevelCapture
    {
        private sealed partial class WaveInDevice
        {
            internal WaveInDevice(int sampleRate)
            {
                input = new WaveInEvent { WaveFormat = new WaveFormat(sampleRate, 16, 1) };
                input.DataAvailable += OnData;
                input.RecordingStopped += OnStopped;
                stopGate = new MicrophoneStopGate(input.StopRecording);
            }
        }
    }
}
