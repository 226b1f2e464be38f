using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CameraApp.Capture;

namespace CameraApp
{
    /// <summary>One helper launch: its session, the pipe to it and the process.</summary>
    sealed class CameraCaptureConnection
    {
        public string Session;
        public NamedPipeServerStream Pipe;
        public Process Process;
        /// <summary>Set to 1 by the first Release.</summary>
        public int Released;
    }

    public static class CameraCaptureRuntime
    {
        /// <summary>Where the capture helper is; null means BaseDirectory\CameraCapture\CameraCaptureHost.exe.</summary>
        public static Func<Task<string>> ResolveHostPathAsync { get; set; }

        /// <summary>Starts the helper with --fixture (a synthetic camera) for tests.</summary>
        public static bool FixtureForTests { get; set; }
    }

    /// <summary>
    /// One camera, by moniker, captured through the shared helper: "start" makes the helper write
    /// JPEG frames into a named memory map, "frame" asks for a fresh one, "stop" ends it. After
    /// repeated timeouts the cameras take turns through the round-robin coordinator.
    /// </summary>
    public sealed class CameraCore : IDisposable
    {
        static readonly CameraRoundRobinCoordinator Coordinator = new CameraRoundRobinCoordinator();
        static readonly Lazy<CameraCore> instance = new Lazy<CameraCore>(() => new CameraCore(null));
        public static CameraCore Instance => instance.Value;

        readonly object _sync = new object();
        readonly string _owner = Guid.NewGuid().ToString("N");
        string _moniker;
        CameraCaptureConnection _connection;
        SharedCameraFrame _frame;
        long _lastSequence;
        int _previewUsers, _consecutiveTimeouts;
        volatile bool _sequential, _slot, _disposed;

        public CameraCore(string moniker)
        {
            if (moniker != null) Bind(moniker);
        }

        public CameraCaptureIssue CaptureIssue { get; private set; }
        public bool IsSequentialCapture => _sequential;
        public DateTime LastFrameUtc { get; private set; }

        /// <summary>The shared instance binds to the first moniker asked for and keeps it.</summary>
        public bool TryBindDevice(string moniker)
        {
            lock (_sync)
            {
                if (_disposed || (_moniker != null && _moniker != moniker)) return false;
                if (_moniker == null) Bind(moniker);
                return true;
            }
        }

        void Bind(string moniker)
        {
            _moniker = moniker;
            Coordinator.Register(new CameraRoundRobinParticipant
            {
                Key = moniker,
                Requested = () => Volatile.Read(ref _previewUsers) > 0,
                LastFrameUtc = () => LastFrameUtc,
                EnterSequentialMode = () => { _sequential = true; _slot = false; },
                Pause = () => { _slot = false; Stop(); return true; },
                StartSlot = () => { _slot = true; return Start() != null; }
            });
        }

        public PreviewSession AcquirePreview()
        {
            Interlocked.Increment(ref _previewUsers);
            return new PreviewSession(this);
        }

        public sealed class PreviewSession : IDisposable
        {
            CameraCore _core;
            internal PreviewSession(CameraCore core) { _core = core; }
            public Bitmap Capture() { return _core?.CapturePreviewFrame(); }
            public void Dispose()
            {
                var core = Interlocked.Exchange(ref _core, null);
                if (core != null && Interlocked.Decrement(ref core._previewUsers) == 0) core.Stop();
            }
        }

        /// <summary>The newest frame as a Bitmap, or null when there is none yet (see CaptureIssue).</summary>
        public Bitmap CapturePreviewFrame()
        {
            if (_disposed || _moniker == null) return null;
            // In turn-taking mode only the camera holding the slot captures.
            if (_sequential && !_slot) return null;
            try
            {
                var connection = Start();
                if (connection == null) return null;
                var reply = CameraCaptureClient.Shared.SendAsync(new CameraRequest { Operation = "frame", Owner = _owner, Moniker = _moniker }, connection, CancellationToken.None).GetAwaiter().GetResult();
                if (reply.Code == "timeout")
                {
                    Coordinator.TryActivate(_moniker, Interlocked.Increment(ref _consecutiveTimeouts));
                    return null;
                }
                if (reply.Code != "ok") { CaptureIssue = CameraCaptureIssue.FromError(reply.Error ?? reply.Code); return null; }
                CameraFrameData data;
                lock (_sync) data = _frame?.Read();
                if (data == null || data.Jpeg == null || data.Sequence == _lastSequence) return null;
                _lastSequence = data.Sequence;
                LastFrameUtc = new DateTime(data.CapturedUtcTicks, DateTimeKind.Utc);
                Interlocked.Exchange(ref _consecutiveTimeouts, 0);
                CaptureIssue = null;
                CameraCaptureClient.Shared.ReportFrame(connection);
                using (var stream = new MemoryStream(data.Jpeg)) return new Bitmap(stream);
            }
            catch (TimeoutException)
            {
                // The proxy's own timeout (the helper did not answer) counts like a "timeout" reply.
                Coordinator.TryActivate(_moniker, Interlocked.Increment(ref _consecutiveTimeouts));
                return null;
            }
            catch (Exception error)
            {
                CaptureIssue = CameraCaptureIssue.FromException(error);
                Stop();
                return null;
            }
        }

        /// <summary>Connects and sends "start" once per helper session; returns the live connection.</summary>
        CameraCaptureConnection Start()
        {
            var connection = CameraCaptureClient.Shared.ConnectAsync(CancellationToken.None).GetAwaiter().GetResult();
            lock (_sync)
            {
                if (ReferenceEquals(_connection, connection)) return connection;
                _frame?.Dispose();
                string names = connection.Session + "-" + _owner;
                _frame = SharedCameraFrame.Create(@"Local\evtelix-camera-frame-" + names, @"Local\evtelix-camera-mutex-" + names, connection.Session);
                _connection = connection;
                _lastSequence = 0;
            }
            var reply = CameraCaptureClient.Shared.SendAsync(new CameraRequest
            {
                Operation = "start", Owner = _owner, Moniker = _moniker,
                MapName = @"Local\evtelix-camera-frame-" + connection.Session + "-" + _owner,
                MutexName = @"Local\evtelix-camera-mutex-" + connection.Session + "-" + _owner
            }, connection, CancellationToken.None).GetAwaiter().GetResult();
            if (reply.Code != "ok")
            {
                lock (_sync) _connection = null;
                throw new IOException(reply.Error ?? "摄像头启动失败。");
            }
            return connection;
        }

        void Stop()
        {
            CameraCaptureConnection connection;
            lock (_sync)
            {
                connection = _connection;
                _connection = null;
                _frame?.Dispose();
                _frame = null;
            }
            if (connection != null) CameraCaptureClient.Shared.TryStopAsync(_owner, connection).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            _disposed = true;
            Stop();
        }
    }
}
