using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace 数据库
{
    /// <summary>
    /// 异步保存的诊断日志：按顺序记下被告知的每件事（最近 1000 条）。
    /// </summary>
    internal static class 保存诊断
    {
        /// <summary>
        /// Oldest entries are dropped first, so the list holds at most 1000 lines. Lock on this
        /// list when reading it while entries are being written.
        /// </summary>
        internal static readonly List<string> 条目 = new List<string>();
        static bool 已启动;

        internal struct 任务范围
        {
            internal Guid 任务编号;
            internal long 序号;
        }

        static void 记(string 事件, params object[] 值)
        {
            // Array values are expanded one level as "[a,b]". Null values become empty text.
            var 行 = DateTime.Now.ToString("HH:mm:ss.fff") + " " + 事件 + " " + string.Join(" ", 值.Select(v => v is Array a ? "[" + string.Join(",", a.Cast<object>()) + "]" : Convert.ToString(v)));
            lock (条目)
            {
                条目.Add(行);
                // One removal is enough because each call adds exactly one line.
                if (条目.Count > 1000) 条目.RemoveAt(0);
            }
        }

        internal static void 确保已启动() { if (!已启动) { 已启动 = true; 记("启动"); } }
        internal static long 当前单调() { return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Only the first 64 items are named. A null item yields a null name.
        /// </summary>
        internal static string[] 复制类型名(object[] 项目) { return 项目.Take(64).Select(o => o?.GetType().Name).ToArray(); }
        /// <summary>
        /// The returned scope carries the same ids, so the matching "离开批次" line can be paired with
        /// this entry.
        /// </summary>
        internal static 任务范围 进入批次(Guid 任务编号, long 序号, bool 恢复, bool 仅添加) { 记("进入批次", 任务编号, 序号, 恢复, 仅添加); return new 任务范围 { 任务编号 = 任务编号, 序号 = 序号 }; }
        internal static void 恢复批次(任务范围 范围) { 记("离开批次", 范围.任务编号, 范围.序号); }
        internal static void 记录接收(params object[] 值) { 记("接收", 值); }
        internal static void 记录合并(params object[] 值) { 记("合并", 值); }
        internal static void 记录未确认保留(params object[] 值) { 记("未确认保留", 值); }
        internal static void 记录同对象阻断(params object[] 值) { 记("同对象阻断", 值); }
        internal static void 记录执行开始(params object[] 值) { 记("执行开始", 值); }
        internal static void 记录提交移除前(params object[] 值) { 记("提交移除前", 值); }
        internal static void 记录恢复结果(params object[] 值) { 记("恢复结果", 值); }
        internal static void 记录恢复调度(params object[] 值) { 记("恢复调度", 值); }
        internal static void 记录范围已恢复() { 记("范围已恢复"); }
        internal static void 记录等待开始(params object[] 值) { 记("等待开始", 值); }
        internal static void 记录等待结束(params object[] 值) { 记("等待结束", 值); }
        internal static void 记录等待失败(params object[] 值) { 记("等待失败", 值); }
        internal static void 记录写前状态就绪(params object[] 值) { 记("写前状态就绪", 值); }
        internal static void 记录写前门槛拒绝(params object[] 值) { 记("写前门槛拒绝", 值); }
        internal static void 记录业务写前(params object[] 值) { 记("业务写前", 值); }
        internal static void 记录写完待提交(params object[] 值) { 记("写完待提交", 值); }
        internal static void 记录事务已提交(params object[] 值) { 记("事务已提交", 值); }
        internal static void 记录失败(params object[] 值) { 记("失败", 值); }
        internal static void 记录默认结束开始() { 记("默认结束开始"); }
        internal static void 记录默认结束结束() { 记("默认结束结束"); }
        internal static void 记录默认结束失败() { 记("默认结束失败"); }
    }
}
