/*
 * A large-screen list of received payments. Each MyItem is inserted at the top of listView, and a
 * one-second DispatcherTimer rewrites every item's elapsed-time text, which reaches the view
 * through INotifyPropertyChanged. A double click adds a generated sample entry. The static Def
 * field holds the most recently constructed instance. MyItem also turns a System.Drawing image
 * into a WPF ImageSource and maps the payment type to a colour.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using renvonix;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace windows.WPF
{
    /// <summary>
    /// 大屏收款列表.xaml 的交互逻辑
    /// </summary>
    public partial class 大屏收款 : UserControl
    {
        /// <summary>
        /// Assigned in the constructor, so a later instance replaces an earlier one.
        /// </summary>
        public static 大屏收款 Def;

        public 大屏收款()
        {
            Def = this;
            InitializeComponent();

            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += timer_Tick;
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            foreach (var i in listView.Items)
            {
                // Only MyItem entries get an updated elapsed time; other objects in the list are
                // skipped.
                var item = i as MyItem;
                if (item != null)
                {
                    // 当前时间和创建时间的差
                    var ts = DateTime.Now - item.创建时间;
                    var text = 到时间文本(ts);
                    item.已过时间 = text + "前";
                }
            }
        }

        /// <summary>
        /// Under 2 minutes the text uses minutes and seconds: 75 s gives 1分15秒, 60 s gives 1分 and 0
        /// s gives 0秒. From 2 to 10 minutes it rounds to half minutes: 3.3 min gives n=7, shown as
        /// 3分半, and 3.9 min gives n=8, shown as 4分钟. Math.Round rounds half to even, so 2.25 min
        /// gives n=4. Above 10 minutes the text is whole minutes, then whole hours, then whole
        /// days, each truncated, so 90 min gives 1小时.
        /// </summary>
        private static String 到时间文本(TimeSpan s)
        {
            var value = "";
            if (s.TotalMinutes < 2)
            {
                if (s.Minutes > 0)
                {
                    value = $"{s.Minutes}分";
                }
                if (s.Seconds > 0 || value == "")
                {
                    value += $"{s.Seconds}秒";
                }
            }
            else if (s.TotalMinutes < 10)
            {
                var n = (int)Math.Round(s.TotalMinutes * 2);
                if (n % 2 == 1)
                {
                    value = $"{n / 2}分半";
                }
                else
                {
                    value = $"{n / 2}分钟";
                }
            }
            else if (s.TotalMinutes < 60)
            {
                value = $"{(int)s.TotalMinutes}分钟";
            }
            else if (s.TotalHours < 24)
            {
                var h = (int)s.TotalHours;
                value = $"{h}小时";
            }
            else
            {
                value = $"{(int)s.TotalDays}天";
            }
            return value;
        }

        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            添加新记录();
            base.OnPreviewMouseDoubleClick(e);
        }

        private void 添加新记录()
        {
            // The sample amount comes from the clock ticks. Ticks%100/10 is integer division and
            // gives 0 to 9, and 0.5 is added when the tick count is odd, so ticks ending in 37
            // give 3.5.
            var 演示= new MyItem
            {
                创建时间 = DateTime.Now,
                金额 = DateTime.Now.Ticks % 100 / 10 + 0.5f * (DateTime.Now.Ticks % 2),
                类型 = "微信收款",
                今日第几笔= listView.Items.Count+100,
            };
            添加新记录(演示);
        }

        public void 添加新记录(MyItem insertItem)
        {
            // The newest entry goes first. Items.Insert works only while the list is not bound
            // through ItemsSource.
            listView.Items.Insert(0, insertItem);
            listView.ScrollIntoView(insertItem);
        }
    }

    public class MyItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private String _已过时间;
        public String 已过时间
        {
            get
            {
                return _已过时间;
            }
            set
            {
                // PropertyChanged is raised only on a real change, so the per-second tick updates
                // the binding only when the text differs.
                if (_已过时间 != value)
                {
                    _已过时间 = value;
                    OnPropertyChanged("已过时间");
                }
            }
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The image is written to memory as PNG. OnLoad caching reads the whole stream during
        /// EndInit, so the bitmap stays usable after the using block disposes the stream.
        /// </summary>
        public static ImageSource ConvertImageToImageSource(System.Drawing.Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);

                var imageSource = new BitmapImage();
                imageSource.BeginInit();
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                imageSource.StreamSource = ms;
                imageSource.EndInit();

                return imageSource;
            }
        }
        /// <summary>
        /// This property can only be set; assigning an image fills IconPath, which is what bindings
        /// read.
        /// </summary>
        public System.Drawing.Image Icon { set { IconPath = ConvertImageToImageSource(value); } }
        public ImageSource IconPath { get; set; }
        public DateTime 创建时间 { get; set; }
        public String 创建时间文本
        {
            get
            {
                // Shows the hour in 24-hour form and the minute.
                return 创建时间.ToString("HH:mm");
            }
        }
        public String 类型 { get; set; }
        public Brush 类型颜色
        {
            get
            {
                // Each read creates a new brush. 微信收款 and 经营收款 are green, any type containing 支付宝
                // is blue, and every other type is white.
                switch (类型)
                {
                    case "微信收款":
                    case "经营收款":
                        return new SolidColorBrush(Color.FromArgb(255, 46, 171, 104));
                    default:
                        if (类型.Contains("支付宝"))
                            return new SolidColorBrush(Color.FromArgb(255, 22, 120, 255));
                        else
                            return Brushes.White;
                }
            }
        }
        public Single 金额 { get; set; }
        public Int32 今日第几笔 { get; set; }
    }
}
