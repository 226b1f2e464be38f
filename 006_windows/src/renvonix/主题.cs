/*
 * Provides two separate pieces of UI support: clipboard writes and a static colour theme.
 * Clipboard text or file-drop data is wrapped in a DataObject, checked to be on an STA thread, and
 * written through a bounded retry loop that absorbs only the four transient clipboard error codes.
 * The theme keeps its colours in static fields, and the 默认背景色 setter recomputes them together from
 * one base colour, with white and black handled as fixed palettes.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace renvonix
{
    public static class 剪贴板复制
    {
        /// <summary>
        /// Synchronous path: it writes once with no retry, so a busy clipboard surfaces to the
        /// caller as ExternalException.
        /// </summary>
        public static void 设置文本(string 文本) => 写入(创建文本数据(文本));

        public static Task 设置文本Async(string 文本) => 设置数据Async(创建文本数据(文本));

        public static Task 设置文件Async(string 文件路径)
        {
            // Whitespace-only paths are also rejected, under ArgumentNullException, before any
            // data object is built.
            if (string.IsNullOrWhiteSpace(文件路径)) throw new ArgumentNullException(nameof(文件路径));
            var 数据 = new DataObject();
            数据.SetFileDropList(new StringCollection { 文件路径 });
            return 设置数据Async(数据);
        }

        private static DataObject 创建文本数据(string 文本)
        {
            if (文本 == null) throw new ArgumentNullException(nameof(文本));
            var 数据 = new DataObject();
            // autoConvert true lets readers request the text in other compatible text formats.
            数据.SetData(DataFormats.UnicodeText, true, 文本);
            return 数据;
        }

        private static Task 设置数据Async(DataObject 数据)
        {
            // This method is not async, so a wrong-thread call throws straight to the caller
            // instead of returning a faulted task.
            检查线程();
            return 执行Async(() => 写入(数据), Task.Delay);
        }

        private static void 检查线程()
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new ThreadStateException("复制必须在界面 STA 线程执行。");
        }

        private static void 写入(DataObject 数据)
        {
            // Checked again on every attempt because retries run after an await; a non-STA thread
            // throws ThreadStateException, which the retry filter does not catch.
            检查线程();
            // copy true keeps the data on the clipboard after this process exits; retryTimes and
            // retryDelay of 0 turn off the library's own retrying, so 执行Async alone controls it.
            Clipboard.SetDataObject(数据, true, 0, 0);
        }

        // 剪贴板可能被其他程序短暂占用；只做少量有上限重试，其他错误原样暴露。
        internal static async Task 执行Async(Action 写入, Func<int, Task> 等待)
        {
            // Example: if the clipboard stays locked, attempts 1 to 9 each fail and wait 100 ms,
            // and the exception from attempt 10 is rethrown after about 0.9 s.
            for (int 次数 = 1; ; 次数++)
            {
                try
                {
                    写入();
                    return;
                }
                catch (ExternalException 异常) when (次数 < 10 && 是暂时性剪贴板错误(异常.ErrorCode))
                {
                    // 等待 is passed in (Task.Delay from 设置数据Async), so the delay can be replaced
                    // without changing the loop.
                    await 等待(100);
                }
            }
        }

        private static bool 是暂时性剪贴板错误(int 错误码) =>
            错误码 == CLIPBRD_E_CANT_OPEN ||
            错误码 == CLIPBRD_E_CANT_EMPTY ||
            错误码 == CLIPBRD_E_CANT_SET ||
            错误码 == CLIPBRD_E_CANT_CLOSE;

        /// <summary>
        /// These are the HRESULTs for failing to open, empty, set or close the clipboard; any other
        /// code is rethrown at once.
        /// </summary>
        private const int CLIPBRD_E_CANT_OPEN = -2147221040; // 0x800401D0
        private const int CLIPBRD_E_CANT_EMPTY = -2147221039; // 0x800401D1
        private const int CLIPBRD_E_CANT_SET = -2147221038; // 0x800401D2
        private const int CLIPBRD_E_CANT_CLOSE = -2147221036; // 0x800401D4
    }

    /// <summary>
    /// 主题
    /// 关于默认背景色的官方描述，目前个人理解是，顺着当前色调找颜色。
    /// </summary>
    public class 主题
    {
        /// <summary>
        /// These colour fields are shared program-wide and are written together by the 默认背景色
        /// setter.
        /// </summary>
        public static Color 层颜色;
        public static Color 标题背景色;
        public static Color 选择背景色;
        public static Color 表头背景色;
        public static Color 表头选择背景色;
        public static Color 字体颜色;
        public static Color 控件颜色;
        public static Color 文本字体颜色;
        public static Color 边框颜色;

        /// <summary>
        /// This gray brush is created once and is not rebuilt when the theme changes.
        /// </summary>
        public static Brush 浅文本Brush = new SolidBrush(Color.FromArgb(100, 100, 100));

        public static Color 底色;
        private static Color 默认背景色1;

        public static Font 字体 = Control.DefaultFont;

        /// <summary>计算合适的前景色</summary>
        public static Color 计算字体颜色(Color B)
        {
            // Returns black text (0) when is浅色 is true for B and white (255) otherwise, so a white
            // background gives black text.
            var V = 颜色.is浅色(B) ? 0 : 255;
            return Color.FromArgb(V, V, V);
        }

        static 主题()
        {
            // Running the setter here fills the colour fields with the white palette before first
            // use.
            默认背景色 = Color.White;
        }
        /// <summary>整个窗口的背景色，彩色玻璃窗的情况下，标题栏颜色不受他控制</summary>
        public static Color 默认背景色
        {
            get => 默认背景色1;
            set
            {
                // The base value goes first to six fields, and the branches below override only
                // some of them; in the black branch, 表头背景色 and 标题背景色 stay black.
                底色 = 默认背景色1 = 表头背景色 = 标题背景色 = 层颜色 = 控件颜色 = value;
                // Color equality also compares the colour's name, so only Color.White itself picks
                // this branch; Color.FromArgb(255, 255, 255) falls through to the HSL branch.
                if (value == Color.White)
                {
                    标题背景色 = Color.FromArgb(245, 245, 245);
                    表头背景色 = Color.FromArgb(240, 242, 243);
                    层颜色 = Color.FromArgb(250, 250, 250);
                    文本字体颜色 = 字体颜色 = Color.Black;
                    边框颜色 = Color.Silver;
                    选择背景色 = SystemColors.GradientActiveCaption;
                    表头选择背景色 = value;
                }
                else if (value == Color.Black)
                {
                    // The stored value is replaced, so reading 默认背景色 back after setting
                    // Color.Black returns (20, 22, 27).
                    底色 = 默认背景色1 = Color.FromArgb(20, 22, 27);
                    字体颜色 = Color.White;
                    边框颜色 = Color.Silver;
                    表头选择背景色 = 选择背景色 = Color.Gray;
                    文本字体颜色 = 字体颜色;
                    层颜色 = Color.FromArgb(35, 40, 55);
                    控件颜色 = Color.FromArgb(10, 10, 10);
                }
                else
                {
                    // Each lightness step builds on the previous one: a base lightness of 0.5
                    // gives 选择背景色 at 0.65 and 边框颜色 at 0.65 × 0.7 = 0.455, while 表头选择背景色 is fixed
                    // at 0.983 whatever the base.
                    HSLColor L = new HSLColor(value);
                    字体颜色 = 计算字体颜色(value);
                    L.Lightness += 0.15;
                    选择背景色 = L.Color;
                    L.Lightness *= 0.7;
                    边框颜色 = L.Color;
                    L.Lightness = 0.983;
                    表头选择背景色 = L.Color;
                    文本字体颜色 = 字体颜色;
                }

            }
        }
    }
}
