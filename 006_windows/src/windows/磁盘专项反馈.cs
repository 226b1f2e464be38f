/*
 * Reads and writes the outcome of a special disk cleanup as a small result.json record under each
 * root folder. The trigger class counts distinct locked, undeleted files and fires once when the
 * threshold is reached. The store scans every candidate root and validates each record and run
 * marker it finds. It keeps the newest check and falls back to 待复核 when any record is bad, an
 * ".updating" marker is left over, or a run marker cannot be matched to cached feedback from that
 * same run. Writers call 开始更新 before saving. 保存 or 完成迁移反馈 then deletes the marker, but only if it
 * holds the same RunId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace windows
{
    /// <summary>
    /// Each instance fires at most once. With a threshold of 1, the first qualifying file returns
    /// true and every later call returns false. Paths are compared case-insensitively, so the same
    /// file reported twice counts once.
    /// </summary>
    sealed class 磁盘清理占用触发器
    {
        internal const int 文件阈值 = 1;
        readonly HashSet<string> 不同文件 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool 已触发;
        internal bool 记录并尝试触发(磁盘清理候选文件 文件, 磁盘清理文件结果 结果)
        {
            // Directories, blank paths, missing results and files that were deleted are ignored.
            // Only files still present because they were in use count.
            if(已触发 || 文件 == null || 文件.是目录 || String.IsNullOrWhiteSpace(文件.路径) || 结果 == null || 结果.已删除) return false;
            if(结果.问题分类 != 磁盘清理文件问题.文件占用) return false;
            不同文件.Add(文件.路径);
            if(不同文件.Count < 文件阈值) return false;
            已触发 = true;
            return true;
        }
    }
    [DataContract]
    public sealed class 磁盘专项反馈
    {
        [DataMember] public 磁盘专项状态 状态 { get; set; }
        [DataMember] public DateTime 检查时间Utc { get; set; }
        [DataMember] public string 说明 { get; set; }
        [DataMember] public DateTime 最近清理时间Utc { get; set; }
        [DataMember] public string 最近清理摘要 { get; set; }
        [DataMember] public string RunId { get; set; }
        [DataMember] public bool 目标已完成 { get; set; }
        [DataMember] public bool 仅缓存待处理 { get; set; }
        /// <summary>
        /// This property has no DataMember, so it is never serialized. 读取 and 更新 set it fresh each
        /// time.
        /// </summary>
        public bool 记录不可用 { get; set; }
        /// <summary>
        /// An example result is "专项检查：正在检查（03-05 14:02:09）；说明", with the time shown in local time.
        /// A default check time leaves out the bracket.
        /// </summary>
        public string 状态文本 { get { return "专项检查：" + (状态 == 磁盘专项状态.尚未检查 ? "尚未检查" : 状态 == 磁盘专项状态.检查中 ? "正在检查" : 状态.ToString()) + (检查时间Utc == default(DateTime) ? "" : "（" + 检查时间Utc.ToLocalTime().ToString("MM-dd HH:mm:ss") + "）") + (String.IsNullOrEmpty(说明) ? "" : "；" + 说明) + (记录不可用 ? "；结果记录暂不可用" : ""); } }
        public string 最近清理文本 { get { return 最近清理时间Utc == default(DateTime) ? "" : "最近清理：" + 最近清理时间Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "；" + 最近清理摘要; } }
        public 磁盘专项反馈 克隆() { return (磁盘专项反馈)MemberwiseClone(); }
        /// <summary>
        /// The update works on a shallow copy, so the caller's instance is not changed. For 已清理,
        /// the clean time and summary are set equal to the check time and explanation, which is
        /// exactly what the 已清理 rule in 读取 requires.
        /// </summary>
        internal static 磁盘专项反馈 更新(磁盘专项反馈 原, 磁盘专项状态 状态, string 说明, DateTime 时间Utc) { var r = 原 == null ? new 磁盘专项反馈() : 原.克隆(); r.状态 = 状态; r.说明 = 说明; r.检查时间Utc = 时间Utc; r.记录不可用 = false; if(状态 == 磁盘专项状态.已清理) { r.最近清理时间Utc = 时间Utc; r.最近清理摘要 = 说明; } return r; }
    }
    static class 磁盘专项反馈存储
    {
        static string 路径(string 根) { return Path.Combine(根, "DiskSpecialCleanup", "result.json"); }
        internal static 磁盘专项反馈 读取(IEnumerable<string> 候选)
        {
            var r = new 磁盘专项反馈();
            DateTime 最近清理时间Utc = default(DateTime);
            string 最近清理摘要 = null;
            bool 损坏或待复核 = false, 记录不可用 = false;
            bool 发现标记 = false;
            bool 标记记录损坏 = false;
            磁盘清理运行记录 同轮记录 = null;
            string 同轮反馈根 = null;
            string 同轮记录根 = null;
            // Any failure inside one root is caught for that root alone. The root is then marked
            // unavailable, and the scan goes on with the other roots.
            foreach(var 根 in 候选)
            {
                try
                {
                    var 文件 = 路径(根);
                    磁盘清理维护存储.检查路径(文件);
                    var 标记 = 磁盘清理维护存储.标记路径(根);
                    磁盘清理维护存储.检查路径(标记);
                    if(File.Exists(标记))
                    {
                        发现标记 = true;
                        磁盘清理运行记录 当前记录;
                        Guid id;
                        // A marker needs a RunId in the 32-hex-digit "N" Guid form. Markers in
                        // different roots must agree on it. The first valid marker and its root
                        // are kept for the trust check.
                        try { 当前记录 = 磁盘清理维护存储.读取<磁盘清理运行记录>(标记); if(当前记录 == null || String.IsNullOrEmpty(当前记录.RunId) || !Guid.TryParseExact(当前记录.RunId, "N", out id)) 标记记录损坏 = true; else if(同轮记录 != null && !String.Equals(同轮记录.RunId, 当前记录.RunId, StringComparison.Ordinal)) 标记记录损坏 = true; else { 同轮记录 = 当前记录; 同轮记录根 = 根; } }
                        catch { 标记记录损坏 = true; }
                    }
                    var 更新标记 = 文件 + ".updating";
                    磁盘清理维护存储.检查路径(更新标记);
                    // A leftover ".updating" file means a write began and was never confirmed, so
                    // the result needs review even if result.json reads fine.
                    if(File.Exists(更新标记)) { 损坏或待复核 = true; 记录不可用 = true; }
                    if(!File.Exists(文件)) continue;
                    if(new FileInfo(文件).Length > 8192) throw new InvalidDataException("专项反馈超过上限");
                    var 当前 = 磁盘清理维护存储.读取<磁盘专项反馈>(文件);
                    Guid 校验编号;
                    // Rejects in-progress states, check times before 2020 or more than 5 minutes
                    // ahead, clean times after the check, and texts over 1024 characters. It also
                    // rejects cache-pending records that lack the completed 已清理 state and the
                    // "更新缓存待处理" wording.
                    if(当前 == null || !Enum.IsDefined(typeof(磁盘专项状态), 当前.状态) || 当前.状态 == 磁盘专项状态.尚未检查 || 当前.状态 == 磁盘专项状态.检查中 ||
                        当前.检查时间Utc < new DateTime(2020, 1, 1) || 当前.检查时间Utc > DateTime.UtcNow.AddMinutes(5) || 当前.最近清理时间Utc > 当前.检查时间Utc ||
                        (当前.状态 == 磁盘专项状态.已清理 && (当前.最近清理时间Utc != 当前.检查时间Utc || 当前.最近清理摘要 != 当前.说明)) ||
                        (当前.说明 ?? "").Length > 1024 || (当前.最近清理摘要 ?? "").Length > 1024 ||
                        (当前.最近清理时间Utc != default(DateTime) && (当前.最近清理时间Utc < new DateTime(2020,1,1) || String.IsNullOrWhiteSpace(当前.最近清理摘要))) ||
                        (!String.IsNullOrEmpty(当前.RunId) && !Guid.TryParseExact(当前.RunId, "N", out 校验编号)) ||
                        (当前.仅缓存待处理 && (!当前.目标已完成 || 当前.状态 != 磁盘专项状态.已清理 || (当前.说明 ?? "").IndexOf("更新缓存待处理", StringComparison.Ordinal) < 0))) throw new InvalidDataException("专项反馈记录无效");
                    // The newest check wins, and the empty starting record makes the first valid
                    // file win. The latest clean is tracked separately. If root A was checked at
                    // 10:00 after a clean at 09:00, and root B was checked and cleaned at 09:30,
                    // the result is A's record carrying B's 09:30 clean.
                    if(当前.检查时间Utc > r.检查时间Utc) { r = 当前; 同轮反馈根 = 根; }
                    if(当前.最近清理时间Utc > 最近清理时间Utc) { 最近清理时间Utc = 当前.最近清理时间Utc; 最近清理摘要 = 当前.最近清理摘要; }
                }
                catch { 损坏或待复核 = true; 记录不可用 = true; }
            }
            r.最近清理时间Utc = 最近清理时间Utc;
            r.最近清理摘要 = 最近清理摘要;
            r.记录不可用 = 记录不可用;
            if(发现标记)
            {
                bool 缓存反馈可信 = 同一轮缓存可信(r, 同轮记录, 同轮反馈根, 同轮记录根, 标记记录损坏, 记录不可用, 损坏或待复核);
                if(!缓存反馈可信) 损坏或待复核 = true;
            }
            if(损坏或待复核) { r.状态 = 磁盘专项状态.待复核; r.说明 = "存在未完成项目或结果记录不可用，需核对"; }
            return r;
        }
        /// <summary>
        /// A run marker is accepted only when the newest feedback comes from that same run and the
        /// same root. That feedback must be 已清理, completed and cache-pending. The marker's Root,
        /// Report path (root\SynapticsCleanup\RunId\state.json) and volume identity must also match
        /// the root. Any exception counts as untrusted.
        /// </summary>
        static bool 同一轮缓存可信(磁盘专项反馈 反馈, 磁盘清理运行记录 未完成, string 反馈根, string 标记根, bool 标记损坏, bool 记录不可用, bool 待复核)
        {
            if(标记损坏 || 记录不可用 || 待复核 || null == 反馈 || 未完成 == null) return false;
            if(反馈.状态 != 磁盘专项状态.已清理 || !反馈.目标已完成 || !反馈.仅缓存待处理) return false;
            if(!String.Equals(反馈.RunId, 未完成.RunId, StringComparison.Ordinal)) return false;
            if((反馈.说明 ?? "").IndexOf("更新缓存待处理", StringComparison.Ordinal) < 0) return false;
            if(String.IsNullOrEmpty(反馈根) || !String.Equals(反馈根, 标记根, StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                var 预期记录 = Path.Combine(反馈根, "SynapticsCleanup", 未完成.RunId, "state.json");
                return String.Equals(未完成.Root, 反馈根, StringComparison.OrdinalIgnoreCase) && String.Equals(未完成.Report, 预期记录, StringComparison.OrdinalIgnoreCase) && String.Equals(未完成.RootVolume, 磁盘清理维护存储.卷身份(反馈根), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        /// <summary>
        /// The marker is cleared only after a successful save. If the save or the clear fails, the
        /// same object is returned flagged 记录不可用.
        /// </summary>
        internal static 磁盘专项反馈 保存(string 根, 磁盘专项反馈 反馈, string RunId = null)
        {
            try { 磁盘清理维护存储.保存(路径(根), 反馈, typeof(磁盘专项反馈)); 清除更新标记(根, RunId); }
            catch { 反馈.记录不可用 = true; }
            return 反馈;
        }
        internal static void 开始更新(string 根, string RunId)
        {
            try
            {
                var 标记 = 路径(根) + ".updating";
                磁盘清理维护存储.检查路径(标记);
                Guid id;
                if(!Guid.TryParseExact(RunId, "N", out id)) throw new InvalidDataException("反馈轮次无效");
                var 内容 = Encoding.ASCII.GetBytes(RunId);
                // WriteThrough and Flush(true) push the marker to disk before the caller goes on.
                // Errors are swallowed, so a failed call leaves no marker.
                using(var 流 = new FileStream(标记, FileMode.Create, FileAccess.Write, FileShare.Read, 32, FileOptions.WriteThrough)) { 流.Write(内容, 0, 内容.Length); 流.Flush(true); }
            }
            catch { }
        }
        internal static void 清除更新标记(string 根, string RunId)
        {
            var 标记 = 路径(根) + ".updating";
            磁盘清理维护存储.检查路径(标记);
            if(!File.Exists(标记)) return;
            Guid id;
            // An "N" Guid is 32 ASCII characters, so the length and text checks together match
            // only this run's marker. A marker from another run throws and stays in place.
            if(!(Guid.TryParseExact(RunId, "N", out id) && new FileInfo(标记).Length == 32 && File.ReadAllText(标记, Encoding.ASCII) == RunId)) throw new InvalidDataException("反馈更新标记不属于当前轮次");
            File.Delete(标记);
        }
        internal static void 完成迁移反馈(IEnumerable<string> 来源, string RunId, 磁盘专项反馈 反馈)
        {
            // Each source is cleared on its own. One failure flags the feedback without stopping
            // the others.
            if(反馈.记录不可用) return;
            foreach(var 记录 in 来源) try { 清除更新标记(记录, RunId); } catch { 反馈.记录不可用 = true; }
        }
    }
    public sealed class 磁盘专项清理结果
    {
        public long 已检查文件数 { get; set; }
        public long 已删除文件数 { get; set; }
        public long 已删除逻辑字节数 { get; set; }
        public string 摘要 { get; set; }
        public string 反馈摘要 { get; set; }
        public string 需复核原因 { get; set; }
        public 磁盘专项状态 状态 { get; set; }
        public 磁盘专项反馈 反馈 { get; set; }
        public bool 本轮计数有效 { get; set; }
        public long 本轮删除文件数 { get; set; }
        public long 累计删除文件数 { get; set; }
        public long 本轮逻辑字节 { get; set; }
        public long 累计逻辑字节 { get; set; }
        public bool 目标已完成 { get; set; }
        public bool 缓存待处理 { get; set; }
        public string 缓存步骤 { get; set; }
        public string 失败详情 { get; set; }
        public string 失败指纹 { get; set; }
        public string 后续说明 { get; set; }
    }
}
