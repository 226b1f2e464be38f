/*
 * Hosts a camera preview whose state lives in a CameraPreviewModel that is also the DataContext.
 * The control only drives that model. While it is loaded and visible, a 200 ms background-priority
 * timer calls Tick and the control listens to ResultsAvailable. When it is unloaded or hidden, the
 * timer stops, the handler is removed and the model is suspended. Notifications that arrive in
 * bursts are merged into a single dispatcher call, guarded by an interlocked flag, before
 * ApplyPendingResults runs on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CameraApp
{
    /// <summary>
    /// 摄像头预览组件。
    /// </summary>
    public partial class CameraDisplay : UserControl
    {
        public static readonly DependencyProperty SnapshotBackgroundProperty =
            DependencyProperty.Register(nameof(SnapshotBackground), typeof(ImageSource), typeof(CameraDisplay), new PropertyMetadata(null));

        public ImageSource SnapshotBackground
        {
            get { return (ImageSource)GetValue(SnapshotBackgroundProperty); }
            set { SetValue(SnapshotBackgroundProperty, value); }
        }

        /// <summary>
        /// Frames default to Uniform stretch when no value is set.
        /// </summary>
        public static readonly DependencyProperty FrameStretchProperty =
            DependencyProperty.Register(nameof(FrameStretch), typeof(Stretch), typeof(CameraDisplay), new PropertyMetadata(Stretch.Uniform));

        public Stretch FrameStretch
        {
            get { return (Stretch)GetValue(FrameStretchProperty); }
            set { SetValue(FrameStretchProperty, value); }
        }

        private readonly DispatcherTimer _previewTimer;
        /// <summary>
        /// Loaded and IsVisibleChanged both reach UpdatePreviewVisibility, so this flag keeps
        /// ResultsAvailable from being subscribed twice or unsubscribed when it was never added.
        /// </summary>
        private bool _listeningForResults;
        /// <summary>
        /// Holds 0 or 1 and is only changed through Interlocked; 1 means a dispatcher call is
        /// already pending, so further notifications add no new call.
        /// </summary>
        private int _resultsQueued;
        public CameraPreviewModel PreviewModel { get; private set; }

        public CameraDisplay() : this(new CameraPreviewModel())
        {
        }

        public CameraDisplay(CameraPreviewModel model)
        {
            // The null check comes before InitializeComponent, so a bad argument leaves no
            // half-built control.
            if (model == null) throw new ArgumentNullException(nameof(model));
            InitializeComponent();
            PreviewModel = model;
            DataContext = model;
            // The timer is bound to this control's Dispatcher, so Tick always runs on the UI
            // thread.
            _previewTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            _previewTimer.Interval = TimeSpan.FromMilliseconds(200);
            _previewTimer.Tick += (sender, args) => PreviewModel.Tick();
            Loaded += (sender, args) => UpdatePreviewVisibility();
            Unloaded += (sender, args) => PausePreview();
            IsVisibleChanged += (sender, args) => UpdatePreviewVisibility();
        }

        private void UpdatePreviewVisibility()
        {
            // In the designer nothing is subscribed and no timer starts.
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (!IsLoaded || !IsVisible)
            {
                PausePreview();
                return;
            }
            if (!_listeningForResults)
            {
                PreviewModel.ResultsAvailable += OnResultsAvailable;
                _listeningForResults = true;
            }
            PreviewModel.Resume();
            // One immediate Tick means the first update does not wait a full 200 ms interval.
            PreviewModel.Tick();
            _previewTimer.Start();
        }

        private void PausePreview()
        {
            _previewTimer.Stop();
            if (_listeningForResults)
            {
                PreviewModel.ResultsAvailable -= OnResultsAvailable;
                _listeningForResults = false;
            }
            PreviewModel.Suspend();
        }

        private void OnResultsAvailable()
        {
            // Exchange returns the old value. If it was already 1 a call is queued, so this one
            // returns. For example, three notifications before the UI thread runs give a single
            // ApplyPendingResults. Nothing is queued once the dispatcher is shutting down.
            if (Dispatcher.HasShutdownStarted || Interlocked.Exchange(ref _resultsQueued, 1) != 0) return;
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    // The flag is cleared before applying, so a notification raised during
                    // ApplyPendingResults queues a fresh call instead of being lost.
                    Interlocked.Exchange(ref _resultsQueued, 0);
                    // The control may have been hidden or unloaded between queueing and running,
                    // so results are only applied while it is still shown.
                    if (IsLoaded && IsVisible) PreviewModel.ApplyPendingResults();
                }));
            }
            catch (InvalidOperationException)
            {
                // If queueing fails, the flag is reset so later notifications can try again.
                Interlocked.Exchange(ref _resultsQueued, 0);
            }
        }

        void RefreshDevices_Click(object sender, RoutedEventArgs args)
        {
            // Tick right after the refresh shows the new device list without waiting for the
            // timer.
            PreviewModel.RefreshDevices();
            PreviewModel.Tick();
        }
    }
}
