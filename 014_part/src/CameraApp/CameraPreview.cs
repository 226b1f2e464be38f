/*
 * Turns USB cameras into a grid of preview tiles for WPF. CameraPreviewModel runs device discovery
 * every few seconds, matches the results by moniker to CameraPreviewItem tiles and drives each
 * tile through Tick. Each item captures one frame at a time on the thread pool, scales it through
 * CameraPreviewImage, and applies it later in ApplyPendingResult on the caller's thread. Both
 * classes keep generation counters, so results begun before a suspend, reconnect or source change
 * are dropped. ResultsAvailable fires from pool threads when work finishes. CameraPreviewHost
 * creates the preview element only while its host control is loaded and visible.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CameraApp
{
    /// <summary>
    /// Describes one preview input: a capture delegate plus optional readers for the capture issue,
    /// sequential mode and frame time. Only the CameraDevice constructor sets Core, and
    /// CameraPreviewItem uses Core to choose session-based capture.
    /// </summary>
    public sealed class CameraPreviewSource
    {
        public string Moniker { get; private set; }
        public string Name { get; private set; }
        internal CameraCore Core { get; private set; }
        internal Func<Bitmap> Capture { get; private set; }
        internal Func<CameraCaptureIssue> ReadIssue { get; private set; }
        internal Func<bool> IsSequential { get; private set; }
        internal Func<DateTime> ReadFrameTimeUtc { get; private set; }

        public CameraPreviewSource(string moniker, string name, Func<Bitmap> capture)
            : this(moniker, name, capture, null)
        {
        }

        public CameraPreviewSource(string moniker, string name,
            Func<Bitmap> capture, Func<CameraCaptureIssue> readIssue)
            : this(moniker, name, capture, readIssue, null, null)
        {
        }

        public CameraPreviewSource(string moniker, string name,
            Func<Bitmap> capture, Func<CameraCaptureIssue> readIssue,
            Func<bool> isSequential, Func<DateTime> readFrameTimeUtc)
        {
            if (string.IsNullOrWhiteSpace(moniker))
                throw new ArgumentException("设备标识不能为空。", nameof(moniker));

            Moniker = moniker;
            // A blank name falls back to a generic label; a blank moniker is rejected because
            // tiles are matched by it.
            Name = string.IsNullOrWhiteSpace(name) ? "USB 摄像头" : name;
            Capture = capture ?? throw new ArgumentNullException(nameof(capture));
            ReadIssue = readIssue;
            IsSequential = isSequential;
            ReadFrameTimeUtc = readFrameTimeUtc;
        }

        /// <summary>
        /// requireDevice is evaluated first in the argument list, so a null device, or one without
        /// a core, throws before device.Name is read. The lambdas read device.Camera on every call.
        /// </summary>
        internal CameraPreviewSource(CameraDevice device)
            : this(requireDevice(device).Moniker, device.Name,
                () => device.Camera.CapturePreviewFrame(),
                () => device.Camera.CaptureIssue,
                () => device.Camera.IsSequentialCapture,
                () => device.Camera.LastFrameUtc)
        {
            Core = device.Camera;
        }

        private static CameraDevice requireDevice(CameraDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.Camera == null)
                throw new ArgumentException("摄像头设备尚未关联采集核心。", nameof(device));
            return device;
        }
    }

    /// <summary>
    /// Holds one tile's image and status text and runs its capture loop; Tick and
    /// ApplyPendingResult change fields without locking, while the worker task reads its captured
    /// locals and _generation.
    /// </summary>
    public sealed class CameraPreviewItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Hand-off from the worker to the caller for one capture. Generation records the item's
        /// generation when the capture started, so stale results can be recognized.
        /// </summary>
        private sealed class FrameResult
        {
            public BitmapSource Image;
            public CameraCaptureIssue Issue;
            public int Generation;
            public DateTime TimeUtc;
            public bool Sequential;
        }

        private CameraPreviewSource _source;
        private CameraCore.PreviewSession _预览会话;
        private Task<FrameResult> _pending;
        /// <summary>
        /// Bumped on suspend, disconnect, reconnect or a core change; volatile because the worker
        /// task reads it to abandon outdated captures.
        /// </summary>
        private volatile int _generation;
        private DateTime _lastImageUtc;
        private DateTime _requestUtc;
        private bool _lastImageSequential;

        public string Moniker { get; private set; }
        public string Title { get; private set; }
        public bool Connected { get; private set; }
        public BitmapSource Image { get; private set; }
        public string Status { get; private set; }
        public string Guidance { get; private set; } = string.Empty;
        public string Detail { get; private set; } = string.Empty;
        public bool HasFrame => Image != null;

        public event PropertyChangedEventHandler PropertyChanged;

        internal CameraPreviewItem(CameraPreviewSource source, int index)
        {
            // The moniker is fixed here, and later SetSource calls keep it, which is how the model
            // matches tiles.
            Moniker = source.Moniker;
            SetSource(source, index);
        }

        internal void SetSource(CameraPreviewSource source, int index)
        {
            // Switching to a different core releases the old session and bumps the generation, so
            // a frame still being captured from the old core is discarded.
            if (_预览会话 != null &&
                !ReferenceEquals(_source?.Core, source.Core))
            {
                释放预览会话();
                _generation++;
            }
            _source = source;
            Title = "摄像头 " + index + " · " + source.Name;
            Notify(nameof(Title));
            // Reconnecting starts a new generation, so a result begun before the disconnect never
            // appears on the revived tile.
            if (!Connected)
            {
                _generation++;
                Connected = true;
                Notify(nameof(Connected));
                SetStatus("正在连接摄像头…");
            }
        }

        internal void Disconnect()
        {
            释放预览会话();
            // The generation moves only when the item was connected, so repeated Disconnect calls
            // leave it alone.
            if (Connected) _generation++;
            Connected = false;
            Notify(nameof(Connected));
            SetImage(null);
            SetStatus("摄像头已断开", "请插紧 USB 接头，检查连接线");
        }

        internal void Suspend()
        {
            _generation++;
            释放预览会话();
            SetImage(null);
            SetStatus("预览已暂停");
            // A still-running task is kept. Tick won't start another one until ApplyPendingResult
            // drops it, and its generation will no longer match. A finished task is dropped here;
            // reading Exception marks a fault as observed.
            if (_pending != null && _pending.IsCompleted)
            {
                if (_pending.IsFaulted) { var quiet = _pending.Exception; }
                _pending = null;
            }
        }

        internal void ApplyPendingResult(DateTime now)
        {
            if (!Connected)
                return;

            // Result rethrows a fault, which the catch turns into a retry status; finally clears
            // _pending so the next Tick can start a capture.
            if (_pending != null && _pending.IsCompleted)
            {
                try
                {
                    var result = _pending.Result;
                    // A result from an older generation is dropped without touching the image or
                    // status.
                    if (result.Generation == _generation)
                    {
                        // A frame is shown only while it is fresh: 2 s for live capture, 30 s for
                        // sequential. For example, a live frame stamped 10:00:00 is shown at
                        // 10:00:01.5 but not at 10:00:03.
                        if (result.Image != null &&
                            now - result.TimeUtc <= TimeSpan.FromSeconds(result.Sequential ? 30 : 2))
                        {
                            _lastImageUtc = result.TimeUtc;
                            _lastImageSequential = result.Sequential;
                            SetImage(result.Image);
                            SetStatus(result.Sequential ? SequentialStatus() : "实时预览");
                        }
                        // 单次 USB 读取可能没有返回，但画面并没有过期。
                        else if (result.Sequential && Image != null &&
                            now - _lastImageUtc <= TimeSpan.FromSeconds(30))
                        {
                            _lastImageSequential = true;
                            SetStatus(SequentialStatus(), "等待下一轮采集");
                        }
                        else
                        {
                            // No usable frame: the tile is cleared and shows the source's issue,
                            // or generic guidance when no issue was reported.
                            SetImage(null);
                            SetStatus(result.Issue == null ? "暂无画面" : result.Issue.Status,
                                      result.Issue == null ? "请重新换一个 USB 口插"
                                                           : result.Issue.Guidance,
                                      result.Issue == null ? string.Empty : result.Issue.Detail);
                        }
                    }
                }
                catch (Exception)
                {
                    // A faulted capture blanks the tile; the next Tick tries again.
                    SetImage(null);
                    SetStatus("预览失败，正在重试", "请检查摄像头连接与访问权限");
                }
                finally
                {
                    _pending = null;
                }
            }

            // Runs even when no new result arrived, so an image that outlives its window (2 s
            // live, 30 s sequential) is cleared instead of staying frozen on screen.
            if (Image != null &&
                now - _lastImageUtc > TimeSpan.FromSeconds(_lastImageSequential ? 30 : 2))
            {
                SetImage(null);
                SetStatus(_lastImageSequential ? "画面已过期，等待下一轮采集" : "画面中断，正在重试", "请插紧接头，尝试直连 USB 口");
            }
            // A capture outstanding for more than 2 s with nothing on screen is reported as a
            // timeout; the task itself keeps running.
            if (_pending != null && !HasFrame && now - _requestUtc > TimeSpan.FromSeconds(2))
                SetStatus("摄像头响应超时", "请关闭其他相机软件，检查 USB");
        }

        internal void Tick(DateTime now, Func<DateTime> clock, Action resultsAvailable)
        {
            if (!Connected)
                return;

            // Any finished result is applied first; while a capture is still running no new one
            // starts, so each item has at most one in flight.
            ApplyPendingResult(now);
            if (_pending != null)
                return;

            var source = _source;
            if (source == null)
                return;

            // Core-backed sources capture through a preview session, which is acquired lazily here
            // and kept across ticks until it is released.
            if (source.Core != null && _预览会话 == null)
                _预览会话 = source.Core.AcquirePreview();

            // The generation is captured now; the worker compares it with the live field to notice
            // a suspend or source change that happens during the capture.
            var generation = _generation;
            // 仅读取本轮启动时登记的会话。
            var session = _预览会话;
            var 是生产来源 = source.Core != null;
            _requestUtc = now;
            _pending = Task.Factory.StartNew(() =>
            {
                var result = new FrameResult { Generation = generation };
                try
                {
                    // Skips the capture entirely if the item moved on before the task got a
                    // thread.
                    if (generation != _generation)
                        return result;

                    result.Sequential = source.IsSequential != null && source.IsSequential();
                    result.TimeUtc = source.ReadFrameTimeUtc == null
                        ? clock() : source.ReadFrameTimeUtc();
                    // A core-backed source without a session yields no frame; only sources without
                    // a core call Capture directly.
                    Bitmap frame = null;
                    if (是生产来源)
                    {
                        if (session != null)
                            frame = session.Capture();
                    }
                    else
                        frame = source.Capture();
                    // The bitmap is disposed after conversion; using accepts a null frame.
                    using (frame)
                    {
                        if (frame != null && generation == _generation)
                            result.Image = CameraPreviewImage.Create(frame);
                    }
                    // Without a frame-time reader the time is taken again after capture, so
                    // freshness counts from when the frame arrived. The earlier reading remains
                    // only if the capture throws.
                    if (source.ReadFrameTimeUtc == null)
                        result.TimeUtc = clock();
                    // The issue reader is consulted only when no image was produced.
                    if (result.Image == null && source.ReadIssue != null)
                        result.Issue = source.ReadIssue();
                    // A final check after the conversion discards the image if the generation
                    // changed in the meantime.
                    if (generation != _generation)
                        result.Image = null;
                }
                catch (Exception ex)
                {
                    // Capture errors become an issue on the result instead of faulting the task.
                    result.Issue = CameraCaptureIssue.FromException(ex);
                }
                return result;
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            // The callback runs on the thread that completed the task, not on the caller's thread,
            // whether the capture succeeded or not.
            _pending.ContinueWith(task => resultsAvailable(), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private void 释放预览会话()
        {
            // The field is cleared before disposing, so the item never holds a disposed session.
            var session = _预览会话;
            _预览会话 = null;
            if (session != null)
                session.Dispose();
        }

        private void SetImage(BitmapSource image)
        {
            // Skipping the same reference avoids redundant Image and HasFrame notifications.
            if (ReferenceEquals(Image, image))
                return;
            Image = image;
            Notify(nameof(Image));
            Notify(nameof(HasFrame));
        }

        private string SequentialStatus()
        {
            return "轮流采集 · " + _lastImageUtc.ToLocalTime().ToString("HH:mm:ss") + " 更新";
        }

        /// <summary>
        /// Only changed values raise PropertyChanged; omitted guidance and detail reset to empty.
        /// </summary>
        private void SetStatus(string status, string guidance = "", string detail = "")
        {
            if (Status != status)
            {
                Status = status;
                Notify(nameof(Status));
            }
            if (Guidance != guidance)
            {
                Guidance = guidance;
                Notify(nameof(Guidance));
            }
            if (Detail != detail)
            {
                Detail = detail;
                Notify(nameof(Detail));
            }
        }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Owns the tile collection and the discovery cycle. ApplyPendingResults and Tick change fields
    /// and the collection without locking; ResultsAvailable, raised from pool threads, signals that
    /// one of them should run.
    /// </summary>
    public sealed class CameraPreviewModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<CameraPreviewItem> _cameras =
            new ObservableCollection<CameraPreviewItem>();
        private readonly Func<Task<CameraPreviewSource[]>> _discover;
        private readonly Func<DateTime> _clock;
        private readonly Func<CameraPreviewSource[]> _readCachedSources;
        private Task<CameraPreviewSource[]> _discovery;
        private DateTime _nextDiscovery;
        private DateTime _discoveryStartedUtc;
        private bool _active;
        /// <summary>
        /// _generation changes on Resume and Suspend. _discoveryGeneration records it when a
        /// discovery starts, so a discovery begun before a suspend is ignored.
        /// </summary>
        private int _generation;
        private int _discoveryGeneration;

        public ReadOnlyObservableCollection<CameraPreviewItem> Cameras { get; private set; }
        public string Summary { get; private set; } = "正在查找 USB 摄像头…";
        /// <summary>
        /// Near-square grid: 5 cameras give Columns = ceil(sqrt(5)) = 3 and Rows = ceil(5/3) = 2;
        /// with no cameras both are 1.
        /// </summary>
        public int Columns => Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Cameras.Count)));
        public int Rows => Math.Max(1, (int)Math.Ceiling((double)Cameras.Count / Columns));
        public bool HasDevices => Cameras.Count > 0;
        public bool HasFrames => Cameras.Any(camera => camera.HasFrame);

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action ResultsAvailable;

        /// <summary>
        /// The default wiring uses the shared CameraManager and seeds tiles from its last
        /// discovered list, so Resume can show cameras before a new discovery finishes.
        /// </summary>
        public CameraPreviewModel()
            : this(DiscoverDefault, null,
                   () => CreateSources(CameraManager.Default.GetKnownUsbCameras()))
        {
        }

        public CameraPreviewModel(Func<Task<CameraPreviewSource[]>> discover,
            Func<DateTime> clock = null)
            : this(discover, clock, null)
        {
        }

        public CameraPreviewModel(Func<Task<CameraPreviewSource[]>> discover,
            Func<DateTime> clock, Func<CameraPreviewSource[]> readCachedSources)
        {
            _discover = discover ?? throw new ArgumentNullException(nameof(discover));
            _clock = clock ?? (() => DateTime.UtcNow);
            _readCachedSources = readCachedSources;
            Cameras = new ReadOnlyObservableCollection<CameraPreviewItem>(_cameras);
        }

        public void Resume()
        {
            if (_active)
                return;
            _active = true;
            _generation++;
            // Cached sources appear at once; an exception while reading them is ignored, and the
            // discovery scheduled by RefreshDevices takes over.
            if (_readCachedSources != null)
            {
                try { ApplyDevices(_readCachedSources() ?? new CameraPreviewSource[0]); }
                catch (Exception) { }
            }
            RefreshDevices();
        }

        public void Suspend()
        {
            if (!_active)
                return;
            _active = false;
            _generation++;
            // Items stay in the collection; each one just drops its session and image.
            foreach (var camera in Cameras)
                camera.Suspend();
        }

        public void RefreshDevices()
        {
            // MinValue makes the next Tick start a discovery at once if none is running.
            _nextDiscovery = DateTime.MinValue;
        }

        public void ApplyPendingResults()
        {
            if (!_active)
                return;

            var now = _clock();
            var discoveryApplied = false;
            if (_discovery != null && _discovery.IsCompleted)
            {
                try
                {
                    var sources = _discovery.Result;
                    // A discovery started before the latest Suspend or Resume is discarded, but
                    // _discovery is still cleared so a new one can start.
                    if (_discoveryGeneration == _generation)
                    {
                        ApplyDevices(sources ?? new CameraPreviewSource[0]);
                        discoveryApplied = true;
                    }
                }
                catch (Exception)
                {
                    // A failed discovery keeps the current tiles; _nextDiscovery, already set when
                    // it started, schedules the retry.
                    SetSummary("无法读取摄像头列表\n请检查 USB 连接，稍后自动重试");
                }
                finally
                {
                    _discovery = null;
                }
            }

            foreach (var camera in Cameras)
            {
                // Right after a device list is applied, items are ticked so new or reconnected
                // tiles start capturing without waiting for the next Tick; otherwise only finished
                // captures are applied.
                if (discoveryApplied)
                    camera.Tick(now, _clock, NotifyResultsAvailable);
                else
                    camera.ApplyPendingResult(now);
            }
        }

        public void Tick()
        {
            if (!_active)
                return;

            ApplyPendingResults();
            var now = _clock();
            // At most one discovery runs at a time. The next one may start 3 s after the previous
            // one started, once its result has been applied.
            if (_discovery == null && now >= _nextDiscovery)
            {
                _discoveryStartedUtc = now;
                _discoveryGeneration = _generation;
                _nextDiscovery = now.AddSeconds(3);
                // StartNew keeps even the synchronous part of the delegate off the caller's
                // thread; Unwrap turns the resulting nested task into the inner discovery task.
                _discovery = Task.Factory.StartNew(_discover, CancellationToken.None,
                    TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
                _discovery.ContinueWith(task =>
                {
                    // Reading Exception marks a fault as observed; the result itself is consumed
                    // by ApplyPendingResults.
                    if (task.IsFaulted) { var quiet = task.Exception; }
                    NotifyResultsAvailable();
                }, CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            // The timeout message replaces the summary only while no devices are known, so
            // existing tiles keep their status.
            if (_discovery != null && !_discovery.IsCompleted && !HasDevices &&
                now - _discoveryStartedUtc > TimeSpan.FromSeconds(2))
                SetSummary("读取摄像头列表超时\n请检查 USB 连接与摄像头驱动");
            foreach (var camera in Cameras)
                camera.Tick(now, _clock, NotifyResultsAvailable);
        }

        private void ApplyDevices(CameraPreviewSource[] sources)
        {
            // Null sources are dropped and duplicate monikers keep their first entry, so
            // ToDictionary never meets a duplicate key.
            var bySource = sources.Where(source => source != null)
                .GroupBy(source => source.Moniker, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToDictionary(source => source.Moniker, StringComparer.Ordinal);

            // Known tiles are never removed. A missing moniker disconnects its tile, and a present
            // one gets the new source and a title numbered by its position.
            foreach (var camera in Cameras)
            {
                CameraPreviewSource source;
                if (bySource.TryGetValue(camera.Moniker, out source))
                    camera.SetSource(source, Cameras.IndexOf(camera) + 1);
                else
                    camera.Disconnect();
            }

            foreach (var source in bySource.Values)
            {
                if (!Cameras.Any(camera => camera.Moniker == source.Moniker))
                {
                    // New monikers are appended, and each item's HasFrame change is passed on as
                    // the model's HasFrames.
                    var item = new CameraPreviewItem(source, Cameras.Count + 1);
                    item.PropertyChanged += (sender, args) =>
                    {
                        if (args.PropertyName == nameof(CameraPreviewItem.HasFrame))
                            Notify(nameof(HasFrames));
                    };
                    _cameras.Add(item);
                }
            }

            // The number counts current sources, not tiles: with three tiles, one of them
            // unplugged, it reports 2.
            SetSummary(Cameras.Count == 0 ? "未检测到 USB 摄像头\n请插紧摄像头，尝试电脑直连 USB 口"
                                          : "已发现 " + bySource.Count + " 台摄像头");
            Notify(nameof(HasDevices));
            Notify(nameof(Columns));
            Notify(nameof(Rows));
        }

        private static Task<CameraPreviewSource[]> DiscoverDefault()
        {
            // task.Result rethrows a discovery fault, so the failure surfaces through the catch in
            // ApplyPendingResults.
            return CameraManager.Default.GetAvailableUsbCamerasAsync().ContinueWith(
                task => CreateSources(task.Result),
                TaskScheduler.Default);
        }

        private static CameraPreviewSource[] CreateSources(CameraDevice[] devices)
        {
            return devices.Select(device => new CameraPreviewSource(device)).ToArray();
        }

        private void NotifyResultsAvailable()
        {
            // Handler exceptions are swallowed because this runs inside pool-thread continuations.
            try { ResultsAvailable?.Invoke(); }
            catch (Exception) { }
        }

        private void SetSummary(string summary)
        {
            Summary = summary;
            Notify(nameof(Summary));
        }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Ties a preview element's lifetime to a ContentControl: the element is created when the host
    /// is loaded and visible, and removed when the host unloads or hides.
    /// </summary>
    public sealed class CameraPreviewHost : IDisposable
    {
        private readonly ContentControl _host;
        private readonly Func<FrameworkElement> _createPreview;
        private FrameworkElement _preview;
        private bool _disposed;
        private bool _updating;

        public CameraPreviewHost(ContentControl host)
            : this(host, () => new CameraDisplay())
        {
        }

        public CameraPreviewHost(ContentControl host, Func<FrameworkElement> createPreview)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (createPreview == null) throw new ArgumentNullException(nameof(createPreview));

            _host = host;
            _createPreview = createPreview;
            _host.Loaded += HostLoaded;
            _host.Unloaded += HostUnloaded;
            _host.IsVisibleChanged += HostVisibilityChanged;
            UpdatePreview();
        }

        private void HostLoaded(object sender, RoutedEventArgs args)
        {
            UpdatePreview();
        }

        private void HostUnloaded(object sender, RoutedEventArgs args)
        {
            ClearPreview();
        }

        private void HostVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (_disposed || _updating)
                return;

            // While an update is in progress, _updating makes any nested call return at once.
            _updating = true;
            try
            {
                if (!_host.IsLoaded || !_host.IsVisible)
                {
                    ClearPreview();
                    return;
                }

                // An existing preview is kept, so repeated Loaded or visibility events don't
                // rebuild it.
                if (_preview != null)
                    return;

                _preview = _createPreview();
                _host.Content = _preview;
            }
            finally
            {
                _updating = false;
            }
        }

        private void ClearPreview()
        {
            var preview = _preview;
            _preview = null;
            // Content is cleared only if it still holds this preview, so anything else placed
            // there is left alone.
            if (preview != null && ReferenceEquals(_host.Content, preview))
                _host.Content = null;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // Unsubscribing stops host events from recreating the preview after disposal.
            _host.Loaded -= HostLoaded;
            _host.Unloaded -= HostUnloaded;
            _host.IsVisibleChanged -= HostVisibilityChanged;
            ClearPreview();
        }
    }

    internal static class CameraPreviewImage
    {
        public static BitmapSource Create(Bitmap frame)
        {
            // Frames are only shrunk to fit 960x540, never enlarged. For example, 1920x1080 gives
            // scale 0.5 and 960x540, 640x480 stays 640x480, and 4000x1000 gives 0.24 and 960x240.
            var scale = Math.Min(1, Math.Min(960.0 / frame.Width, 540.0 / frame.Height));
            var width = Math.Max(1, (int)Math.Round(frame.Width * scale));
            var height = Math.Max(1, (int)Math.Round(frame.Height * scale));
            // Drawing into a 24-bit copy brings any source pixel format into one layout before the
            // raw bytes are read.
            using (var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(scaled))
                {
                    graphics.DrawImage(frame, new Rectangle(0, 0, width, height));
                }
                var data = scaled.LockBits(new Rectangle(0, 0, width, height),
                                           ImageLockMode.ReadOnly,
                                           PixelFormat.Format24bppRgb);
                try
                {
                    // GDI+ pads each row to a multiple of 4 bytes while the WPF buffer is packed,
                    // so rows are copied one at a time. For example, width 641 has a packed stride
                    // of 1923 but a locked stride of 1924.
                    var stride = checked(width * 3);
                    var pixels = new byte[checked(stride * height)];
                    for (var row = 0; row < height; row++)
                        Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), pixels, row * stride, stride);
                    // GDI+ stores 24bpp pixels in blue-green-red order, which matches Bgr24.
                    var image = BitmapSource.Create(width, height, 96, 96,
                        PixelFormats.Bgr24, null, pixels, stride);
                    // Freezing lets the image, built on a worker thread, be used from the UI
                    // thread.
                    image.Freeze();
                    return image;
                }
                finally
                {
                    scaled.UnlockBits(data);
                }
            }
        }
    }
}
