/*
 * A split-flap digit. T2 shows the top half of the current text and T3 the bottom half, each
 * clipped to half its height, while T1 is a flap that a 33 ms DispatcherTimer animates over them
 * when the text changes. 设置文本 starts a flip, Timer_Tick drives the flap's rotation from elapsed
 * wall-clock time, and 提交最终数字 stops the timer and writes one text to all three parts. When
 * flipping is off, or the control is hidden or unloaded, the control goes straight to the final
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Text3D;

namespace windows.WPF
{
    /// <summary>
    /// 半页翻数字.xaml 的交互逻辑
    /// </summary>
    public partial class 半页翻数字 : UserControl
    {
        private bool 翻页启用 = true;

        public 半页翻数字()
        {
            InitializeComponent();
            InitializeTimer();
        }


        public bool 启用翻页
        {
            get { return 翻页启用; }
            set
            {
                翻页启用 = value;
                if (!value)
                    提交最终数字(T2.Text);
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        internal void 设置配色(Brush 文字, Brush 底色, Brush 边框)
        {
            T1.TextBlock.设置配色(文字, 底色, 边框);
            T2.设置配色(文字, 底色, 边框);
            T3.设置配色(文字, 底色, 边框);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            各隐藏一半();
        }

        private void 各隐藏一半()
        {
            // The gap is 0.5% of the height. At 100 px, each half is 49.5 px high, the top covers
            // 0 to 49.5 and the bottom starts at 50.5, which leaves a 1 px seam.
            var 缝隙 = 0.005 * T2.ActualHeight;
            var 上下部分高度 = (T2.ActualHeight / 2) - 缝隙;
            T2.Clip = new RectangleGeometry(new Rect(0, 0, T2.ActualWidth, 上下部分高度));
            T3.Clip = new RectangleGeometry(new Rect(0, (T2.ActualHeight / 2) + 缝隙, T2.ActualWidth, 上下部分高度));
        }

        #region 翻转效果
        private DispatcherTimer timer = new DispatcherTimer();
        private DateTime 设置时间;

        private void InitializeTimer()
        {
            timer.Interval = TimeSpan.FromMilliseconds(33);
            timer.Tick += Timer_Tick;
            // Settling on unload or when hidden stops the timer, so no flap is left half turned.
            this.Unloaded += (sender, e) => 提交最终数字(T2.Text);
            this.IsVisibleChanged += (sender, e) =>
            {
                if (!this.IsVisible)
                    提交最终数字(T2.Text);
            };
            提交最终数字(T2.Text);
        }

        public void 设置文本(String 文本)
        {
            文本 = 文本 ?? string.Empty;
            if (!启用翻页 || !this.IsVisible)
            {
                提交最终数字(文本);
                return;
            }

            // If the text is unchanged, no flip starts and any flip already running carries on.
            if (string.Equals(T2.Text, 文本, StringComparison.Ordinal))
                return;

            // A flip in progress is finished first. The old text then stays on T1 and T3, while T2
            // already shows the top half of the new text.
            提交最终数字(T2.Text);
            设置时间 = DateTime.Now;
            T2.Text = 文本;
            T1.显示上半部分 = true;
            T1.Visibility = Visibility.Visible;
            timer.Start();
        }

        private void 提交最终数字(string 文本)
        {
            timer.Stop();
            T1.Visibility = Visibility.Hidden;
            T1.RotationAngle = 0;
            T1.Text = T2.Text = T3.Text = 文本;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!启用翻页 || !this.IsVisible)
            {
                提交最终数字(T2.Text);
                return;
            }

            // This is the number of seconds since the flip began. Up to 0.25 s, the flap with the
            // old top half turns from 0 to 90 degrees. After that it shows the new text and swings
            // from -90 to 0 by 0.5 s, overshoots to -20 by 0.6 s and comes back to 0 by 0.7 s.
            var 时速 = (float)((DateTime.Now - 设置时间).TotalMilliseconds / 1000);
            if (时速 <= 0.25)
            {
                T1.RotationAngle = 360 * 时速;
                return;
            }

            if (T1.显示上半部分)
            {
                // At the halfway point, the flap changes to the new text.
                T1.Text = T2.Text;
                T1.显示上半部分 = false;
            }

            if (时速 < 0.5)
            {
                T1.RotationAngle = -(90 - 360 * (时速 - 0.25));
            }
            else if (时速 < 0.6)
            {
                T1.RotationAngle = -(200 * (时速 - 0.5));
            }
            else if (时速 < 0.7)
            {
                T1.RotationAngle = -(20 - 200 * (时速 - 0.6));
            }
            else
            {
                // After 0.7 s the flip ends, and only now does T3 show the bottom half of the new
                // text.
                提交最终数字(T2.Text);
            }
        }
        #endregion
    }
}
