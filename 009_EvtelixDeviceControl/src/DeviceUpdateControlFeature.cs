/*
 * Drives device updates through a launcher bridge in one loop, woken by a single-slot semaphore.
 * Hub UpdateAssigned messages, launcher condition changes and retryable check failures set the
 * synchronize flag. A pass that finds the flag set and no check running registers with the server,
 * saves the returned route and starts a bridge check. Result files written into the bridge's
 * results directory also wake the loop, which reports each result and acknowledges only those the
 * server accepts. Failures are reported and retried with capped exponential backoff until the
 * connection stops.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evtelix.DeviceControl
{
    public sealed class DeviceUpdateControlFeature : DeviceControlFeature
    {
        private readonly string serverUrl;
        private readonly ILauncherUpdateBridge bridge;
        /// <summary>
        /// The semaphore has capacity one, so any number of Wake calls made before the loop waits
        /// collapse into a single pass. Wake ignores the full-semaphore exception this produces.
        /// </summary>
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// A value of 1 means a new RegisterUpdates call and check are needed. The loop clears it
        /// with an atomic exchange, so a set that races with a pass is kept for the next pass.
        /// </summary>
        private int synchronize = 1;

        public DeviceUpdateControlFeature(string serverUrl, ILauncherUpdateBridge bridge = null)
        {
            this.serverUrl = serverUrl;
            this.bridge = bridge ?? new LauncherUpdateBridge(null, null);
        }

        public override IDisposable Register(DeviceControlConnection connection)
        {
            Interlocked.Exchange(ref synchronize, 1);
            // The assigned revision is not read; any assignment only forces a new registration.
            return connection.On<long>("UpdateAssigned", delegate(long revision)
            {
                Interlocked.Exchange(ref synchronize, 1);
                Wake();
                return Task.CompletedTask;
            });
        }

        private void Wake()
        {
            try { wake.Release(); }
            catch (SemaphoreFullException) { }
        }

        public override async Task RunAsync(DeviceControlConnection connection)
        {
            try
            {
                if (!bridge.Supported)
                {
                    connection.Report("设备更新需要 0.1.0.59 或更新的启动器。");
                    return;
                }
                Directory.CreateDirectory(bridge.ResultsDirectory);
                using (IDisposable conditions = (bridge as ILauncherUpdateConditions)?.WatchConditions(delegate
                {
                    Interlocked.Exchange(ref synchronize, 1);
                    Wake();
                }))
                using (FileSystemWatcher watcher = new FileSystemWatcher(bridge.ResultsDirectory, "*.json"))
                {
                    watcher.Created += delegate { Wake(); };
                    watcher.Changed += delegate { Wake(); };
                    watcher.Renamed += delegate { Wake(); };
                    watcher.Error += delegate { Wake(); };
                    watcher.EnableRaisingEvents = true;
                    Wake();
                    int failures = 0;
                    Task checkTask = null;
                    while (connection.IsReady)
                    {
                        await wake.WaitAsync(connection.Stopping).ConfigureAwait(false);
                        try
                        {
                            Exception checkFailure = null;
                            // A finished check is awaited here so its exception is observed and
                            // classified. A check that is still running is left alone, and its
                            // continuation wakes the loop later.
                            if (checkTask != null && checkTask.IsCompleted)
                            {
                                try { await checkTask.ConfigureAwait(false); }
                                catch (Exception error) { HandleCheckFailure(error, connection, ref checkFailure); }
                                checkTask = null;
                            }
                            if (checkFailure == null && checkTask == null && Interlocked.Exchange(ref synchronize, 0) != 0)
                            {
                                try
                                {
                                    DeviceUpdateRegistration registration;
                                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Stopping))
                                    {
                                        timeout.CancelAfter(7000);
                                        registration = await connection.InvokeAsync<DeviceUpdateRegistration>("RegisterUpdates", timeout.Token).ConfigureAwait(false);
                                    }
                                    // A null reply, or a registration for another device id,
                                    // counts as a failure before any route is saved.
                                    if (registration?.DeviceId != connection.DeviceId) throw new InvalidDataException("更新设备身份不一致。");
                                    bridge.SaveRoute(serverUrl, registration);
                                    checkTask = bridge.RequestCheckAsync(connection.Stopping);
                                    // Reading Exception marks a faulted check as observed. Because
                                    // the continuation runs with no cancellation token, it still
                                    // wakes the loop after the session starts stopping.
                                    _ = checkTask.ContinueWith(delegate(Task task)
                                    {
                                        GC.KeepAlive(task.Exception);
                                        Wake();
                                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                                }
                                catch (Exception error) { HandleCheckFailure(error, connection, ref checkFailure); }
                            }
                            DeviceUpdateResult[] results = bridge.ReadResults();
                            bool rejected = false;
                            // A false reply leaves that result unacknowledged, so it is read and
                            // sent again later. The remaining results are still tried before the
                            // pass fails.
                            foreach (DeviceUpdateResult result in results)
                            {
                                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Stopping))
                                {
                                    timeout.CancelAfter(7000);
                                    if (!await connection.InvokeAsync<bool>("ReportUpdateResult", timeout.Token, result).ConfigureAwait(false))
                                    {
                                        rejected = true;
                                        continue;
                                    }
                                }
                                bridge.Acknowledge(result);
                            }
                            if (rejected) throw new IOException("部分更新结果尚未持久接收。");
                            // When exactly 128 results came back, the loop wakes itself to read
                            // again at once rather than wait for another watcher event.
                            if (results.Length == 128) Wake();
                            if (checkFailure != null) throw new IOException("更新检查待重试。", checkFailure);
                            // The failure count resets only when no check is running and no new
                            // sync is pending. If a sync was flagged during this pass, the loop
                            // wakes again.
                            if (checkTask == null && Interlocked.CompareExchange(ref synchronize, 0, 0) == 0) failures = 0;
                            else if (checkTask == null && Interlocked.CompareExchange(ref synchronize, 0, 0) != 0) Wake();
                            checkFailure = null;
                        }
                        catch (OperationCanceledException) when (connection.Stopping.IsCancellationRequested) { return; }
                        catch (Exception error)
                        {
                            connection.Report("设备更新待续接：" + DeviceControlClient.FailureCode(error));
                            // The delay doubles from 1 s with the failure count and is capped at
                            // 30 s, plus up to 499 ms of jitter. Counts 0, 1 and 2 give about 1, 2
                            // and 4 s; count 5 gives 32 s, which is cut to 30 s.
                            int delay = Math.Min(30000, 1000 * (1 << Math.Min(failures++, 5))) + new Random().Next(0, 500);
                            await Task.Delay(delay, connection.Stopping).ConfigureAwait(false);
                            Wake();
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (connection.Stopping.IsCancellationRequested) { }
            catch (Exception error)
            {
                connection.Report("设备更新暂不可用：" + DeviceControlClient.FailureCode(error));
            }
        }

        /// <summary>
        /// Exit codes for which NativeUpdateCheckException.需要持久阻断 returns true are reported but not
        /// retried. Synchronize stays clear, so no new check starts until an assignment or
        /// condition change sets it. Any other error flags a new sync and is passed back through
        /// retry, so the caller throws it into backoff. The request id is shown only when it parses
        /// as a hyphenated GUID.
        /// </summary>
        private void HandleCheckFailure(Exception error, DeviceControlConnection connection, ref Exception retry)
        {
            NativeUpdateCheckException native = error as NativeUpdateCheckException;
            if (native != null && NativeUpdateCheckException.需要持久阻断(native.ExitCode))
            {
                string requestId = Guid.TryParseExact(native.RequestId, "D", out Guid parsed) ? native.RequestId : "unknown";
                if (native.ExitCode == 3021u) connection.Report("安全软件阻止更新；错误=native_3021；系统码=" + native.SystemError.ToString() + "；RequestId=" + requestId);
                else connection.Report("设备更新等待状态或分配变化；错误=native_" + native.ExitCode.ToString() + "；RequestId=" + requestId);
                return;
            }
            Interlocked.Exchange(ref synchronize, 1);
            retry = error;
        }
    }
}
