/*
 * Starts a helper capture process, talks to it over a private named pipe, and sends it one request
 * at a time and reads one reply for each. ConnectAsync, EnumerateAsync and SendAsync each hold a
 * one-slot semaphore, so only one connection attempt or exchange runs at a time.
 * EnsureConnectionAsync reuses the live connection if it can. Otherwise it spawns a new process,
 * checks that the pipe client is that process, and completes a hello round trip before it
 * publishes the connection. Failures go through Fail, which drops the connection, kills its
 * process and sets a growing retry delay; ReportFrame resets that failure count. Shutdown also
 * runs at process exit, cancels pending work and kills the helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using CameraApp.Capture;

namespace CameraApp
{
    sealed class CameraCaptureClient
    {
        /// <summary>
        /// Single process-wide instance; the constructor is private.
        /// </summary>
        internal static readonly CameraCaptureClient Shared = new CameraCaptureClient();

        /// <summary>
        /// The published connection. It is replaced only under _lifecycleLock and compared by
        /// reference to tell generations apart, so a caller holding an older one cannot act on a
        /// newer one.
        /// </summary>
        CameraCaptureConnection _connection;
        /// <summary>
        /// Serializes connects and exchanges, because the pipe carries one request and its reply at
        /// a time.
        /// </summary>
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards publishing and clearing of _connection against the cancellation callback, Fail
        /// and Shutdown running on other threads.
        /// </summary>
        readonly object _lifecycleLock = new object();
        readonly CancellationTokenSource _shutdownCancellation = new CancellationTokenSource();
        volatile string _session;
        /// <summary>
        /// Count of consecutive failures that picks the backoff step in Fail; only ReportFrame
        /// resets it.
        /// </summary>
        int _failures;
        /// <summary>
        /// Until this UTC time, EnsureConnectionAsync refuses to start a new process.
        /// </summary>
        DateTime _retryAfterUtc;
        volatile bool _closed;

        internal string Session { get { return _session; } }

        CameraCaptureClient()
        {
            // Makes sure the helper process is killed when the host process exits.
            AppDomain.CurrentDomain.ProcessExit += delegate { Shutdown(); };
        }

        /// <summary>
        /// Links the caller's token with the shutdown token, so Shutdown also aborts a caller that
        /// is waiting or connecting.
        /// </summary>
        internal async Task<CameraCaptureConnection> ConnectAsync(CancellationToken cancellation)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _shutdownCancellation.Token))
            {
                await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
                try { return await EnsureConnectionAsync(linked.Token).ConfigureAwait(false); }
                finally { _gate.Release(); }
            }
        }

        async Task<CameraCaptureConnection> EnsureConnectionAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (_closed) throw new ObjectDisposedException("CameraCaptureClient");
            // A connection is reused only while its process is alive and its pipe is connected;
            // otherwise the old one is failed, which also counts toward backoff.
            if (_connection != null && !_connection.Process.HasExited && _connection.Pipe.IsConnected) return _connection;
            if (_connection != null) Fail(_connection, "process-exited");
            // After a failure, attempts inside the delay window fail fast instead of spawning more
            // processes.
            if (DateTime.UtcNow < _retryAfterUtc) throw new IOException("摄像头采集正在退避恢复。");

            CameraCaptureConnection connection = null;
            try
            {
                // An optional resolver may supply the host path and gets two minutes to do so;
                // without a resolver, the path defaults to a folder beside the application.
                var resolver = CameraCaptureRuntime.ResolveHostPathAsync;
                string path = resolver == null
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CameraCapture", "CameraCaptureHost.exe")
                    : await WithTimeout(resolver(), 120000, null, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new FileNotFoundException("摄像头采集模块尚未就绪。");
                path = Path.GetFullPath(path);

                // A fresh random session names the pipe, so every spawned process gets its own
                // endpoint. The session is stamped on each request and checked on each reply.
                string session = Guid.NewGuid().ToString("N");
                string pipeName = "evtelix-camera-" + session;
                var security = new PipeSecurity();
                // 禁用继承 ACE，父进程与 LocalSystem 身份均为显式允许。
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                connection = new CameraCaptureConnection
                {
                    Session = session,
                    Pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, security)
                };
                // If the caller cancels mid-start, this callback tears the attempt down. It
                // unpublishes the attempt only if it is current, then releases pipe and process,
                // which unblocks the pending connection wait or exchange.
                using (cancellation.Register(delegate
                {
                    lock (_lifecycleLock)
                    {
                        if (ReferenceEquals(_connection, connection))
                        {
                            _connection = null;
                            _session = null;
                        }
                        Release(connection);
                    }
                }))
                {
                    // Starting under the lock means the cancellation callback, which takes the
                    // same lock, runs either before the start (the throw below then stops it) or
                    // after Process is assigned, so Release can kill the process.
                    lock (_lifecycleLock)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (_closed) throw new ObjectDisposedException("CameraCaptureClient");
                        using (Process parent = Process.GetCurrentProcess())
                        connection.Process = Process.Start(new ProcessStartInfo
                        {
                            FileName = path,
                            WorkingDirectory = Path.GetDirectoryName(path),
                            Arguments = "--pipe " + pipeName + " --session " + session + " --parent " + parent.Id + " --parent-start " + parent.StartTime.ToUniversalTime().Ticks + (CameraCaptureRuntime.FixtureForTests ? " --fixture" : string.Empty),
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        });
                    }
                    if (connection.Process == null) throw new IOException("摄像头辅助进程未启动。");
                    // Waits eight seconds for the helper to connect; on timeout the pipe is
                    // disposed to end the wait.
                    await WithTimeout(connection.Pipe.WaitForConnectionAsync(), 8000, connection.Pipe, cancellation).ConfigureAwait(false);
                    uint clientId;
                    // 服务端每个连接只允许一个实例，因此 PID 而无需额外令牌即可证明身份。
                    if (!GetNamedPipeClientProcessId(connection.Pipe.SafePipeHandle.DangerousGetHandle(), out clientId) || clientId != connection.Process.Id)
                        throw new UnauthorizedAccessException("摄像头管道实例身份不匹配。");

                    // The hello round trip shows that the helper answers with protocol version 1
                    // and this session before the connection is published.
                    await ExchangeAsync(new CameraRequest { Operation = "hello" }, connection, cancellation).ConfigureAwait(false);
                    // Cancellation and closure are checked again under the lock, so an attempt
                    // cancelled or shut down during the hello is never made current.
                    lock (_lifecycleLock)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (_closed) throw new ObjectDisposedException("CameraCaptureClient");
                        _connection = connection;
                        _session = connection.Session;
                    }
                    CameraCaptureProcessLog.Write("connected", 0);
                    return connection;
                }
            }
            catch
            {
                // Cancellation is rethrown as OperationCanceledException without counting a
                // failure. Other errors go to Fail, which with a null connection (for example when
                // the host file is missing) still clears state and starts backoff.
                if (cancellation.IsCancellationRequested)
                {
                    Release(connection);
                    cancellation.ThrowIfCancellationRequested();
                }
                Fail(connection, "start-failed");
                throw;
            }
        }

        /// <summary>
        /// Like ConnectAsync, but it keeps the gate across connecting and the enumerate request, so
        /// no other exchange can come between them.
        /// </summary>
        internal async Task<CameraDeviceInfo[]> EnumerateAsync(CancellationToken cancellation)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _shutdownCancellation.Token))
            {
                await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
                CameraCaptureConnection connection = null;
                try
                {
                    connection = await EnsureConnectionAsync(linked.Token).ConfigureAwait(false);
                    linked.Token.ThrowIfCancellationRequested();
                    // After connecting, the request runs only under its own timeout, not the
                    // caller's token.
                    var reply = await ExchangeAsync(new CameraRequest { Operation = "enumerate" }, connection).ConfigureAwait(false);
                    if (reply.Code != "ok") throw new IOException(reply.Error ?? "摄像头枚举失败。");
                    // A null device list in an ok reply is returned as an empty array.
                    return reply.Devices ?? new CameraDeviceInfo[0];
                }
                catch
                {
                    // If EnsureConnectionAsync throws, connection is still null here, because that
                    // method already failed itself; only a request failure on the still-current
                    // connection is failed here.
                    if (connection != null && ReferenceEquals(_connection, connection)) Fail(connection, "enumeration-failed");
                    throw;
                }
                finally { _gate.Release(); }
            }
        }

        /// <summary>
        /// For callers holding a connection from ConnectAsync; the shutdown token is not linked
        /// here.
        /// </summary>
        internal async Task<CameraReply> SendAsync(CameraRequest request, CameraCaptureConnection expected, CancellationToken cancellation)
        {
            await _gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // Rejects the request if the connection was replaced or dropped since the caller
                // got it, so a stale request never reaches a newer helper.
                if (!ReferenceEquals(_connection, expected) || _session != expected.Session) throw new IOException("摄像头采集会话已经换代。");
                return await ExchangeAsync(request, expected).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled request, or one aimed at a replaced connection, leaves the current
                // connection alone.
                if (!cancellation.IsCancellationRequested && ReferenceEquals(_connection, expected)) Fail(expected, "request-failed");
                throw;
            }
            finally { _gate.Release(); }
        }

        async Task<CameraReply> ExchangeAsync(CameraRequest request, CameraCaptureConnection connection, CancellationToken cancellation = default(CancellationToken))
        {
            // Fills the protocol envelope on the caller's own request object, so each call
            // overwrites any earlier RequestId.
            request.Version = 1;
            request.Session = connection.Session;
            request.RequestId = Guid.NewGuid().ToString("N");
            var operation = ExchangeCoreAsync(request, connection);
            // When the 3 s timeout expires, the pipe is disposed, which ends the pending read or
            // write; the connection is then unusable and callers fail it.
            return await WithTimeout(operation, 3000, connection.Pipe, cancellation).ConfigureAwait(false);
        }

        static async Task<CameraReply> ExchangeCoreAsync(CameraRequest request, CameraCaptureConnection connection)
        {
            // These calls use CancellationToken.None because timeout and cancellation abort them
            // by disposing the pipe.
            await CameraWire.WriteAsync(connection.Pipe, request, CancellationToken.None).ConfigureAwait(false);
            var reply = await CameraWire.ReadAsync<CameraReply>(connection.Pipe, CancellationToken.None).ConfigureAwait(false);
            // 旧会话或不同请求不得被当作当前响应使用。
            if (reply.Version != 1 || reply.RequestId != request.RequestId || reply.Session != connection.Session)
                throw new InvalidDataException("摄像头响应身份不匹配。");
            return reply;
        }

        /// <summary>
        /// Best-effort stop that swallows every error, including a replaced session.
        /// </summary>
        internal async Task TryStopAsync(string owner, CameraCaptureConnection expected)
        {
            try { await SendAsync(new CameraRequest { Operation = "stop", Owner = owner }, expected, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }

        internal void ReportFrame(CameraCaptureConnection connection)
        {
            // Frames from an older session do not reset the current failure count.
            if (_session != connection.Session) return;
            Interlocked.Exchange(ref _failures, 0);
        }

        /// <summary>
        /// Drops a connection, schedules backoff and logs the stage.
        /// </summary>
        void Fail(CameraCaptureConnection connection, string stage)
        {
            lock (_lifecycleLock)
            {
                // 较早超时的会话不得废弃后续已经启动的新会话。
                if (connection != null && _connection != null && !ReferenceEquals(_connection, connection)) { Release(connection); return; }
                _connection = null;
                _session = null;
                if (!_closed)
                {
                    // The delay grows with consecutive failures and caps at the fourth: failures
                    // 1, 2 and 3 give 2, 5 and 15 s, and the fourth and later give 30 s.
                    int step = Math.Min(4, Interlocked.Increment(ref _failures));
                    int delay = new[] { 2, 5, 15, 30 }[step - 1];
                    _retryAfterUtc = DateTime.UtcNow.AddSeconds(delay);
                    CameraCaptureProcessLog.Write(stage, delay);
                }
            }
            // Runs outside the lock. Release runs only once per connection, so one already
            // released by the cancellation callback is not disposed again.
            Release(connection);
        }

        static void Release(CameraCaptureConnection connection)
        {
            // The Released flag makes the teardown run once even when Fail, the cancellation
            // callback and Shutdown race.
            if (connection == null || Interlocked.Exchange(ref connection.Released, 1) != 0) return;
            // The pipe is disposed before the process is killed; errors are ignored because either
            // may already be gone.
            try { if (connection.Pipe != null) connection.Pipe.Dispose(); } catch { }
            try { if (connection.Process != null && !connection.Process.HasExited) connection.Process.Kill(); } catch { }
            if (connection.Process != null) connection.Process.Dispose();
        }

        /// <summary>
        /// Races the task against a delay tied to the token. On timeout or cancellation, the abort
        /// object is disposed to unblock the task and its later fault is observed. Cancellation is
        /// thrown as OperationCanceledException in preference to TimeoutException.
        /// </summary>
        static async Task<T> WithTimeout<T>(Task<T> task, int milliseconds, IDisposable abort, CancellationToken cancellation = default(CancellationToken))
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds, cancellation)).ConfigureAwait(false) == task)
                return await task.ConfigureAwait(false);
            if (abort != null) abort.Dispose();
            Observe(task);
            cancellation.ThrowIfCancellationRequested();
            throw new TimeoutException("摄像头采集进程响应超时。");
        }

        /// <summary>
        /// Same as above for tasks without a result; used for the pipe connection wait.
        /// </summary>
        static async Task WithTimeout(Task task, int milliseconds, IDisposable abort, CancellationToken cancellation = default(CancellationToken))
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds, cancellation)).ConfigureAwait(false) == task)
            {
                await task.ConfigureAwait(false);
                return;
            }
            if (abort != null) abort.Dispose();
            Observe(task);
            cancellation.ThrowIfCancellationRequested();
            throw new TimeoutException("摄像头采集进程连接超时。");
        }

        /// <summary>
        /// Reads the exception of a faulted, abandoned task so it is not reported as unobserved.
        /// </summary>
        static void Observe(Task task)
        {
            task.ContinueWith(value => { var _ = value.Exception; }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// _closed is set first, so attempts that reach a later check throw
        /// ObjectDisposedException. Cancelling the shared token wakes gate waiters and attempts in
        /// flight.
        /// </summary>
        internal void Shutdown()
        {
            _closed = true;
            _shutdownCancellation.Cancel();
            _session = null;
            CameraCaptureConnection connection;
            lock (_lifecycleLock) { connection = Interlocked.Exchange(ref _connection, null); }
            Release(connection);
        }

        /// <summary>
        /// Returns the process id of the client connected to the server end of the pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    }

    /// <summary>
    /// Appends lifecycle stages of the helper process to a size-capped log under local application
    /// data.
    /// </summary>
    static class CameraCaptureProcessLog
    {
        static readonly object Sync = new object();
        static string _lastState;

        internal static void Write(string state, int retrySeconds)
        {
            // Every I/O error is swallowed, so logging never disturbs capture.
            try
            {
                lock (Sync)
                {
                    // Only changes are written: a stage equal to the previous one, such as two
                    // start-failed in a row, is skipped even if its retry delay differs.
                    if (_lastState == state) return;
                    _lastState = state;
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renvonix", "Logs", "CameraProcess");
                    Directory.CreateDirectory(root);
                    string file = Path.Combine(root, "capture.log");
                    string previous = Path.Combine(root, "capture.log.1");
                    // Files not written for seven days are deleted before the size check.
                    foreach (var item in new[] { file, previous })
                        if (File.Exists(item) && DateTime.UtcNow - File.GetLastWriteTimeUtc(item) > TimeSpan.FromDays(7)) File.Delete(item);
                    // Above 1 MiB the log moves to a single .1 backup that replaces the previous
                    // one, so at most two files exist.
                    if (File.Exists(file) && new FileInfo(file).Length > 1048576L)
                    {
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(file, previous);
                    }
                    File.AppendAllText(file, DateTime.UtcNow.ToString("o") + " protocol=1 stage=" + state + " retrySeconds=" + retrySeconds + Environment.NewLine, new System.Text.UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
