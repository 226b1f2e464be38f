/*
 * Gives the support browser's data folder under the per-user local application data folder, and
 * opens the fixed support page in the system's default handler through shell execution.
 */
using System;
using System.Diagnostics;

namespace 浏览器组件
{
    internal static class 客服浏览器目录
    {
        internal static string 默认路径()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "renvonix",
                "客服浏览器");
        }
    }

    internal static class 客服系统浏览器
    {
        internal static ProcessStartInfo 创建启动信息()
        {
            return new ProcessStartInfo
            {
                FileName = 客服导航规则.客服页面,
                UseShellExecute = true
            };
        }

        /// <summary>
        /// The fixed page is opened whatever address is passed in, and true is returned unless
        /// Process.Start throws.
        /// </summary>
        internal static bool 打开固定客服页(string 被忽略的地址)
        {
            // Disposing the Process only releases its handle; the launched browser keeps running.
            using (Process 进程 = Process.Start(创建启动信息())) { }
            return true;
        }
    }
}
