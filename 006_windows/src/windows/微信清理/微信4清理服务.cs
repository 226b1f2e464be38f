using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace windows.微信清理
{
    public enum 微信4清理停止原因
    {
        未开始,
        已完成,
        用户停止,
        微信未退出,
        异常
    }

    public enum 微信4进程退出状态
    {
        已退出,
        需要手动退出
    }

    public interface I微信4进程 : IDisposable
    {
        bool 已退出 { get; }
        string 进程名 { get; }
        bool 请求关闭主窗口();
        bool 等待退出(TimeSpan 超时);
    }

    public interface I微信4进程访问器
    {
        IReadOnlyList<I微信4进程> 获取运行中微信进程();
    }

    internal sealed class 系统微信4进程 : I微信4进程
    {
        private readonly Process 进程;
        internal 系统微信4进程(Process 进程) { this.进程 = 进程 ?? throw new ArgumentNullException(nameof(进程)); }
        public bool 已退出 => 进程.HasExited;
        public string 进程名 => 进程.ProcessName;
        public bool 请求关闭主窗口() => 进程.CloseMainWindow();
        /// <summary>
        /// A negative timeout becomes 0, not -1, which would wait forever. Fractions round up (1.2
        /// ms → 2 ms), and the value is capped at int.MaxValue.
        /// </summary>
        public bool 等待退出(TimeSpan 超时) => 进程.WaitForExit((int)Math.Min(int.MaxValue, Math.Ceiling(Math.Max(0, 超时.TotalMilliseconds))));
        public void Dispose() => 进程.Dispose();
    }

    public interface I微信4清理服务
    {
        event Action<微信4扫描结果> 扫描完成;
        event Action<微信4清理进度> 进度更新;
        event Action<微信4清理结果> 清理完成;
        微信4扫描结果 扫描(微信4清理级别 级别, Func<bool> 应停止);
        bool 尝试开始(微信4清理请求 请求);
        void 请求停止();
    }

    /// <summary>
    /// 发现微信 4 账号、按级别扫描候选、请微信退出后逐个删除候选；仅保留登录级别跳过运行中和最近登录的账号。
    /// </summary>
    public sealed class 微信4清理服务 : I微信4清理服务
    {
        private readonly 微信4目录环境 环境;
        private readonly 微信4进程协调器 进程协调器;
        /// <summary>
        /// 0 or 1, changed only through Interlocked, so at most one run is active.
        /// </summary>
        private int 正在运行;
        private volatile bool 停止请求;

        public event Action<微信4扫描结果> 扫描完成;
        public event Action<微信4清理进度> 进度更新;
        public event Action<微信4清理结果> 清理完成;

        public 微信4清理服务() : this(微信4目录环境.当前系统(), new 微信4进程协调器()) { }

        internal 微信4清理服务(微信4目录环境 环境, 微信4进程协调器 进程协调器)
        {
            this.环境 = 环境 ?? throw new ArgumentNullException(nameof(环境));
            this.进程协调器 = 进程协调器 ?? throw new ArgumentNullException(nameof(进程协调器));
        }

        public 微信4扫描结果 扫描(微信4清理级别 级别, Func<bool> 应停止)
        {
            var 账号 = 级别 == 微信4清理级别.仅保留登录
                ? 微信仅保留登录清理.发现扫描根(环境)
                : 微信4目录发现器.发现账号目录(微信4目录发现器.发现数据根目录(环境), 环境.安装目录);
            var 结果 = new 微信4扫描器().扫描(账号, 级别, 应停止);
            // Subscriber exceptions are swallowed so a handler cannot break the scan.
            try { 扫描完成?.Invoke(结果); } catch { }
            return 结果;
        }

        public bool 尝试开始(微信4清理请求 请求)
        {
            // A null request, or a run already in progress, returns false and changes no state.
            if (请求 is null || Interlocked.CompareExchange(ref 正在运行, 1, 0) != 0) return false;
            // Cleared before queuing so a stop from an earlier run does not end this one at once.
            停止请求 = false;
            ThreadPool.QueueUserWorkItem(_ => 执行(请求));
            return true;
        }

        public void 请求停止() => 停止请求 = true;

        private void 执行(微信4清理请求 请求)
        {
            var 结果 = new 微信4清理结果 { 停止原因 = 微信4清理停止原因.未开始 };
            var 失败 = new List<微信4清理失败>();
            try
            {
                发布(new 微信4清理进度 { 当前阶段 = "扫描微信数据", 正在运行 = true });
                var 扫描结果 = 扫描(请求.级别, () => 停止请求);
                结果.清理前占用字节数 = 扫描结果.清理前占用字节数;
                结果.预计释放字节数 = 扫描结果.预计释放字节数;
                // A stop during the scan ends the run before the processes are asked to quit.
                if (停止请求) { 结果.停止原因 = 微信4清理停止原因.用户停止; return; }
                发布(new 微信4清理进度 { 当前阶段 = "等待微信退出", 总候选文件数 = 扫描结果.候选.Count, 正在运行 = true });
                var 退出 = 进程协调器.尝试正常退出();
                if (退出.状态 != 微信4进程退出状态.已退出)
                {
                    结果.停止原因 = 微信4清理停止原因.微信未退出;
                    结果.错误 = "请先退出微信" + (退出.仍在运行进程.Count == 0 ? "" : "：" + string.Join("、", 退出.仍在运行进程));
                    return;
                }
                // 仅保留登录：运行中和最近登录账号的目录（无法确认时整个数据根）不删除。
                var 保护 = 请求.级别 == 微信4清理级别.仅保留登录
                    ? 微信活跃账号保护.发现保护目录(扫描结果.账号.Select(x => x.数据根目录))
                    : Array.Empty<string>();
                // Free space is measured only on the drive of the first account root; -1 means
                // unknown.
                long 可用前 = 读取可用字节(扫描结果);
                var 进度 = new 微信4清理进度 { 当前阶段 = "正在清理微信数据", 总候选文件数 = 扫描结果.候选.Count, 正在运行 = true };
                foreach (var 候选 in 扫描结果.候选)
                {
                    // Stop is checked between candidates, so the current deletion always finishes.
                    if (停止请求) { 结果.停止原因 = 微信4清理停止原因.用户停止; break; }
                    进度.当前处理路径 = 候选.路径;
                    var 原因 = 删除候选(候选, 保护);
                    if (原因 is null) { 结果.已删除文件数++; 结果.已删除逻辑字节数 += 候选.字节数; }
                    else { 进度.跳过文件数++; 结果.跳过字节数 += 候选.字节数; 失败.Add(new 微信4清理失败 { 路径 = 候选.路径, 原因 = 原因, 字节数 = 候选.字节数 }); }
                    进度.已处理文件数++; 进度.已删除逻辑字节数 = 结果.已删除逻辑字节数;
                    发布(进度);
                }
                // Only a run that was not stopped becomes 已完成; a stop inside the loop keeps 用户停止.
                if (结果.停止原因 == 微信4清理停止原因.未开始) 结果.停止原因 = 微信4清理停止原因.已完成;
                结果.清理后占用字节数 = Math.Max(0L, 结果.清理前占用字节数 - 结果.已删除逻辑字节数);
                long 可用后 = 读取可用字节(扫描结果);
                结果.实际空间变化可用 = 可用前 >= 0 && 可用后 >= 0;
                // The real figure is the growth in free space, clamped at 0, so other writes to
                // the drive during the run affect it.
                if (结果.实际空间变化可用) 结果.实际释放字节数 = Math.Max(0L, 可用后 - 可用前);
            }
            catch (Exception 异常)
            {
                结果.停止原因 = 微信4清理停止原因.异常;
                结果.错误 = 异常.Message;
            }
            finally
            {
                结果.失败项目 = 失败.ToArray();
                // Cleared before the final events so a 清理完成 handler can start a new run.
                Interlocked.Exchange(ref 正在运行, 0);
                发布(new 微信4清理进度 { 当前阶段 = "微信清理结束", 已删除逻辑字节数 = 结果.已删除逻辑字节数 });
                try { 清理完成?.Invoke(结果); } catch { }
            }
        }

        /// <summary>删除前复核候选仍在账号根下、路径链没有重解析点、不在保护目录内；返回 null 表示已删除。</summary>
        private static string 删除候选(微信4清理候选 候选, IReadOnlyList<string> 保护)
        {
            // Rechecked at deletion time because the tree may change between scan and delete.
            if (!磁盘清理路径安全.路径链没有重解析点(候选.账号根目录, 候选.路径)) return "路径已变化或包含重解析点";
            if (磁盘清理路径安全.路径位于受保护目录(候选.路径, 保护)) return "属于运行中或最近登录的账号";
            var 结果 = 默认磁盘清理后端.删除路径(候选.路径, false);
            return 结果.已删除 ? null : 结果.错误;
        }

        private static long 读取可用字节(微信4扫描结果 扫描结果)
        {
            try
            {
                var 根 = 扫描结果.账号.Select(x => Path.GetPathRoot(x.账号根目录)).FirstOrDefault();
                return 根 is null ? -1 : new DriveInfo(根).AvailableFreeSpace;
            }
            catch { return -1; }
        }

        private void 发布(微信4清理进度 进度)
        {
            try { 进度更新?.Invoke(进度); } catch { }
        }
    }

    /// <summary>出厂重置时清空一个微信数据根：删除其中全部内容，链接只删链接本身，不进入其目标。</summary>
    internal static class 出厂微信数据目录清理器
    {
        internal static bool 尝试清空(string 目录, out string 错误)
        {
            错误 = null;
            try
            {
                // Only the root is refused as a reparse point. Links inside it are removed without
                // being entered.
                if (磁盘清理路径安全.是重解析点(目录)) { 错误 = "微信数据目录是重解析点：" + 目录; return false; }
                清空(目录);
                return true;
            }
            catch (Exception 异常) when (异常 is IOException || 异常 is UnauthorizedAccessException || 异常 is System.Security.SecurityException)
            {
                错误 = "无法清空微信数据目录：" + 目录 + "；" + 异常.Message;
                return false;
            }
        }

        private static void 清空(string 目录)
        {
            foreach (var 项 in Directory.GetFileSystemEntries(目录))
            {
                var 属性 = File.GetAttributes(项);
                var 是目录 = (属性 & FileAttributes.Directory) != 0;
                // Deleting a link non-recursively removes the link itself and leaves its target's
                // contents alone.
                if ((属性 & FileAttributes.ReparsePoint) != 0) { if (是目录) Directory.Delete(项, false); else File.Delete(项); continue; }
                // ReadOnly is cleared first because deleting a read-only entry fails.
                if ((属性 & FileAttributes.ReadOnly) != 0) File.SetAttributes(项, 属性 & ~FileAttributes.ReadOnly);
                // Children are emptied first, since a non-recursive Directory.Delete fails on a
                // non-empty directory. The root itself is kept.
                if (是目录) { 清空(项); Directory.Delete(项, false); }
                else File.Delete(项);
            }
        }
    }
}
