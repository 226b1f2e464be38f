/*
 * A clock made of three split-flap digits for hours, minutes and seconds. It passes colours and
 * the flip switch to all three digits and fills the four colon dots with the text colour. 刷新时间显示
 * sends hours and minutes only when they differ from the last values shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace windows.WPF
{
    /// <summary>
    /// 半页翻时钟.xaml 的交互逻辑
    /// </summary>
    public partial class 半页翻时钟 : UserControl
    {
        public 半页翻时钟()
        {
            InitializeComponent();
            FontSize = 50;
        }

        private bool 翻页启用 = true;

        public bool 启用翻页
        {
            get { return 翻页启用; }
            set
            {
                翻页启用 = value;
                时.启用翻页 = 分.启用翻页 = 秒.启用翻页 = value;
            }
        }

        public void 设置配色(Brush 文字, Brush 底色, Brush 边框)
        {
            时.设置配色(文字, 底色, 边框);
            分.设置配色(文字, 底色, 边框);
            秒.设置配色(文字, 底色, 边框);
            时分上点.Fill = 时分下点.Fill = 分秒上点.Fill = 分秒下点.Fill = 文字;
        }

        /// <summary>
        /// -1 never matches a real hour or minute, so the first refresh sets all three digits.
        /// </summary>
        private int hour = -1;
        private int minute = -1;

        public void 刷新时间显示(DateTime now)
        {
            try
            {
                if (now.Minute != minute)
                {
                    // The hour is compared only when the minute differs from the last one shown.
                    if (hour != now.Hour)
                    {
                        时.设置文本(now.Hour.ToString("00"));
                        hour = now.Hour;
                    }
                    分.设置文本(now.Minute.ToString("00"));
                    minute = now.Minute;
                }
                秒.设置文本(now.Second.ToString("00"));
            }
            catch (Exception)
            {
                // do nothing
            }
        }
    }
}
