/*
 * Asks running Weixin and WeChat processes to close their main windows, waits for them within one
 * shared time budget, then lists processes again to report which are still running. The
 * coordinator works only through I微信4进程访问器 and I微信4进程, so a different accessor can replace the
 * default one. The default accessor collects processes by name and removes duplicates by PID. A
 * failure to list processes yields 需要手动退出. Per-process read, close and wait errors are swallowed,
 * so one bad handle does not stop the others. Each listed process is disposed when its pass ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace windows.微信清理
{
    /// <summary>微信 4 目标进程的检测结果。</summary>
    public sealed class 微信4进程退出结果
    {
        public 微信4进程退出状态 状态 { get; set; }

        /// <summary>
        /// Distinct names, not PIDs, of processes still found at the final check. Empty when the
        /// outcome is unknown.
        /// </summary>
        public IReadOnlyList<string> 仍在运行进程 { get; set; } = Array.Empty<string>();
    }

    /// <summary>微信 4 进程边界。实现只处理 Weixin 和 WeChat 进程。</summary>
    public sealed class 微信4进程协调器
    {
        private readonly I微信4进程访问器 进程访问器;
        /// <summary>
        /// A total budget shared by every process in one call, not a limit per process.
        /// </summary>
        private readonly TimeSpan 最长等待时间;

        public 微信4进程协调器()
            : this(new 默认微信4进程访问器(), TimeSpan.FromSeconds(10))
        {
        }

        public 微信4进程协调器(I微信4进程访问器 进程访问器, TimeSpan 最长等待时间)
        {
            this.进程访问器 = 进程访问器 ?? throw new ArgumentNullException(nameof(进程访问器));
            // A negative value is clamped to zero, which turns each wait into an immediate check.
            this.最长等待时间 = 最长等待时间 < TimeSpan.Zero ? TimeSpan.Zero : 最长等待时间;
        }

        public 微信4进程退出结果 尝试正常退出()
        {
            IReadOnlyList<I微信4进程> 初始进程列表;
            try
            {
                // If the list is null or listing throws, the result is manual exit, and no close
                // request is sent.
                初始进程列表 = 进程访问器.获取运行中微信进程();
                if (初始进程列表 == null)
                {
                    return 需要手动退出结果();
                }
            }
            catch
            {
                return 需要手动退出结果();
            }

            var 开始时间 = DateTime.UtcNow;
            try
            {
                // 只对当前仍存在的目标进程请求正常关闭；关闭消息只是升级点，
                // 不代表文件已经可以删除。
                foreach (var 进程 in 初始进程列表)
                {
                    // Processes that have already exited get no close request.
                    if (!安全读取已退出(进程))
                    {
                        安全请求关闭(进程);
                    }
                }

                // 一次检测共享一个总等待预算，避免几十个微信进程让清理窗口
                // 等待过久。未退出的进程一律升级为手动退出提示。
                foreach (var 进程 in 初始进程列表)
                {
                    if (安全读取已退出(进程))
                    {
                        continue;
                    }

                    // Time left in the shared budget. For example, with 10 s, if the first process
                    // takes 7 s, the second gets 3 s and every later one gets 0.
                    var 剩余时间 = 最长等待时间 - (DateTime.UtcNow - 开始时间);
                    if (剩余时间 < TimeSpan.Zero)
                    {
                        剩余时间 = TimeSpan.Zero;
                    }
                    安全等待退出(进程, 剩余时间);
                }
            }
            finally
            {
                // Disposes the initial handles even if the loops above throw.
                foreach (var 进程 in 初始进程列表)
                {
                    try { 进程?.Dispose(); } catch { }
                }
            }

            IReadOnlyList<I微信4进程> 剩余进程列表 = null;
            try
            {
                // A fresh enumeration instead of the old handles, so processes that started during
                // the wait are also reported.
                剩余进程列表 = 进程访问器.获取运行中微信进程();
                if (剩余进程列表 == null)
                {
                    return 需要手动退出结果();
                }

                // Names are compared case-insensitively, so several processes with one name give a
                // single entry. An empty array means 已退出.
                var 未退出进程 = 剩余进程列表
                    .Where(进程 => !安全读取已退出(进程))
                    .Select(进程 => 进程.进程名)
                    .Where(名称 => !string.IsNullOrWhiteSpace(名称))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                return new 微信4进程退出结果
                {
                    状态 = 未退出进程.Length == 0
                        ? 微信4进程退出状态.已退出
                        : 微信4进程退出状态.需要手动退出,
                    仍在运行进程 = 未退出进程
                };
            }
            catch
            {
                return 需要手动退出结果();
            }
            finally
            {
                if (剩余进程列表 != null)
                {
                    foreach (var 进程 in 剩余进程列表)
                    {
                        try { 进程?.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 仍在运行进程 is empty here because the failure leaves the set of running processes unknown.
        /// </summary>
        private static 微信4进程退出结果 需要手动退出结果()
        {
            return new 微信4进程退出结果
            {
                状态 = 微信4进程退出状态.需要手动退出,
                仍在运行进程 = Array.Empty<string>()
            };
        }

        /// <summary>
        /// A read failure counts as still running, so the process still gets a close request and a
        /// wait.
        /// </summary>
        private static bool 安全读取已退出(I微信4进程 进程)
        {
            try
            {
                return 进程 != null && 进程.已退出;
            }
            catch
            {
                return false;
            }
        }

        private static void 安全请求关闭(I微信4进程 进程)
        {
            try { 进程?.请求关闭主窗口(); } catch { }
        }

        private static void 安全等待退出(I微信4进程 进程, TimeSpan 超时)
        {
            try { 进程?.等待退出(超时); } catch { }
        }
    }

    /// <summary>按进程名枚举微信进程的默认访问器。</summary>
    internal sealed class 默认微信4进程访问器 : I微信4进程访问器
    {
        private static readonly string[] 进程名 = { "Weixin", "WeChat" };

        public IReadOnlyList<I微信4进程> 获取运行中微信进程()
        {
            var 进程列表 = new List<I微信4进程>();
            // Removes duplicates by PID across both names. A repeated Process is disposed at once,
            // so only one wrapper owns each handle.
            var 已收集PID = new HashSet<int>();
            try
            {
                foreach (var 名称 in 进程名)
                {
                    var 原生进程列表 = Process.GetProcessesByName(名称);
                    foreach (var 原生进程 in 原生进程列表)
                    {
                        try
                        {
                            if (已收集PID.Add(原生进程.Id))
                            {
                                // 加入列表后由列表持有 Process 的所有权：
                                // 后续枚举抛出时会统一释放已收集的部分。
                                进程列表.Add(new 系统微信4进程(原生进程));
                            }
                            else
                            {
                                原生进程.Dispose();
                            }
                        }
                        catch
                        {
                            // Disposes the current Process, which the list does not hold yet,
                            // before rethrowing.
                            原生进程.Dispose();
                            throw;
                        }
                    }
                }
            }
            catch
            {
                // Releases every wrapper collected so far before rethrowing, so a failed call
                // keeps no handles open.
                安全释放已收集进程(进程列表);
                throw;
            }

            return 进程列表;
        }

        private static void 安全释放已收集进程(IEnumerable<I微信4进程> 进程列表)
        {
            foreach (var 进程 in 进程列表 ?? Array.Empty<I微信4进程>())
            {
                try { 进程?.Dispose(); } catch { }
            }
        }
    }
}
