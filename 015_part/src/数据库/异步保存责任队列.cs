using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace 数据库
{
#if DUPLICATE
    public enum 异步保存阶段 { 等待, 执行中, 已提交, 未确认, 已被业务覆盖, 母盘清理已放弃 }
#endif

    public sealed class 异步保存回执
    {
        internal 异步保存责任队列 所属队列;
        internal object[] 数据;
        internal bool[] 已覆盖位置;
        internal int 覆盖项目数;
        internal bool 仅添加;
        internal 异步保存阶段 当前阶段;
        internal Exception 原始异常;
        internal int 提交行数;
        internal 异步保存回执 根失败;
        internal long 诊断入队刻度;
        public Guid 任务编号 { get; internal set; }
        public long 序号 { get; internal set; }
        public int 项目数 { get; internal set; }
        public int 已覆盖项目数 { get { lock(所属队列.同步锁) return 覆盖项目数; } }
        public 异步保存阶段 阶段 { get { lock(所属队列.同步锁) return 当前阶段; } }
        public Exception 异常 { get { lock(所属队列.同步锁) return 原始异常; } }
        /// <summary>
        /// A copy is returned so callers cannot change the array the worker saves from.
        /// </summary>
        public object[] 取得未确认对象()
        { lock(所属队列.同步锁) return 数据 == null ? new object[0] : (object[])数据.Clone(); }
        public int 等待完成(TimeSpan 最长等待时间) { return 所属队列.等待(this, 最长等待时间); }
        public string 取得报告摘要()
        { lock(所属队列.同步锁)
        {
            var 根 = 原始异常 == null ? null : 原始异常.GetBaseException();
            var 原因 = 根 == null ? "未取得异常详情" : 根.GetType().FullName + ": " + 根.Message;
            // The reason text is capped at 700 characters to keep the summary bounded.
            if (原因.Length > 700) 原因 = 原因.Substring(0, 700);
            return "异步保存未确认；任务=" + 任务编号 + "；序号=" + 序号 + "；项目数=" + 项目数 + "；" + 原因;
        } }
    }

    public sealed class 异步保存未完成异常 : Exception
    {
        public 异步保存回执[] 未决回执 { get; private set; }
        internal 异步保存未完成异常(string 原因, 异步保存回执[] 回执, Exception 原始异常 = null) : base(原因, 原始异常) { 未决回执 = 回执; }
    }

    internal sealed class 已回滚保存异常 : Exception
    {
        internal readonly Func<object[], int> 恢复;
        internal 已回滚保存异常(Exception 原因, Func<object[], int> 恢复) : base("保存事务已回滚，等待有界恢复", 原因) { this.恢复 = 恢复; }
    }

    internal sealed class 异步保存责任队列
    {
        private readonly Func<object[], bool, int> 保存;
        private readonly Action<异步保存回执> 报告失败;
        private readonly Queue<异步保存回执> 待执行 = new Queue<异步保存回执>();
        private readonly List<异步保存回执> 未决 = new List<异步保存回执>();
        internal readonly object 同步锁 = new object();
        internal object 提交同步锁 { private get; set; } = new object();
        private System.Threading.Thread 工作线程;
        private long 最后接收序号;
        private bool 已停止接收;

        internal 异步保存责任队列(Func<object[], bool, int> 保存, Action<异步保存回执> 报告失败)
        { this.保存 = 保存; this.报告失败 = 报告失败; }

        internal void 覆盖已接收项目(Predicate<object> 匹配)
        {
            if (匹配 == null) throw new ArgumentNullException("匹配");
            lock(提交同步锁) lock(同步锁)
            {
                var 可恢复 = new List<异步保存回执>();
                foreach(var 回执 in 未决)
                {
                    var 已覆盖 = false;
                    for (var i = 0; i < 回执.数据.Length; i++)
                    { if (回执.已覆盖位置 != null && 回执.已覆盖位置[i]) continue; if (!匹配(回执.数据[i])) continue; if (回执.已覆盖位置 == null) 回执.已覆盖位置 = new bool[回执.数据.Length]; 回执.已覆盖位置[i] = true; 回执.覆盖项目数++; 已覆盖 = true; }
                    // Only unconfirmed receipts that were blocked by another failure are
                    // rescheduled. With the matching items marked as overwritten, they may no
                    // longer collide with the failed batch.
                    if (已覆盖 && 回执.当前阶段 == 异步保存阶段.未确认 && 回执.根失败 != null) 可恢复.Add(回执);
                }
                安排执行(可恢复.ToArray());
            }
        }
        /// <summary>
        /// With no overwrite marks, the original array is returned. Otherwise a new array holds
        /// only the unmarked positions; for example, 5 items with 2 marked gives 3.
        /// </summary>
        private static object[] 仍需保存的项目(异步保存回执 回执)
        { return 回执.已覆盖位置 == null ? 回执.数据 : 回执.数据.Where((项, 位置) => !回执.已覆盖位置[位置]).ToArray(); }

        internal 异步保存回执 接收(IEnumerable<object> 数据, bool 仅添加, bool 合并待执行单项)
        {
            try { 保存诊断.确保已启动(); } catch(Exception) { }
            if (数据 == null) throw new ArgumentNullException("数据");
            var 项目 = 数据.ToArray(); if (项目.Any(a => a == null)) throw new ArgumentException("待保存数据不能包含空项目", "数据");
            异步保存回执 回执;
            lock (同步锁)
            {
                if (已停止接收) throw new InvalidOperationException("数据库已停止接收异步保存，本次请求未接收");
                if (合并待执行单项 && 项目.Length == 1)
                {
                    // A single item already present in a waiting batch with the same 仅添加 flag is
                    // merged into it. The caller gets that batch's receipt, and no new 序号 is used.
                    var 同一批 = 待执行.FirstOrDefault(a => a.仅添加 == 仅添加 && 仍需保存的项目(a).Contains(项目[0]));
                    if (同一批 != null) { try { 保存诊断.记录合并(同一批, 项目, 未决.Count); } catch(Exception) { } return 同一批; }
                }
                回执 = new 异步保存回执 { 所属队列 = this, 任务编号 = Guid.NewGuid(), 序号 = ++最后接收序号, 项目数 = 项目.Length, 数据 = 项目, 仅添加 = 仅添加, 当前阶段 = 项目.Length == 0 ? 异步保存阶段.已提交 : 异步保存阶段.等待 };
                // An empty batch counts as committed at once. It is never queued and never starts
                // the worker.
                if (项目.Length == 0) { 回执.数据 = null; try { 保存诊断.记录接收(回执, 未决.Count, new string[0], 0); } catch(Exception) { } return 回执; }
                try { 回执.诊断入队刻度 = 保存诊断.当前单调(); } catch(Exception) { }
                未决.Add(回执); 待执行.Enqueue(回执);
                try { 保存诊断.记录接收(回执, 未决.Count, 保存诊断.复制类型名(项目), 项目.Length > 64 ? 项目.Length - 64 : 0); } catch(Exception) { }
                if (工作线程 == null)
                {
                    工作线程 = new Thread(执行) { Name = "数据库异步保存" };
                    // If the thread cannot start, the receipt is removed from 待执行 but kept in 未决
                    // as unconfirmed. Later waits then see it as a failure rather than losing it.
                    try { 工作线程.Start(); }
                    catch(Exception 启动异常) { 工作线程 = null; 待执行.Dequeue(); 回执.当前阶段 = 异步保存阶段.未确认; 回执.原始异常 = 启动异常; try { 保存诊断.记录未确认保留(回执, 未决.Count); } catch(Exception) { } Monitor.PulseAll(同步锁); throw new 异步保存未完成异常("保存任务已登记，但工作线程未启动", new[] { 回执 }, 启动异常); }
                }
            }
            return 回执;
        }

        private void 执行()
        {
            while (true)
            {
                异步保存回执 回执;
                lock (同步锁)
                {
                    // The worker clears 工作线程 under the lock before exiting. The next 接收 or 安排执行
                    // therefore starts a fresh thread, and the pulse releases 母盘清理并等待.
                    if (待执行.Count == 0) { 工作线程 = null; Monitor.PulseAll(同步锁); return; }
                    回执 = 待执行.Dequeue(); 回执.当前阶段 = 异步保存阶段.执行中;
                }
                Exception 失败;
                // The lock order is 提交同步锁 first, then 同步锁, matching 覆盖已接收项目. Reversing either side
                // could deadlock the two paths.
                lock (提交同步锁) { if (!尝试执行回执(回执, out 失败)) { continue; } }
                if (失败 != null && 回执.根失败 == null && 报告失败 != null) { try { 报告失败(回执); } catch(Exception) { } }
            }
        }

        private bool 尝试执行回执(异步保存回执 回执, out Exception 失败)
        {
            失败 = null; var 影响 = 0;
            try
            {
                object[] 项目;
                lock (同步锁)
                {
                    项目 = 仍需保存的项目(回执);
                    if (未决.Any(a => a.序号 < 回执.序号 && a.当前阶段 == 异步保存阶段.等待 && 仍需保存的项目(a).Any(旧 => 项目.Any(新 => 旧 == 新))))
                    { 回执.当前阶段 = 异步保存阶段.等待; 待执行.Enqueue(回执); var 排序 = 待执行.OrderBy(a => a.序号).ToArray(); 待执行.Clear(); foreach (var r in 排序) 待执行.Enqueue(r); return false; }
                    // If an earlier receipt for the same object is unconfirmed, this batch is not
                    // executed. 根失败 records the first failure in the chain. Line 133 reports only
                    // receipts whose 根失败 is null, so a chain of blocked batches produces one
                    // report, from its root.
                    var 失败链 = 查找对象未决失败(回执, 项目); 回执.根失败 = 失败链.FirstOrDefault(); if (失败链.Length != 0) { try { 保存诊断.记录同对象阻断(回执, 失败链[0], 未决.Count); } catch(Exception) { } throw new 异步保存未完成异常("先前同对象保存未确认，本批未执行", 失败链, 失败链[0].原始异常); }
                    try { 保存诊断.记录执行开始(回执, 未决.Count); } catch(Exception) { }
                }
                if (项目.Length != 0) 影响 = 保存选取项目(回执, 项目);
            }
            catch (Exception 异常) { 失败 = 异常; }
            lock (同步锁)
            {
                // On success the receipt leaves 未决 and drops its data. If any item was
                // overwritten, the stage is 已被业务覆盖 rather than 已提交.
                if (失败 == null) { if (回执.覆盖项目数 == 0) { try { 保存诊断.记录提交移除前(回执, 影响, 未决.Count); } catch(Exception) { } } 回执.当前阶段 = 回执.覆盖项目数 == 0 ? 异步保存阶段.已提交 : 异步保存阶段.已被业务覆盖; 回执.提交行数 = 影响; 回执.数据 = null; 回执.已覆盖位置 = null; 回执.原始异常 = null; 回执.根失败 = null; 未决.Remove(回执); }
                else { 回执.当前阶段 = 异步保存阶段.未确认; 回执.原始异常 = 失败; try { 保存诊断.记录未确认保留(回执, 未决.Count); } catch(Exception) { } }
                Monitor.PulseAll(同步锁);
            }
            return true;
        }

        private int 保存选取项目(异步保存回执 回执, object[] 项目)
        {
            var 回滚 = 回执.原始异常 as 已回滚保存异常; var 恢复 = 回滚 != null; var 范围 = false; 保存诊断.任务范围 诊断范围 = default(保存诊断.任务范围);
            try
            { try { 诊断范围 = 保存诊断.进入批次(回执.任务编号, 回执.序号, 恢复, 回执.仅添加); 范围 = true; } catch(Exception) { }
                // A batch that failed with 已回滚保存异常 is retried through that exception's 恢复 delegate
                // instead of the normal 保存.
                var 影响 = 恢复 ? 回滚.恢复(项目) : 保存(项目, 回执.仅添加);
                if (恢复) { try { 保存诊断.记录恢复结果(回执.任务编号, 回执.序号, true, 影响); } catch(Exception) { } }
                return 影响;
            }
            catch { if (恢复) { try { 保存诊断.记录恢复结果(回执.任务编号, 回执.序号, false, 0); } catch(Exception) { } } throw; }
            finally { if (范围) { try { 保存诊断.恢复批次(诊断范围); } catch(Exception) { } } try { 保存诊断.记录范围已恢复(); } catch(Exception) { } }
        }

        /// <summary>
        /// This is a snapshot taken under the lock. Later stage changes are not reflected in the
        /// array.
        /// </summary>
        internal 异步保存回执[] 取得未决() { lock (同步锁) return 未决.ToArray(); }

        private 异步保存回执[] 查找对象未决失败(异步保存回执 当前, object[] 当前项目)
        {
            var 源 = 未决.FirstOrDefault(a => a.序号 < 当前.序号 && a.当前阶段 == 异步保存阶段.未确认 && a.数据 != null && 仍需保存的项目(a).Any(原对象 => 当前项目.Any(新对象 => 原对象 == 新对象)));
            return 源 == null ? new 异步保存回执[0] : new[] { 源.根失败 ?? 源 };
        }

        /// <summary>
        /// This throws if any pending receipt is unconfirmed, so false means only that work is
        /// still outstanding.
        /// </summary>
        internal bool 已完成 { get { lock (同步锁) { 抛出失败(未决.ToArray()); return 未决.Count == 0; } } }

        internal void 等待当前完成(TimeSpan 最长等待时间, bool 停止接收, bool 恢复已回滚失败 = false)
        {
            try { 保存诊断.确保已启动(); } catch(Exception) { }
            检查等待时间(最长等待时间); var 计时 = Stopwatch.StartNew();
            lock (同步锁)
            {
                检查自等待();
                if (停止接收) 已停止接收 = true;
                // Only receipts accepted up to this point are waited on. Batches arriving later do
                // not extend the wait.
                var 截止序号 = 最后接收序号;
                // Rolled-back failures, and batches blocked behind them, are queued again once per
                // call, in 序号 order.
                if (恢复已回滚失败) 安排一次恢复();
                try { 保存诊断.记录等待开始(未决.Count, 停止接收, 恢复已回滚失败); } catch(Exception) { }
                while (true)
                {
                    var 当前 = 未决.Where(a => a.序号 <= 截止序号).ToArray();
                    if (!当前.Any(a => a.当前阶段 == 异步保存阶段.等待 || a.当前阶段 == 异步保存阶段.执行中))
                    { if (当前.Any(a => a.当前阶段 == 异步保存阶段.未确认)) { try { 保存诊断.记录等待失败(当前.Length, "unconfirmed"); } catch(Exception) { } } else { try { 保存诊断.记录等待结束(未决.Count); } catch(Exception) { } } 抛出失败(当前); return; }
                    等待剩余(最长等待时间, 计时, 当前);
                }
            }
        }

        private void 安排一次恢复()
        { 安排执行(未决.Where(a => a.当前阶段 == 异步保存阶段.未确认 && (a.原始异常 is 已回滚保存异常 || a.根失败 != null && a.根失败.原始异常 is 已回滚保存异常)).OrderBy(a => a.序号).ToArray()); }

        private void 安排执行(异步保存回执[] 可恢复)
        {
            if (可恢复.Length == 0) return;
            foreach (var 回执 in 可恢复) { 回执.当前阶段 = 异步保存阶段.等待; try { 回执.诊断入队刻度 = 保存诊断.当前单调(); } catch (Exception) { } 待执行.Enqueue(回执); try { 保存诊断.记录恢复调度(回执); } catch (Exception) { } }
            // If the recovery thread fails to start, the whole queue is cleared. The rescheduled
            // receipts return to unconfirmed before the exception propagates.
            var 排序 = 待执行.OrderBy(a => a.序号).ToArray(); 待执行.Clear(); foreach (var 回执 in 排序) 待执行.Enqueue(回执); if (工作线程 != null) return; 工作线程 = new Thread(执行) { Name = "数据库异步保存恢复" }; try { 工作线程.Start(); } catch { 工作线程 = null; 待执行.Clear(); foreach (var 回执 in 可恢复) { 回执.当前阶段 = 异步保存阶段.未确认; try { 保存诊断.记录恢复结果(回执.任务编号, 回执.序号, false, 0); } catch(Exception) { } } throw; }
        }

        internal int 等待(异步保存回执 回执, TimeSpan 最长等待时间)
        {
            try { 保存诊断.确保已启动(); } catch(Exception) { }
            检查等待时间(最长等待时间); var 计时 = Stopwatch.StartNew();
            lock(同步锁)
            {
                检查自等待();
                try { 保存诊断.记录等待开始(未决.Count, false, false); } catch(Exception) { }
                while (回执.当前阶段 == 异步保存阶段.等待 || 回执.当前阶段 == 异步保存阶段.执行中) 等待剩余(最长等待时间, 计时, new[] { 回执 });
                if (回执.当前阶段 == 异步保存阶段.已被业务覆盖) throw new 异步保存未完成异常("本批包含已由业务操作覆盖的项目，其余项目已提交", new[] { 回执 });
                if (回执.当前阶段 != 异步保存阶段.已提交) { try { 保存诊断.记录等待失败(1, "unconfirmed"); } catch(Exception) { } throw new 异步保存未完成异常("该批保存未确认提交，软件未自动重新执行", new[] { 回执 }, 回执.原始异常); }
                try { 保存诊断.记录等待结束(未决.Count); } catch(Exception) { }
                return 回执.提交行数;
            }
        }

        internal void 母盘清理并等待(TimeSpan 最长等待时间)
        {
            检查等待时间(最长等待时间); var 计时 = Stopwatch.StartNew();
            lock(同步锁)
            {
                检查自等待(); 已停止接收 = true;
                // A receipt that is currently executing is left in 未决. The loop below waits for
                // the worker to finish it and exit.
                foreach (var 回执 in 未决.Where(a => a.当前阶段 != 异步保存阶段.执行中).ToArray()) { 回执.当前阶段 = 异步保存阶段.母盘清理已放弃; 回执.数据 = null; 未决.Remove(回执); }
                待执行.Clear();
                while (工作线程 != null) 等待剩余(最长等待时间, 计时, 未决.ToArray());
            }
        }
        /// <summary>
        /// Waiting from the worker thread itself would block forever, because only that thread can
        /// finish the work.
        /// </summary>
        private void 检查自等待() { if (ReferenceEquals(工作线程, Thread.CurrentThread)) throw new InvalidOperationException("保存回调不能等待本保存线程结束，调用方应在回调返回后等待"); }
        /// <summary>
        /// The limit must fit the int milliseconds accepted by Monitor.Wait. Negative values are
        /// rejected.
        /// </summary>
        private static void 检查等待时间(TimeSpan 最长等待时间) { if (最长等待时间 < TimeSpan.Zero || 最长等待时间.TotalMilliseconds > int.MaxValue) throw new ArgumentOutOfRangeException("最长等待时间"); }
        private void 等待剩余(TimeSpan 最长等待时间, Stopwatch 计时, 异步保存回执[] 回执)
        {
            var 剩余 = 最长等待时间 - 计时.Elapsed;
            // A timeout does not cancel anything. The receipts remain queued and owned by the
            // queue.
            if (剩余 <= TimeSpan.Zero) { try { 保存诊断.记录等待失败(回执 == null ? 0 : 回执.Length, "timeout"); } catch(Exception) { } throw new 异步保存未完成异常("等待保存超时，原任务仍由队列负责，不能当作已失败并重新提交", 回执); }
            // Rounding up with a floor of 1 avoids a zero-length spin. For example, 0.3 ms
            // remaining waits 1 ms.
            Monitor.Wait(同步锁, Math.Max(1, (int)Math.Ceiling(剩余.TotalMilliseconds)));
        }
        private static void 抛出失败(异步保存回执[] 回执)
        { var 失败 = 回执.Where(a => a.当前阶段 == 异步保存阶段.未确认).ToArray(); if (失败.Length != 0) throw new 异步保存未完成异常("存在尚未确认保存的批次，不能视为保存完成", 失败, 失败[0].原始异常); }
    }
}
