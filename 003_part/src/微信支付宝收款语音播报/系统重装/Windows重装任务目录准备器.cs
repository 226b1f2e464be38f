/*
 * Creates the working directory for one system reinstall task and has the path service create and
 * protect it. The constructor accepts only a root that resolves to a fixed folder two levels under
 * the common application data folder. 创建并保护 requires the download root to be that same root and
 * the task name to be a single path segment. It then protects the root, the task directory and the
 * whole task tree, in that order, and returns the task directory's full path. All path comparisons
 * use normalized full paths with trailing separators removed and ignore case.
 */
using System;
using System.IO;
using windows.系统重装;

namespace 微信支付宝收款语音播报.系统重装
{
    /// <summary>
    /// Windows 重装任务目录准备器。
    /// </summary>
    public sealed class Windows重装任务目录准备器 : I重装任务目录准备器
    {
        private readonly I重装受保护路径服务 路径服务;
        /// <summary>
        /// Normalized absolute path with no trailing separator; the constructor guarantees it
        /// equals the fixed root.
        /// </summary>
        private readonly string 允许根目录;

        /// <summary>
        /// 初始化 Windows 重装任务目录准备器。
        /// </summary>
        /// <param name="路径服务">路径服务。</param>
        /// <param name="允许根目录">允许根目录。</param>
        public Windows重装任务目录准备器(I重装受保护路径服务 路径服务, string 允许根目录)
        {
            this.路径服务 = 路径服务 ?? throw new ArgumentNullException(nameof(路径服务));
            this.允许根目录 = 规范化目录(允许根目录, "");
            string 固定根目录 = 规范化目录(取得固定根目录(), "");
            // Both sides are normalized first, so the same path written with or without a trailing
            // separator, or with different letter case, is accepted.
            if (!string.Equals(this.允许根目录, 固定根目录, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("系统重装任务根目录必须固定在公共程序数据目录。", nameof(允许根目录));
            }
        }

        /// <summary>
        /// 创建并保护重装任务目录。
        /// </summary>
        /// <param name="下载根目录">下载根目录。</param>
        /// <param name="任务目录名">任务目录名。</param>
        /// <returns>任务目录。</returns>
        public string 创建并保护(string 下载根目录, string 任务目录名)
        {
            string 下载目录 = 规范化目录(下载根目录, "");
            if (!string.Equals(下载目录, 允许根目录, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("系统重装下载目录必须使用受保护的程序数据目录。");
            }
            // GetFileName returns the whole input only when it holds no separator, so "a\b" (which
            // yields "b") is rejected. "." and ".." pass that test but resolve to the root or its
            // parent, so they are rejected by name.
            if (string.IsNullOrWhiteSpace(任务目录名)
                || string.Equals(任务目录名, ".", StringComparison.Ordinal)
                || string.Equals(任务目录名, "..", StringComparison.Ordinal)
                || !string.Equals(Path.GetFileName(任务目录名), 任务目录名, StringComparison.Ordinal))
            {
                throw new ArgumentException("系统重装任务目录名无效。", nameof(任务目录名));
            }

            // The root is created and protected before any child is created under it.
            路径服务.创建并保护目录(允许根目录);
            string 任务目录 = Path.GetFullPath(Path.Combine(允许根目录, 任务目录名));
            // After full-path resolution, the parent of the task directory must be exactly the
            // root.
            if (!string.Equals(Path.GetDirectoryName(任务目录), 允许根目录, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("系统重装任务目录必须是允许根目录的直接子目录。", nameof(任务目录名));
            }
            路径服务.创建并保护目录(任务目录);
            // Protection covers the directory itself first, then everything beneath it.
            路径服务.保护目录树(任务目录);
            return 任务目录;
        }

        private static string 规范化目录(string 路径, string 参数名)
        {
            if (string.IsNullOrWhiteSpace(路径) || !Path.IsPathRooted(路径))
            {
                throw new ArgumentException("系统重装目录必须是绝对路径。", 参数名);
            }
            // Trailing separators are trimmed so that equality checks do not depend on how a
            // caller ends the path.
            return Path.GetFullPath(路径).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string 取得固定根目录()
        {
            string 公共数据 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(公共数据))
            {
                throw new PlatformNotSupportedException("无法定位公共程序数据目录。");
            }
            return Path.Combine(公共数据, "renvonix", "系统重装");
        }
    }
}
