/*
 * Captures microphone audio through a device factory and turns each 16-bit buffer into a level
 * event and, when someone subscribes, a PCM frame event. Start opens one session at a time and
 * tries sample rates until one is accepted. Stop marks the session, sends a stop to the device
 * once starting has finished, and waits for cleanup. All shared state sits behind gate. A
 * generation counter moves on every start, stop request and device stop, so late callbacks from
 * older sessions are dropped. Cleanup runs on the thread pool and completes the session task that
 * StopCompletion exposes.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using NAudio;
using NAudio.Wave;

namespace Calbetia.AudioPlayback
{
    public sealed partial class MicrophoneLevelCapture : IAcousticMicrophoneCapture
    {
        private readonly IMicrophoneDeviceFactory factory;
        private readonly object gate = new object();
        /// <summary>
        /// Starts out completed, so anyone awaiting it before the first Start continues at once;
        /// each Start replaces it with the new session's task.
        /// </summary>
        private Task stopCompletion = Task.CompletedTask;
        private Session current;
        /// <summary>
        /// Bumped for a new session, a first stop request, a device stop and a failed release;
        /// callbacks compare it with their session's Generation.
        /// </summary>
        private long generation;
        private bool disposed;

        public MicrophoneLevelCapture() : this(new WaveInFactory()) { }

        // 控制面测试可注入设备；公开应用无法自行指定实现。
        internal MicrophoneLevelCapture(IMicrophoneDeviceFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException("factory");
        }

        public Task StopCompletion
        {
            get { lock (gate) { return stopCompletion; } }
        }

        public event Action<MicrophoneLevel> Level;
        public event Action<AudioPcmFrame> PcmFrame;
        public event Action<MicrophoneCaptureFailure> Failed;

        public bool IsRunning
        {
            // True only after Start has finished opening the device and before any stop is
            // requested.
            get { lock (gate) return current != null && !current.Starting && !current.StopRequested; }
        }

        public void Start()
        {
            Session session;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("MicrophoneLevelCapture");
                // A session stays current until its device is disposed, so a Start called from a
                // capture callback right after Stop throws here until cleanup finishes.
                if (current != null) throw new InvalidOperationException("前一轮采集尚未完全释放。");
                current = session = new Session { Generation = ++generation };
                stopCompletion = session.Completion.Task;
            }
            try
            {
                // DeviceCount can throw; that is reported as open_failed instead of escaping
                // Start.
                if (factory.DeviceCount <= 0)
                {
                    FinishStartFailure(session, new MicrophoneCaptureFailure("no_device", null, false));
                    return;
                }
            }
            catch (Exception ex)
            {
                FinishStartFailure(session, Failure("open_failed", ex));
                return;
            }

            // Rates are tried in this order, and a later rate is used only when the previous one
            // fails with a bad-format error: 16000 rejected with WaveBadFormat moves on to 44100.
            int[] formats = { 16000, 44100, 48000 };
            for (int index = 0; index < formats.Length; index++)
            {
                lock (gate)
                {
                    // A Stop during startup only sets StopRequested; the loop honours it here by
                    // ending the session without raising Failed.
                    if (session.StopRequested)
                    {
                        FinishStartFailure(session, null);
                        return;
                    }
                }
                IMicrophoneDevice device = null;
                Exception open = null;
                try
                {
                    device = factory.Create(formats[index]);
                    IMicrophoneDevice selected = device;
                    lock (gate)
                    {
                        session.Device = device;
                        session.Format = new AudioFormat(formats[index], 16, 1, 1);
                        // The handlers are stored on the session so that the same delegate
                        // instances can later be removed from the device.
                        session.DataHandler = (buffer, count) => OnData(session, selected, buffer, count);
                        session.StoppedHandler = error => OnStopped(session, selected, error);
                        device.Data += session.DataHandler;
                        device.Stopped += session.StoppedHandler;
                    }
                    // If Stopped fires during this call, OnStopped sees Starting still true and
                    // leaves cleanup to the code below.
                    device.Start();
                }
                catch (Exception ex) { open = ex; }
                if (open != null)
                {
                    // False means the device could not be disposed; that path has already raised
                    // Failed and faulted Completion.
                    if (!ReleaseUnstarted(session, device)) return;
                    // Any other error, or a bad format at 48000, ends the attempt with
                    // open_failed.
                    if (!IsUnsupportedFormat(open) || index + 1 >= formats.Length)
                    {
                        FinishStartFailure(session, Failure("open_failed", open));
                        return;
                    }
                    continue;
                }
                bool unexpectedlyStopped;
                lock (gate)
                {
                    session.Starting = false;
                    unexpectedlyStopped = session.Stopped;
                }
                // OnStopped ran while Starting was true and skipped cleanup, so the cleanup is
                // queued here.
                if (unexpectedlyStopped)
                {
                    QueueCleanup(session);
                    return;
                }
                // 启动完成前不向设备发送停止；此前收到的停止请求在启动返回后合并处理。
                Exception stopError = SendStopIfRequested(session);
                if (stopError != null) RaiseFailure(Failure("stop_failed", stopError));
                return;
            }
        }

        /// <summary>
        /// Removes the handlers from a device whose Start failed and disposes it. If disposal
        /// fails, the device is kept on the session, the session is marked as stopped with the
        /// error, Completion is faulted, and false tells Start to try no more rates.
        /// </summary>
        private bool ReleaseUnstarted(Session session, IMicrophoneDevice device)
        {
            if (device == null) return true;
            lock (gate)
            {
                device.Data -= session.DataHandler;
                device.Stopped -= session.StoppedHandler;
                session.Device = null;
            }
            try { device.Dispose(); return true; }
            catch (Exception ex)
            {
                lock (gate)
                {
                    session.Device = device;
                    session.Starting = false;
                    session.StopRequested = session.StopSent = true;
                    session.StopError = ex;
                    generation++;
                }
                RaiseFailure(Failure("dispose_failed", ex));
                session.Completion.TrySetException(ex);
                return false;
            }
        }

        /// <summary>
        /// Ends a session that never started. It clears current only if current still refers to
        /// this session and completes Completion normally. A null failure means Stop abandoned the
        /// start, so no Failed event is raised.
        /// </summary>
        private void FinishStartFailure(Session session, MicrophoneCaptureFailure failure)
        {
            lock (gate)
            {
                session.Starting = false;
                if (ReferenceEquals(current, session)) current = null;
                session.Completion.TrySetResult(true);
            }
            if (failure != null) RaiseFailure(failure);
        }

        /// <summary>
        /// Blocks until the session's cleanup completes, which covers the rest of a running Start
        /// as well, except when it is called from one of this instance's event handlers on that
        /// thread.
        /// </summary>
        public void Stop()
        {
            Session session;
            lock (gate)
            {
                session = current;
                if (session == null) return;
                if (!session.StopRequested)
                {
                    session.StopRequested = true;
                    generation++;
                }
            }
            Exception error = SendStopIfRequested(session);
            if (error != null)
            {
                RaiseFailure(Failure("stop_failed", error));
                // The error stays in StopError, so a retried Stop rethrows it without touching the
                // device again.
                throw error;
            }
            // 停止/释放从采集回调发起时，回调线程不能等待与本次停止绑定的完成信号。
            if (!ReferenceEquals(callbackOwner, this)) session.Completion.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends device.Stop at most once per session, and only when a stop was requested, Start
        /// has finished and the device has not stopped by itself. Every call returns a stored
        /// StopError, whether it came from an earlier stop or from a failed dispose.
        /// </summary>
        private Exception SendStopIfRequested(Session session)
        {
            IMicrophoneDevice device;
            lock (gate)
            {
                if (session.StopError != null) return session.StopError;
                if (!session.StopRequested || session.Starting || session.Stopped || session.StopSent) return null;
                session.StopSent = true;
                device = session.Device;
            }
            try { device.Stop(); return null; }
            catch (Exception ex)
            {
                lock (gate) session.StopError = ex;
                return ex;
            }
        }

        private void OnData(Session session, IMicrophoneDevice device, byte[] buffer, int count)
        {
            // Ignores buffers shorter than one 16-bit sample and buffers that report more bytes
            // than they hold.
            if (buffer == null || count < 2 || count > buffer.Length) return;
            // A trailing odd byte is dropped: a count of 5 gives 2 frames.
            int frames = count / 2;
            double sum = 0, sumOfSquares = 0;
            bool nonZero = false;
            // 采集回调和停止回调可能处于不同线程；先验证同一会话，避免旧回调写入新轮状态。
            lock (gate)
            {
                if (!ReferenceEquals(current, session) || !ReferenceEquals(session.Device, device) ||
                    session.Generation != generation || session.StopRequested) return;
            }
            // Samples are little-endian signed 16-bit. The level uses the standard deviation, so a
            // constant DC offset reads as silence while nonZero still reports it.
            for (int i = 0; i < frames * 2; i += 2)
            {
                short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                sum += sample;
                sumOfSquares += (double)sample * sample;
                nonZero |= sample != 0;
            }
            double mean = sum / frames;
            double deviation = Math.Sqrt(Math.Max(0, sumOfSquares / frames - mean * mean));
            // Level in dBFS, floored at 1e-6 of full scale, which is -120 dB; a deviation of
            // 3276.8 gives 0.1, which is -20 dB.
            Invoke(Level, new MicrophoneLevel(20 * Math.Log10(Math.Max(deviation / 32768.0, 0.000001)), nonZero, frames));
            var frameHandler = PcmFrame;
            bool stillCurrent;
            // Checked again because a Level handler may have called Stop in the meantime.
            lock (gate) stillCurrent = session.Generation == generation && !session.StopRequested;
            if (frameHandler != null && stillCurrent)
            {
                try
                {
                    // Passes the device buffer at offset 0 with length frames*2, stamped with
                    // AcousticClock.Milliseconds.
                    Invoke(frameHandler, new AudioPcmFrame(session.Format, buffer, 0,
                        frames * 2, AcousticClock.Milliseconds));
                }
                catch
                {
                    // 声学分析是尽力而为能力。
                }
            }
        }

        /// <summary>
        /// Handles the device's stop event once per session. It ignores stale devices and marks the
        /// session stopped so later data is dropped. It reports capture_failed for an error, or
        /// capture_stopped when nobody asked to stop.
        /// </summary>
        private void OnStopped(Session session, IMicrophoneDevice device, Exception error)
        {
            bool requested, starting;
            lock (gate)
            {
                if (!ReferenceEquals(current, session) || !ReferenceEquals(session.Device, device) || session.Stopped) return;
                requested = session.StopRequested;
                session.StopRequested = session.Stopped = true;
                generation++;
                starting = session.Starting;
            }
            if (error != null) RaiseFailure(Failure("capture_failed", error));
            else if (!requested) RaiseFailure(new MicrophoneCaptureFailure("capture_stopped", null, false));
            // While Start is still running, Start owns cleanup and checks session.Stopped itself.
            if (!starting) QueueCleanup(session);
        }

        // 快速开始/停止可能让前一个终态晚于新轮启动；确切绑定被回调的会话。
        private void QueueCleanup(Session session)
        {
            lock (gate)
            {
                // Prevents the same session's cleanup from being queued twice.
                if (session.CleanupQueued) return;
                session.CleanupQueued = true;
            }
            // Runs on the thread pool, so disposal does not happen inside the device's own Stopped
            // callback.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var device = session.Device;
                // Completion is set only after the device is disposed and current is cleared, so a
                // waiting Stop or StopCompletion sees a released session.
                try { device.Data -= session.DataHandler; device.Stopped -= session.StoppedHandler; device.Dispose(); lock (gate) { session.Device = null; if (ReferenceEquals(current, session)) current = null; } session.Completion.TrySetResult(true); }
                catch (Exception ex) { lock (gate) session.StopError = ex; RaiseFailure(Failure("dispose_failed", ex)); session.Completion.TrySetException(ex); }
            });
        }

        private void RaiseFailure(MicrophoneCaptureFailure failure)
        {
            Invoke(Failed, failure);
        }

        /// <summary>
        /// Records on each thread which instance is raising events; Stop reads it so it does not
        /// wait for its own cleanup from inside a callback.
        /// </summary>
        [ThreadStatic]
        private static MicrophoneLevelCapture callbackOwner;

        // 把实例绑定写入调用线程上下文，确保托管或原生同步重入都不会死锁。
        private void Invoke<T>(Action<T> handlers, T value)
        {
            if (handlers == null) return;
            // The previous owner is restored afterwards, so nested raises from another instance
            // unwind correctly.
            var oldOwner = callbackOwner;
            callbackOwner = this;
            try
            {
                foreach (Action<T> handler in handlers.GetInvocationList())
                {
                    // 隔离订阅者异常，避免一个订阅者抛错影响其他订阅者。
                    try { handler(value); } catch { }
                }
            }
            finally
            {
                callbackOwner = oldOwner;
            }
        }

        /// <summary>
        /// Extracts a native error code from the known exception types and returns null for any
        /// other type. UnauthorizedAccessException maps to 5, the code that Failure also treats as
        /// denied for Win32Exception.
        /// </summary>
        private static int? NativeError(Exception ex)
        {
            if (ex is MicrophoneDeviceException testable) return testable.NativeError;
            if (ex is MmException multimedia) return (int)multimedia.Result;
            if (ex is Win32Exception win32) return win32.NativeErrorCode;
            if (ex is UnauthorizedAccessException) return 5;
            return null;
        }

        /// <summary>
        /// Only a WaveBadFormat result, from NAudio or from the test exception, lets Start move on
        /// to the next rate.
        /// </summary>
        private static bool IsUnsupportedFormat(Exception ex)
        {
            MmException multimedia = ex as MmException;
            if (multimedia != null && multimedia.Result == MmResult.WaveBadFormat) return true;
            MicrophoneDeviceException testable = ex as MicrophoneDeviceException;
            return testable != null && testable.NativeError == (int)MmResult.WaveBadFormat;
        }

        private static MicrophoneCaptureFailure Failure(string code, Exception ex)
        {
            int? error = NativeError(ex);
            bool denied = ex is UnauthorizedAccessException || ex is SecurityException ||
                          ex.HResult == -2147024891 || (ex is Win32Exception win32Error && win32Error.NativeErrorCode == 5);
            return new MicrophoneCaptureFailure(code, error, denied);
        }

        /// <summary>
        /// Sets disposed first so that no new Start can begin, then stops and waits like Stop,
        /// which can rethrow a stop error.
        /// </summary>
        public void Dispose()
        {
            lock (gate) disposed = true;
            Stop();
        }

        private sealed class Session
        {
            internal long Generation;
            internal IMicrophoneDevice Device;
            internal AudioFormat Format;
            internal Action<byte[], int> DataHandler;
            internal Action<Exception> StoppedHandler;
            /// <summary>
            /// StopRequested means a stop was asked for or the device stopped. StopSent means
            /// device.Stop was issued, Stopped means the device's event arrived, and CleanupQueued
            /// means disposal was scheduled.
            /// </summary>
            internal bool StopRequested, StopSent, Stopped, CleanupQueued;
            internal Exception StopError;
            /// <summary>
            /// Continuations run asynchronously, so completing this task inside gate, as
            /// FinishStartFailure does, does not run waiters' code under the lock.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Completion =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// True until Start finishes opening the device; sending a stop and cleaning up are
            /// both deferred while it is set.
            /// </summary>
            internal bool Starting = true;
        }

        private sealed class WaveInFactory : IMicrophoneDeviceFactory
        {
            public int DeviceCount { get { return WaveInEvent.DeviceCount; } }
            public IMicrophoneDevice Create(int sampleRate) { return new WaveInDevice(sampleRate); }
        }

        private sealed partial class WaveInDevice : IMicrophoneDevice
        {
            private readonly WaveInEvent input;
            private readonly MicrophoneStopGate stopGate;
            public event Action<byte[], int> Data;
            public event Action<Exception> Stopped;

            private void OnData(object sender, WaveInEventArgs args)
            {
                // The stop gate sees every buffer, but data is forwarded only until a stop is
                // requested.
                stopGate.ObserveData();
                if (!stopGate.StopRequested) Data?.Invoke(args.Buffer, args.BytesRecorded);
            }
            private void OnStopped(object sender, StoppedEventArgs args)
            {
                stopGate.MarkStopped();
                Stopped?.Invoke(args.Exception);
            }
            public void Start() { input.StartRecording(); }
            public void Stop() { stopGate.RequestStop(); }
            public void Dispose()
            {
                stopGate.MarkStopped();
                input.DataAvailable -= OnData;
                input.RecordingStopped -= OnStopped;
                input.Dispose();
            }
        }
    }

    // 测试可替换 WaveIn。
    internal interface IMicrophoneDeviceFactory
    {
        int DeviceCount { get; }
        IMicrophoneDevice Create(int sampleRate);
    }

    internal interface IMicrophoneDevice : IDisposable
    {
        event Action<byte[], int> Data;
        event Action<Exception> Stopped;
        void Start();
        void Stop();
    }
}
