using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace 基础功能
{
}

namespace 数据库
{
    /// <summary>
    /// 字节比较、图像与字节互转、提醒、注册项和文件夹操作。
    /// </summary>
    public static class 基础功能
    {
        public static bool 等于(byte[] a, byte[] b)
        {
            // Two nulls, or the same array twice, count as equal.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>源中任意位置出现子序列。</summary>
        public static bool 包含(byte[] 源, byte[] 子)
        {
            if (源 == null || 子 == null || 子.Length > 源.Length) return false;
            // An empty 子 matches at index 0, so it is found in any non-null source.
            for (int i = 0; i + 子.Length <= 源.Length; i++) if (在此开始(源, 子, i)) return true;
            return false;
        }

        public static bool Start包含(byte[] 源, byte[] 子) { return 源 != null && 子 != null && 子.Length <= 源.Length && 在此开始(源, 子, 0); }

        /// <summary>
        /// Start is 源.Length - 子.Length, so an empty 子 matches the end of any non-null source.
        /// </summary>
        public static bool End包含(byte[] 源, byte[] 子) { return 源 != null && 子 != null && 子.Length <= 源.Length && 在此开始(源, 子, 源.Length - 子.Length); }

        static bool 在此开始(byte[] 源, byte[] 子, int 起点)
        {
            for (int j = 0; j < 子.Length; j++) if (源[起点 + j] != 子[j]) return false;
            return true;
        }

        public static Image Bytes2Bitmap(byte[] 字节)
        {
            if (字节 == null) return null;
            // Image.FromStream needs its stream for the image's lifetime. Copying into a new
            // Bitmap lets the stream be disposed here.
            using (var 流 = new MemoryStream(字节)) return new Bitmap(Image.FromStream(流));
        }

        public static byte[] Bitmap2Bytes(Image 图像)
        {
            if (图像 == null) return null;
            using (var 流 = new MemoryStream())
            {
                // Always encodes as PNG, whatever the image's original format.
                图像.Save(流, ImageFormat.Png);
                return 流.ToArray();
            }
        }

        public static void 打开数据库() { 默认.打开数据库(); }

        public static void 提醒(string 内容) { 默认.提醒?.Invoke(内容); }

        public static void 提示(string 内容) { 默认.提示?.Invoke(内容); }

        /// <summary>当前用户 Software\项 下的值；没有时为 null。</summary>
        public static string 读注册项值(string 项, string 名称)
        {
            // A missing key gives null. So does a value that is not a string.
            using (var 键 = Registry.CurrentUser.OpenSubKey(@"Software\" + 项)) return 键?.GetValue(名称) as string;
        }

        public static void 写注册项值(string 项, string 名称, string 值)
        {
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using (var 键 = Registry.CurrentUser.CreateSubKey(@"Software\" + 项)) 键.SetValue(名称, 值);
        }

        /// <summary>删除文件夹里的全部文件和子文件夹，文件夹本身保留；出错即抛出。</summary>
        public static void 批量删除文件夹其中(string 文件夹)
        {
            if (!Directory.Exists(文件夹)) return;
            foreach (var 文件 in Directory.GetFiles(文件夹)) File.Delete(文件);
            foreach (var 子 in Directory.GetDirectories(文件夹)) Directory.Delete(子, true);
        }

        /// <summary>尽可能清空文件夹：删不掉的（被占用等）跳过。</summary>
        public static void 清空文件夹尽可能(string 文件夹)
        {
            if (!Directory.Exists(文件夹)) return;
            foreach (var 文件 in Directory.GetFiles(文件夹)) try { File.Delete(文件); } catch (Exception) { }
            foreach (var 子 in Directory.GetDirectories(文件夹))
            {
                // The subfolder is emptied first because a non-recursive Directory.Delete fails on
                // a non-empty folder. A folder with anything left in it stays.
                清空文件夹尽可能(子);
                try { Directory.Delete(子); } catch (Exception) { }
            }
        }

        public static void CopyDirectory(string 源, string 目标, bool 覆盖)
        {
            Directory.CreateDirectory(目标);
            foreach (var 文件 in Directory.GetFiles(源))
            {
                var 去处 = Path.Combine(目标, Path.GetFileName(文件));
                // Without 覆盖, existing target files are kept and only missing ones are copied.
                if (覆盖 || !File.Exists(去处)) File.Copy(文件, 去处, true);
            }
            foreach (var 子 in Directory.GetDirectories(源)) CopyDirectory(子, Path.Combine(目标, Path.GetFileName(子)), 覆盖);
        }
    }

    /// <summary>
    /// 缓存的图像由缓存独占且只读：登记后不再被别处修改或释放。
    /// </summary>
    static class 图像只读内容
    {
        static readonly ConditionalWeakTable<Image, object> 已登记 = new ConditionalWeakTable<Image, object>();

        public static void 登记独占只读(Image 图像)
        {
            // GetValue adds the image only once. Keys are held weakly, so registration does not
            // keep the image alive.
            if (图像 != null) 已登记.GetValue(图像, _ => new object());
        }
    }

    /// <summary>
    /// 按名称取得的时间段 [Min, Max)；第几为 0 是这一段，1 是它之前的一段，依此类推。
    /// </summary>
    public sealed class 时间段
    {
        public DateTime Min;
        public DateTime Max;

        public static 时间段 FromString(DateTime now, string 名称, int 第几)
        {
            var 段 = 复制.数据记录s.集合表达式.StringTo时间段(now, 名称);
            if (段 == null) throw new ArgumentException("未知的时间段：" + 名称, nameof(名称));
            var r = new 时间段 { Min = 段.Min, Max = 段.Max };
            // An "all time" period cannot be shifted and is returned as is.
            if (第几 == 0 || 段.IsAll) return r;
            // Whole-month periods move by months, the others by their own length.
            if (r.Min.Day == 1 && r.Max.Day == 1 && r.Min.TimeOfDay == TimeSpan.Zero && r.Max.TimeOfDay == TimeSpan.Zero)
            {
                // For a span from the first of one month to the first of the month three later, 月数
                // = 3, so 第几 = 2 moves both ends back 6 months. Counting in months keeps each end
                // on the first of a month.
                int 月数 = (r.Max.Year * 12 + r.Max.Month) - (r.Min.Year * 12 + r.Min.Month);
                r.Min = r.Min.AddMonths(-月数 * 第几);
                r.Max = r.Max.AddMonths(-月数 * 第几);
            }
            else
            {
                var 长度 = r.Max - r.Min;
                // For a 7-day span and 第几 = 1, both ends move back 7 days. A negative 第几 moves
                // them forward.
                r.Min -= TimeSpan.FromTicks(长度.Ticks * 第几);
                r.Max -= TimeSpan.FromTicks(长度.Ticks * 第几);
            }
            return r;
        }
    }
}
