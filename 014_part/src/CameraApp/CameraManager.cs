/*
 * Keeps one CameraCore per device moniker and runs USB device discovery. GetCamera creates or
 * reuses the core for a moniker under _sync. Discovery asks the shared capture client for devices,
 * maps each one to a CameraDevice bound to its core through GetCamera, and caches that list for
 * GetKnownUsbCameras. Overlapping discovery requests share one running task. Dispose cancels
 * discovery and disposes every cached core once; after that, GetCamera and
 * GetAvailableUsbCamerasAsync throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CameraApp
{
    public sealed class CameraManager : IDisposable
    {
        /// <summary>
        /// Built with reuse enabled, so a moniker that CameraCore.Instance accepts is served by
        /// that shared core instead of a new one.
        /// </summary>
        public static CameraManager Default { get; } = new CameraManager(reuseDefault: true);

        private readonly object _sync = new object();
        private readonly CancellationTokenSource _disposeCancellation = new CancellationTokenSource();
        private readonly Dictionary<string, CameraCore> _cameras =
            new Dictionary<string, CameraCore>(StringComparer.Ordinal);
        private readonly bool _reuseDefault;

        private Task<CameraDevice[]> _discoveryTask;
        private CameraDevice[] _knownUsbCameras = new CameraDevice[0];
        private bool _disposed;

        public CameraManager() : this(reuseDefault: false) { }

        private CameraManager(bool reuseDefault)
        {
            _reuseDefault = reuseDefault;
        }

        public CameraCore GetCamera(string moniker)
        {
            if (string.IsNullOrWhiteSpace(moniker))
                throw new ArgumentException("设备标识不能为空。", nameof(moniker));

            lock (_sync)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(CameraManager));

                CameraCore camera;
                if (!_cameras.TryGetValue(moniker, out camera))
                {
                    // Only a manager with reuse enabled tries the shared core; if TryBindDevice
                    // refuses, a fresh core is made. The result is cached, so later calls with the
                    // same moniker return the same core.
                    camera = _reuseDefault && CameraCore.Instance.TryBindDevice(moniker)
                        ? CameraCore.Instance
                        : new CameraCore(moniker);
                    _cameras.Add(moniker, camera);
                }
                return camera;
            }
        }

        public CameraDevice[] GetAvailableUsbCameras()
        {
            return GetAvailableUsbCamerasAsync().GetAwaiter().GetResult();
        }

        internal CameraDevice[] GetKnownUsbCameras()
        {
            lock (_sync)
            {
                // Returns a copy so callers can't change the cached array; it is empty before the
                // first finished discovery and after Dispose.
                return (CameraDevice[])_knownUsbCameras.Clone();
            }
        }

        public Task<CameraDevice[]> GetAvailableUsbCamerasAsync()
        {
            lock (_sync)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(CameraManager));

                // A running discovery is shared by every caller, while a finished one is replaced,
                // so each call after completion enumerates again.
                if (_discoveryTask == null || _discoveryTask.IsCompleted)
                    _discoveryTask = DiscoverAsync(_disposeCancellation.Token);
                return _discoveryTask;
            }
        }

        private async Task<CameraDevice[]> DiscoverAsync(CancellationToken cancellation)
        {
            CameraApp.Capture.CameraDeviceInfo[] devices;
            try
            {
                devices = await CameraCaptureClient.Shared.EnumerateAsync(cancellation)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation caused by Dispose yields an empty list; any other failure faults
                // the returned task.
                return new CameraDevice[0];
            }

            lock (_sync)
            {
                if (_disposed)
                    return new CameraDevice[0];

                // GetCamera takes _sync again; the monitor is reentrant for this thread, so the
                // nested lock doesn't block.
                var result = devices
                    .Select(device => new CameraDevice(device.Moniker, device.Name, GetCamera(device.Moniker)))
                    .ToArray();
                _knownUsbCameras = result;
                return result;
            }
        }

        public void Dispose()
        {
            CameraCore[] cameras;
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
                // Distinct makes a core stored under more than one moniker get disposed only once.
                cameras = _cameras.Values.Distinct().ToArray();
                _cameras.Clear();
                _knownUsbCameras = new CameraDevice[0];
            }

            _disposeCancellation.Cancel();
            _disposeCancellation.Dispose();
            foreach (var camera in cameras)
                camera.Dispose();
        }
    }
}
