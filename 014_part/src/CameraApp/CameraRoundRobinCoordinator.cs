/*
 * Switches a set of cameras into taking turns when one stalls while another still delivers frames.
 * Each participant supplies delegates for reading its state and driving it. TryActivate decides
 * whether to switch, tells every participant to enter sequential mode, and queues one background
 * worker. The worker repeats RunCycle, which pauses all cameras, gives each requested one a short
 * slot to produce a frame, and puts cameras that produce none on a 30-second backoff. Once on,
 * sequential mode is never turned off here; Dispose only stops the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CameraApp
{
    /// <summary>
    /// Delegates through which the coordinator reads and drives one camera; Pause returning false
    /// counts as a failed stop.
    /// </summary>
    sealed class CameraRoundRobinParticipant
    {
        public string Key;
        public Func<bool> Requested;
        public Func<DateTime> LastFrameUtc;
        public Action EnterSequentialMode;
        public Func<bool> Pause;
        public Func<bool> StartSlot;
    }

    sealed class CameraRoundRobinCoordinator : IDisposable
    {
        readonly object _sync = new object();
        readonly List<CameraRoundRobinParticipant> _participants = new List<CameraRoundRobinParticipant>();
        /// <summary>
        /// Per-camera backoff deadline, touched only in RunCycle; DateTime.MaxValue marks a camera
        /// whose pause failed.
        /// </summary>
        readonly Dictionary<string, DateTime> _retryAfter = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Keys whose first frame in sequential mode has already been logged.
        /// </summary>
        readonly HashSet<string> _reportedFrames = new HashSet<string>(StringComparer.Ordinal);
        readonly Func<DateTime> _clock;
        readonly Action<int> _wait;
        readonly Action<Action> _queue;
        readonly Action<string, string> _log;
        volatile bool _sequential;
        volatile bool _disposed;
        /// <summary>
        /// True while a worker is queued or running, so at most one runs at a time.
        /// </summary>
        bool _workerActive;

        /// <summary>
        /// Defaults are the current UTC time, Thread.Sleep, a long-running task per worker and the
        /// recovery log.
        /// </summary>
        internal CameraRoundRobinCoordinator(Func<DateTime> clock = null, Action<int> wait = null, Action<Action> queue = null, Action<string, string> log = null)
        {
            _clock = clock ?? (() => DateTime.UtcNow);
            _wait = wait ?? Thread.Sleep;
            _queue = queue ?? (action => Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
            _log = log ?? CameraRecoveryLog.Write;
        }

        internal bool IsSequential { get { return _sequential && !_disposed; } }

        internal void Register(CameraRoundRobinParticipant participant)
        {
            bool sequential;
            lock (_sync)
            {
                // Duplicate keys and registrations after disposal are ignored; a camera that joins
                // after the switch enters sequential mode at once.
                if (_disposed || _participants.Any(p => p.Key == participant.Key)) return;
                _participants.Add(participant);
                sequential = _sequential;
            }
            if (sequential) participant.EnterSequentialMode();
        }

        /// <summary>
        /// Switches only after at least two consecutive timeouts, when the failing camera is
        /// requested with no frame for 3 s and another requested camera had one within 3 s. For
        /// example, at 12:00:10 a failing camera last seen at 12:00:06 and another seen at 12:00:09
        /// qualify. Returns true whenever sequential mode is already on.
        /// </summary>
        internal bool TryActivate(string failedKey, int consecutiveTimeouts)
        {
            CameraRoundRobinParticipant[] cameras;
            lock (_sync)
            {
                if (_disposed) return false;
                if (_sequential) return true;
                if (consecutiveTimeouts < 2) return false;
                var now = _clock();
                // Participant delegates run under _sync here, while the EnterSequentialMode calls
                // below run outside it.
                if (!_participants.Any(p => p.Key == failedKey && p.Requested() && p.LastFrameUtc() <= now.AddSeconds(-3))) return false;
                if (!_participants.Any(p => p.Key != failedKey && p.Requested() && p.LastFrameUtc() > now.AddSeconds(-3))) return false;
                _sequential = true;
                cameras = _participants.ToArray();
            }
            foreach (var camera in cameras) camera.EnterSequentialMode();
            _log("进入轮流采集", failedKey);
            RequestWork();
            return true;
        }

        internal void RequestWork()
        {
            lock (_sync)
            {
                if (_disposed || !_sequential || _workerActive) return;
                _workerActive = true;
            }
            // If queueing throws, the flag is cleared so a later call can try again.
            try { _queue(Work); }
            catch
            {
                lock (_sync) { _workerActive = false; }
            }
        }

        CameraRoundRobinParticipant[] Snapshot()
        {
            lock (_sync) { return _participants.ToArray(); }
        }

        bool PauseAll(CameraRoundRobinParticipant[] cameras)
        {
            bool ok = true;
            foreach (var camera in cameras)
            {
                try
                {
                    if (!camera.Pause())
                    {
                        ok = false;
                        _log("停止超时，暂停切换", camera.Key);
                    }
                }
                catch
                {
                    ok = false;
                    _log("停止失败，暂停切换", camera.Key);
                }
            }
            return ok;
        }

        /// <summary>
        /// Returns false to end the worker when sequential mode is off or no camera is requested;
        /// true means run another cycle.
        /// </summary>
        internal bool RunCycle()
        {
            if (_disposed || !_sequential) return false;
            var cameras = Snapshot();
            if (!cameras.Any(p => p.Requested())) return false;
            // Every camera is paused before any slot starts; if any pause fails, no slot runs and
            // the cycle retries after a second.
            if (!PauseAll(cameras))
            {
                _wait(1000);
                return true;
            }
            bool ranCamera = false;
            foreach (var camera in cameras)
            {
                if (_disposed) break;
                DateTime retryAfter;
                // Cameras that are not requested, or still in backoff, are skipped.
                if (!camera.Requested() || (_retryAfter.TryGetValue(camera.Key, out retryAfter) && _clock() < retryAfter)) continue;
                ranCamera = true;
                var started = _clock();
                bool frame = false;
                try
                {
                    // A slot lasts at most 4 s and is polled every 25 ms. It ends early once a
                    // frame newer than the slot start has arrived and at least 250 ms have passed.
                    if (camera.StartSlot())
                        while (!_disposed && camera.Requested() && (_clock() - started).TotalSeconds < 4)
                        {
                            frame = camera.LastFrameUtc() > started;
                            if (frame && (_clock() - started).TotalMilliseconds >= 250) break;
                            _wait(25);
                        }
                }
                catch { _log("单路启动失败", camera.Key); }
                finally
                {
                    bool paused;
                    try { paused = camera.Pause(); }
                    catch { paused = false; }
                    // A failed pause parks the camera with MaxValue, so the check below ends the
                    // cycle.
                    if (!paused) _retryAfter[camera.Key] = DateTime.MaxValue;
                }
                DateTime parked;
                // The marker is removed at once, so the camera is tried again in the next cycle
                // after a one-second wait.
                if (_retryAfter.TryGetValue(camera.Key, out parked) && parked == DateTime.MaxValue)
                {
                    _retryAfter.Remove(camera.Key);
                    _log("停止超时，暂停切换", camera.Key);
                    _wait(1000);
                    return true;
                }
                // A slot without a frame, including one where StartSlot returned false or threw,
                // puts the camera on a 30 s backoff; a frame clears the backoff.
                if (frame)
                {
                    _retryAfter.Remove(camera.Key);
                    if (_reportedFrames.Add(camera.Key)) _log("轮流采集收到首帧", camera.Key);
                }
                else
                {
                    _retryAfter[camera.Key] = _clock().AddSeconds(30);
                    _log("单路无帧，退避30秒", camera.Key);
                }
                // Leaves a 200 ms gap between slots.
                _wait(200);
            }
            // When every camera was in backoff, a short sleep keeps the worker from spinning.
            if (!ranCamera) _wait(250);
            return true;
        }

        void Work()
        {
            try
            {
                while (!_disposed && RunCycle()) { }
            }
            catch { _log("轮流采集后台异常", string.Empty); }
            finally
            {
                // 任何未计划的后台退出都不得留下仍在预览的底层设备。
                PauseAll(Snapshot());
                lock (_sync) { _workerActive = false; }
                // After an exception, or if a camera became requested just as the loop ended, a
                // new worker is queued.
                if (!_disposed && Snapshot().Any(p => p.Requested())) RequestWork();
            }
        }

        /// <summary>
        /// Only sets a flag; a running worker stops at its next check and pauses every camera on
        /// the way out.
        /// </summary>
        public void Dispose() { _disposed = true; }
    }
}
