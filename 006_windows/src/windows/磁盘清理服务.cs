/*
 * Runs system-drive cleanup jobs one at a time on the thread pool, schedules automatic checks at 3
 * a.m. local time, and forwards events from a separately held 微信4清理服务. A caller builds a 磁盘清理任务
 * with 创建系统清理任务 and passes it to 尝试开始, which claims the 正在运行 slot and queues 执行. 执行 runs these
 * stages in order: resume earlier 专项 work, optional partition expansion, manual installer and
 * component cleanup, paged target deletion, then Windows fallback cleanup. Every path ends through
 * 完成, and each state change goes through 发布, which keeps a clone in 最新 and merges 专项反馈 before
 * raising events with clones. Timers call 提交自动检查, which checks the flags again on a worker thread
 * before requesting an automatic run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using windows.微信清理;

namespace windows;

/// <summary>
/// 可在同一软件实例内重建的系统盘磁盘清理、调度、取消和进度状态。
/// </summary>
public sealed class 磁盘清理服务 : IDisposable {
    /// <summary>
    /// Guards the scheduling flags, both timers, 取消源, 当前系统清理任务, 最新, 最近专项反馈 and 无账本恢复次数; event
    /// handlers are always invoked after it is released.
    /// </summary>
    private readonly object 同步锁 = new();
    /// <summary>
    /// Guards only 当前微信清理任务, so forwarding WeChat-service events never waits on 同步锁.
    /// </summary>
    private readonly object 微信任务同步锁 = new();
    private readonly I磁盘清理后端 后端;
    /// <summary>
    /// ExecutionAndPublication runs the factory at most once, so the forwarding handlers are
    /// subscribed once; a factory exception is cached and rethrown by later Value reads.
    /// </summary>
    private readonly Lazy<I微信4清理服务> 微信清理服务;
    /// <summary>
    /// Deadline window for non-automatic requests; the constructor clamps negatives to zero, and a
    /// zero budget makes such runs reach their deadline at once.
    /// </summary>
    private readonly TimeSpan 时间预算;
    /// <summary>
    /// A source that is already cancelled is replaced in 尝试开始, so a stop requested while idle does
    /// not abort the next run.
    /// </summary>
    private CancellationTokenSource 取消源 = new();
    private Timer? 调度器;
    /// <summary>
    /// One-shot timer made by 安排专项恢复 that later submits an automatic check to resume unfinished 专项
    /// work.
    /// </summary>
    private Timer? 专项恢复计时器;
    /// <summary>
    /// Indexes the fallback retry delays {1, 5, 30} minutes in 安排专项恢复; once it reaches 3, no
    /// fallback delay is chosen.
    /// </summary>
    private int 无账本恢复次数;
    /// <summary>
    /// Local date of the last 3 a.m. submission, so 到点检查 submits at most once per calendar day even
    /// if the timer fires again.
    /// </summary>
    private DateTime? 上次计划检查日期;
    private bool 已启动调度, 已释放, 自动清理启用字段 = true;
    private 磁盘清理进度? 最新;
    /// <summary>
    /// 0 means idle and 1 means a run owns the slot; 尝试开始 claims it with CompareExchange and 执行's
    /// finally block resets it.
    /// </summary>
    private int 正在运行;
    private 磁盘清理任务? 当前系统清理任务;
    private 微信清理任务? 当前微信清理任务;
    private 磁盘专项反馈? 最近专项反馈;
    /// <summary>
    /// Created on first access through the nested holder's static initializer.
    /// </summary>
    public static 磁盘清理服务 默认实例 => 默认实例持有器.实例;
    public event Action<磁盘清理进度>? 进度更新;
    public event Action<磁盘空间信息>? 自动清理需要选择;
    /// <summary>
    /// Disabling stops both timers and cancels only a run whose request is automatic. Enabling
    /// re-arms only if 启动 has run; the immediate check and re-arm happen after the lock is
    /// released.
    /// </summary>
    public bool 自动清理已启用 {
        get { lock (同步锁) return !已释放 && 自动清理启用字段; }
        set {
            bool 需重排;
            lock (同步锁) {
                if (已释放 || 自动清理启用字段 == value) return;
                自动清理启用字段 = value;
                需重排 = value && 已启动调度;
                if (!value) {
                    调度器?.Change(Timeout.Infinite, Timeout.Infinite);
                    专项恢复计时器?.Change(Timeout.Infinite, Timeout.Infinite);
                    if (当前系统清理任务?.请求.模式 == 磁盘清理模式.自动) 取消源.Cancel();
                }
            }
            if (需重排) {
                提交自动检查("用户启用自动清理");
                安排下一次检查();
            }
        }
    }
    public event Action<磁盘清理任务, 磁盘清理进度>? 系统清理任务进度更新;
    public event Action<微信4扫描结果>? 微信扫描完成;
    public event Action<微信4清理进度>? 微信清理进度更新;
    public event Action<微信4清理结果>? 微信清理完成;
    public event Action<微信清理任务, 微信4清理进度>? 微信任务进度更新;
    public event Action<微信清理任务, 微信4清理结果>? 微信任务完成;
    /// <summary>
    /// Returns a clone, so callers cannot change the snapshot that 发布 stored.
    /// </summary>
    public 磁盘清理进度? 最新进度 { get { lock (同步锁) return 最新?.克隆(); } }
    public bool 支持专项反馈读取 => 后端 is I磁盘专项反馈后端;
    /// <summary>
    /// The base is whichever copy has the later 检查时间Utc, and a later cached 最近清理时间Utc overrides it.
    /// Example: cache checked 10:00 and cleaned 09:00, backend checked 11:00 and cleaned 08:00, so
    /// the result is the backend copy with 09:00 and the cache summary. A backend 待复核 always wins,
    /// and a throwing backend yields 待复核 with 记录不可用.
    /// </summary>
    public 磁盘专项反馈 读取专项反馈() {
        if (后端 is I磁盘专项反馈后端 专项后端) {
            try {
                var 反馈 = 专项后端.读取专项反馈() ?? new 磁盘专项反馈();
                lock (同步锁) {
                    var 缓存 = 最近专项反馈;
                    if (缓存 is null) return 反馈;
                    var 合成 = (缓存.检查时间Utc > 反馈.检查时间Utc ? 缓存 : 反馈).克隆();
                    if (缓存.最近清理时间Utc > 合成.最近清理时间Utc) {
                        合成.最近清理时间Utc = 缓存.最近清理时间Utc;
                        合成.最近清理摘要 = 缓存.最近清理摘要;
                    }
                    if (反馈.状态 == 磁盘专项状态.待复核) {
                        合成.状态 = 磁盘专项状态.待复核;
                        合成.说明 = 反馈.说明;
                        合成.记录不可用 |= 反馈.记录不可用;
                    }
                    return 合成;
                }
            }
            catch { return new 磁盘专项反馈 { 状态=磁盘专项状态.待复核, 记录不可用=true }; }
        }
        lock (同步锁) return 最近专项反馈?.克隆() ?? new 磁盘专项反馈();
    }
    /// <summary>
    /// Feedback stored by the backend takes precedence; otherwise the status is derived from the
    /// progress's current feedback with the current UTC time.
    /// </summary>
    private void 更新专项反馈(磁盘清理进度 进度, 磁盘专项状态 状态,
        string? 说明, 磁盘专项反馈? 已存反馈 = null) {
        进度.专项反馈 = 已存反馈?.克隆() ??
            磁盘专项反馈.更新(进度.专项反馈, 状态, 说明, DateTime.UtcNow);
    }

    /// <summary>
    /// Default wiring uses the default backend, a new 微信4清理服务 and a two-minute budget; every public
    /// constructor chains into the internal one.
    /// </summary>
    public 磁盘清理服务() : this(new 默认磁盘清理后端(), () => new 微信4清理服务(),
        TimeSpan.FromMinutes(2)) { }
    public 磁盘清理服务(I磁盘清理后端 后端) : this(后端, () => new 微信4清理服务(), TimeSpan.FromMinutes(2)) { }
    public 磁盘清理服务(I磁盘清理后端 后端, TimeSpan 时间预算) : this(后端, () => new 微信4清理服务(), 时间预算) { }
    public 磁盘清理服务(I磁盘清理后端 后端, I微信4清理服务 微信清理服务, TimeSpan 时间预算)
        : this(后端, () => 微信清理服务, 时间预算) { }
    internal 磁盘清理服务(I磁盘清理后端 后端, Func<I微信4清理服务> 微信清理服务工厂,
        TimeSpan 时间预算) {
        this.后端 = 后端 ?? throw new ArgumentNullException(nameof(后端));
        if (微信清理服务工厂 is null) throw new ArgumentNullException(nameof(微信清理服务工厂));
        this.时间预算 = 时间预算 < TimeSpan.Zero ? TimeSpan.Zero : 时间预算;
        // The WeChat service is built only on first use (scan, start, or Dispose after creation);
        // a null factory result throws and leaves the service unusable.
        微信清理服务 = new Lazy<I微信4清理服务>(() => {
            var 服务 = 微信清理服务工厂();
            if (服务 is null) throw new InvalidOperationException("微信清理服务初始化失败");
            服务.扫描完成 += 转发微信扫描结果;
            服务.进度更新 += 转发微信清理进度;
            服务.清理完成 += 转发微信清理结果;
            return 服务;
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public 磁盘空间信息 读取系统盘空间() => 后端.读取系统盘空间();
    /// <summary>
    /// Forces creation of the WeChat service; a null stop predicate becomes one that never stops.
    /// </summary>
    public 微信4扫描结果 扫描微信(微信4清理级别 级别, Func<bool>? 应停止 = null)
        => 微信清理服务.Value.扫描(级别, 应停止 ?? (() => false));

    public 微信清理任务 创建微信清理任务(微信4清理请求 请求) {
        if (请求 is null) throw new ArgumentNullException(nameof(请求));
        return new 微信清理任务(this, 请求);
    }

    public bool 尝试开始微信清理(微信4清理请求 请求)
        => 请求 is not null && 尝试开始微信清理(创建微信清理任务(请求));

    /// <summary>
    /// The task is made current before 尝试开始 so events raised during start are attributed to it; the
    /// previous task is restored if start fails. Returns false for a task of another service or if
    /// the service cannot be created.
    /// </summary>
    public bool 尝试开始微信清理(微信清理任务 任务) {
        if (任务 is null || !ReferenceEquals(任务.所属服务, this)) return false;
        I微信4清理服务 微信服务;
        try { 微信服务 = 微信清理服务.Value; }
        catch (Exception) { return false; }
        lock (微信任务同步锁) {
            var 旧任务 = 当前微信清理任务;
            当前微信清理任务 = 任务;
            var 启动成功 = 微信服务.尝试开始(任务.请求);
            if (!启动成功) 当前微信清理任务 = 旧任务;
            return 启动成功;
        }
    }

    /// <summary>
    /// Does nothing unless the service already exists, so stopping never creates it.
    /// </summary>
    public void 请求停止微信清理() {
        if (微信清理服务.IsValueCreated) 微信清理服务.Value.请求停止();
    }

    /// <summary>
    /// Stops only when the given task is the current one, so a stale task handle cannot stop a
    /// newer job.
    /// </summary>
    public void 请求停止微信清理(微信清理任务 任务) {
        if (任务 is null) return;
        lock (微信任务同步锁) {
            if (ReferenceEquals(当前微信清理任务, 任务) && 微信清理服务.IsValueCreated)
                微信清理服务.Value.请求停止();
        }
    }

    /// <summary>
    /// Subscriber exceptions are swallowed so they never propagate back into the WeChat service's
    /// raising code.
    /// </summary>
    private void 转发微信扫描结果(微信4扫描结果 结果) { try { 微信扫描完成?.Invoke(结果); } catch { } }
    /// <summary>
    /// The current task is read under the lock and the events run outside it; the task-specific
    /// event is raised before the general one.
    /// </summary>
    private void 转发微信清理进度(微信4清理进度 进度) {
        微信清理任务? 当前任务;
        lock (微信任务同步锁) 当前任务 = 当前微信清理任务;
        try { if (当前任务 is not null) 微信任务进度更新?.Invoke(当前任务, 进度); } catch { }
        try { 微信清理进度更新?.Invoke(进度); } catch { }
    }
    /// <summary>
    /// Completion detaches the task, so progress arriving afterwards is not attributed to it.
    /// </summary>
    private void 转发微信清理结果(微信4清理结果 结果) {
        微信清理任务? 完成任务;
        lock (微信任务同步锁) {
            完成任务 = 当前微信清理任务;
            if (完成任务 is not null) 当前微信清理任务 = null;
        }
        try { if (完成任务 is not null) 微信任务完成?.Invoke(完成任务, 结果); } catch { }
        try { 微信清理完成?.Invoke(结果); } catch { }
    }

    /// <summary>
    /// Idempotent and refused after Dispose; the timer is created disarmed and armed by 安排下一次检查
    /// after the immediate startup check.
    /// </summary>
    public void 启动() {
        lock (同步锁) {
            if (已释放 || 已启动调度) return;
            已启动调度 = true;
            调度器 = new Timer(_ => 到点检查(), null, Timeout.Infinite, Timeout.Infinite);
            try { SystemEvents.TimeChanged += 系统时间已变化; } catch { }
        }
        提交自动检查("软件启动");
        安排下一次检查();
    }

    private void 提交自动检查(string? 触发原因) {
        // This is an early exit only. The worker checks the same flags again under the lock,
        // because they may change before it runs. It starts the run outside the lock, so progress
        // listeners do not run while the lock is held; 尝试开始 checks the flags again.
        if (!自动清理已启用) return;
        // Exceptions are swallowed because an unhandled exception on a thread-pool thread
        // terminates the process.
        ThreadPool.QueueUserWorkItem(_ => {
            try {
                lock (同步锁) {
                    if (已释放 || !已启动调度 || !自动清理启用字段) return;
                }
                尝试开始(磁盘清理请求.自动请求(触发原因));
            } catch { }
        });
    }

    /// <summary>
    /// 已启动调度 is cleared first, so the setter below does not re-arm; the setter still cancels a
    /// running automatic job. Monitor is re-entrant, so taking the lock again inside the setter is
    /// allowed.
    /// </summary>
    public void 停止自动调度() {
        lock (同步锁) {
            if (已释放) return;
            已启动调度 = false;
            自动清理已启用 = false;
            调度器?.Dispose();
            调度器 = null;
            专项恢复计时器?.Dispose();
            专项恢复计时器 = null;
            try { SystemEvents.TimeChanged -= 系统时间已变化; } catch { }
        }
    }

    /// <summary>
    /// Submits only when the local time is at or past 3:00 today and today's date is not yet
    /// recorded, then always re-arms. Example: the first firing at 03:00:00.2 on day D records D,
    /// and any later firing that day only re-arms.
    /// </summary>
    private void 到点检查(string? 触发原因 = "每日凌晨3点") {
        var 现在 = DateTime.Now;
        var 应提交 = false;
        lock (同步锁) {
            if (!已释放 && 已启动调度 && 自动清理启用字段 && 现在 >= 现在.Date.AddHours(3) &&
                上次计划检查日期 != 现在.Date) {
                上次计划检查日期 = 现在.Date;
                应提交 = true;
            }
        }
        if (应提交) { try { 提交自动检查(触发原因); } catch { } }
        安排下一次检查();
    }

    /// <summary>
    /// After a clock change to a time past today's 3:00, checks immediately (deduplicated by date);
    /// otherwise only re-arms for the new clock.
    /// </summary>
    private void 系统时间已变化(object? sender, EventArgs e) {
        var 现在 = DateTime.Now;
        lock (同步锁) { if (已释放 || !已启动调度) return; }
        if (现在 >= 现在.Date.AddHours(3))
            到点检查("系统时间变化后补检查");
        else
            安排下一次检查();
    }

    /// <summary>
    /// The wait is raised to at least one second, so a computed time that is now or already past
    /// cannot fire the timer back-to-back.
    /// </summary>
    private void 安排下一次检查() {
        lock (同步锁) {
            if (已释放 || !已启动调度 || !自动清理启用字段 || 调度器 is null) return;
            var 等待时间 = 磁盘清理策略.计算下一次三点(DateTime.Now) - DateTime.Now;
            if (等待时间 < TimeSpan.FromSeconds(1)) 等待时间 = TimeSpan.FromSeconds(1);
            调度器.Change(等待时间, Timeout.InfiniteTimeSpan);
        }
    }

    public bool 尝试开始(磁盘清理请求 请求) => 请求 is not null && 尝试开始(创建系统清理任务(请求));
    /// <summary>
    /// Copies the request, so later caller edits do not affect the task; null installer entries are
    /// dropped and duplicates removed.
    /// </summary>
    public 磁盘清理任务 创建系统清理任务(磁盘清理请求 请求) {
        if (请求 is null) throw new ArgumentNullException(nameof(请求));
        请求 = new 磁盘清理请求 {
            模式 = 请求.模式,
            目标释放字节 = 请求.目标释放字节,
            排除微信数据 = 请求.排除微信数据,
            跳过Windows组件清理 = 请求.跳过Windows组件清理,
            手动清理Windows组件 = 请求.手动清理Windows组件,
            手动安装包 = 请求.手动安装包?.Where(包
                => 包 is not null).Distinct().ToArray(),
            触发原因 = 请求.触发原因
        };
        return new 磁盘清理任务(this, 请求);
    }

    /// <summary>预览手动清理才会执行的安装包候选；服务不支持时返回空数组，不扫描其他磁盘目标。</summary>
    public IReadOnlyList<磁盘清理安装包候选> 预览手动安装包() {
        // Only the default backend discovers installers, using the system-drive root and the
        // common application data folder.
        return 后端 is 默认磁盘清理后端
            ? 磁盘清理安装包.发现(后端.读取系统盘空间().根目录,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DateTime.UtcNow)
            : Array.Empty<磁盘清理安装包候选>();
    }

    public bool 支持手动预览 => 后端 is 默认磁盘清理后端 || 后端 is I手动Windows组件清理后端;

    public string? 读取组件清理暂缓原因()
        => (后端 as I手动Windows组件清理后端)?.读取组件清理暂缓原因();

    /// <summary>
    /// Checks run cheapest first: a 按释放量 request needs an executable target, then disposal and the
    /// automatic-enabled flag, then the single-run slot. The 准备中 progress is published
    /// synchronously before 执行 is queued, so callers see it when this returns true.
    /// </summary>
    public bool 尝试开始(磁盘清理任务 任务) {
        if (任务 is null || !ReferenceEquals(任务.所属服务, this)) return false;
        var 请求 = 任务.请求;
        if (请求.模式 == 磁盘清理模式.按释放量 && !磁盘清理策略.手动请求可执行(请求.模式, 请求.目标释放字节))
            return false;
        lock (同步锁) { if (已释放 || (请求.模式 == 磁盘清理模式.自动 && !自动清理启用字段)) return false; }
        if (Interlocked.CompareExchange(ref 正在运行, 1, 0) != 0) return false;
        lock (同步锁) {
            if (取消源.IsCancellationRequested) { 取消源.Dispose(); 取消源 = new CancellationTokenSource(); }
            当前系统清理任务 = 任务;
        }
        var 进度 = new 磁盘清理进度 { 模式 = 请求.模式, 触发原因 = 请求.触发原因,
            当前阶段 = "准备中", 正在运行 = true, 停止原因 = 磁盘清理停止原因.未开始 };
        发布(任务, 进度);
        ThreadPool.QueueUserWorkItem(_ => 执行(任务));
        return true;
    }

    /// <summary>
    /// Cancels whichever run is active; after Dispose the disposed source is ignored.
    /// </summary>
    public void 请求停止() {
        try { 取消源.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Cancels only when the task is current, under the lock so the source cannot be replaced in
    /// between.
    /// </summary>
    public void 请求停止(磁盘清理任务 任务) {
        if (任务 is null) return;
        lock (同步锁) {
            if (!ReferenceEquals(当前系统清理任务, 任务)) return;
            try { 取消源.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Starts from a clone of the last published progress when one exists. Automatic requests use
    /// 磁盘清理策略.自动清理窗口期 as their window; others use 时间预算.
    /// </summary>
    private void 执行(磁盘清理任务 任务) {
        var 请求 = 任务.请求;
        var 结果 = 最新进度 ?? new 磁盘清理进度 { 模式 = 请求.模式 };
        try {
            // The token is taken once under the lock because 尝试开始 may swap 取消源.
            CancellationToken 取消令牌; lock (同步锁) 取消令牌 = 取消源.Token;
            if (请求.模式 == 磁盘清理模式.自动 && !自动清理已启用) {
                完成(任务, 结果, 磁盘清理停止原因.自动清理已关闭); return;
            }
            var 窗口长度 = 请求.模式 == 磁盘清理模式.自动 ? 磁盘清理策略.自动清理窗口期 : 时间预算;
            var 截止时间Utc = DateTime.UtcNow.Add(窗口长度);
            结果.专项反馈 = 读取专项反馈();
            var 起始空间 = 后端.读取系统盘空间();
            结果.系统盘根目录 = 起始空间.根目录; 结果.总字节 = 起始空间.总字节; 结果.空间已读取 = true;
            结果.开始可用字节 = 起始空间.可用字节; 结果.当前可用字节 = 起始空间.可用字节;
            var 已尝试上次专项 = false;
            // Clears the static per-run snapshot before any 专项 call in this run.
            磁盘专项清理运行器.本轮入口依赖快照 = null;
            // Cache retries are reset for all manual requests and for automatic ones triggered by
            // startup or the daily timer.
            if (后端 is 默认磁盘清理后端 && 应核验服务依赖(请求)) {
                try { 磁盘专项清理运行器.按入口重置缓存重试(
                    磁盘清理维护存储.候选根(), null); } catch { }
            }
            // If the check with true reports pending work, a non-automatic run resumes it now, and
            // an automatic one only if the check with false also reports it. Otherwise the run is
            // flagged 专项待恢复, so the finally block schedules a resume.
            if (后端 is I磁盘专项恢复后端 专项续接后端 && 后端 is I磁盘专项清理后端 专项续接清理后端
                && !取消令牌.IsCancellationRequested) {
                try {
                    if (专项续接后端.有未完成专项(true)) {
                        已尝试上次专项 = true;
                        if (请求.模式 != 磁盘清理模式.自动 || 专项续接后端.有未完成专项(false)) {
                            // False means the 专项 step was cancelled and already completed the task
                            // as user-stopped.
                            if (!执行占用专项(任务, 结果, 专项续接清理后端, null, 截止时间Utc, 取消令牌))
                                return;
                        }
                        else {
                            结果.正在续接专项 = true;
                            结果.专项待恢复 = true;
                            // When the target is done and only the cache is pending, the stored
                            // feedback and its explanation are kept instead of switching to 待复核.
                            if (结果.专项反馈 is { 目标已完成: true, 仅缓存待处理: true,
                                状态: 磁盘专项状态.已清理 })
                            {
                                结果.当前阶段 = "目标已处理，更新缓存待处理";
                                结果.专项清理说明 = 结果.专项反馈.说明; 结果.专项未完成原因 = 结果.专项反馈.说明;
                            }
                            else {
                                结果.当前阶段 = "继续处理上次未完成项目";
                                结果.专项清理说明 = "上次专项尚未完成，等待既定恢复时间或用户重新启动";
                                更新专项反馈(结果, 磁盘专项状态.待复核, 结果.专项清理说明);
                            }
                            结果.专项后续说明 = 结果.专项清理说明;
                        }
                    }
                }
                catch (Exception 专项续接异常) {
                    结果.专项待恢复 = true; 更新专项反馈(结果, 磁盘专项状态.待复核,
                        "上次专项结果尚待核对"); 记录清理错误(结果, 专项续接异常);
                }
            }
            // An automatic run ends here when the policy says free space needs no cleanup.
            if (请求.模式 == 磁盘清理模式.自动 && !磁盘清理策略.自动请求应触发(起始空间.可用字节)) {
                完成(任务, 结果, 磁盘清理停止原因.空间正常); return;
            }
            // After expansion, space is read again and 开始可用字节 is reset, so freed bytes exclude
            // space added by expansion; before and after figures are appended to 扩容说明.
            if (请求.模式 == 磁盘清理模式.自动 &&
                磁盘清理策略.应检查自动扩容(起始空间.总字节) &&
                后端 is I磁盘清理扩容后端 扩容后端) {
                结果.当前阶段 = "检查系统盘扩容"; 发布(任务, 结果);
                if (取消令牌.IsCancellationRequested || !自动清理已启用) {
                    完成(任务, 结果, 磁盘清理停止原因.用户停止); return;
                }
                string 扩容说明;
                try {
                    var 扩容结果 = 扩容后端.检查并扩展系统分区(起始空间.根目录, 取消令牌);
                    扩容说明 = 扩容结果 is not { 成功: true }
                        ? "检查或扩容未完成"
                        : 扩容结果.已扩展 ? "已扩容" : "没有可直接扩容的空间";
                } catch (Exception 扩容异常) {
                    // Only the exception type and its HResult in hex go into the message.
                    扩容说明 = $"检查或扩容失败，类型={扩容异常.GetType().Name}，错误码=0x{扩容异常.HResult:X8}";
                }
                var 扩容前总字节 = 起始空间.总字节; var 扩容前可用字节 = 起始空间.可用字节;
                结果.扩容说明 = 扩容说明;
                起始空间 = 后端.读取系统盘空间(); 结果.总字节 = 起始空间.总字节;
                结果.当前可用字节 = 起始空间.可用字节; 结果.开始可用字节 = 起始空间.可用字节;
                结果.扩容说明 += $"；扩容前总字节={扩容前总字节}；扩容后总字节={起始空间.总字节}" +
                    $"；扩容前可用字节={扩容前可用字节}；扩容后可用字节={起始空间.可用字节}";
                if (取消令牌.IsCancellationRequested || !自动清理已启用) {
                    完成(任务, 结果, 磁盘清理停止原因.用户停止); return;
                }
                if (!磁盘清理策略.自动请求应触发(起始空间.可用字节)) {
                    完成(任务, 结果, 磁盘清理停止原因.空间正常); return;
                }
            }
            // The run is completed before the event is raised, so listeners see a finished run;
            // the event is skipped if automation was disabled or cancelled meanwhile.
            if (请求.模式 == 磁盘清理模式.自动 &&
                磁盘清理策略.自动清理需要用户选择(起始空间.总字节)) {
                完成(任务, 结果, 磁盘清理停止原因.等待用户选择);
                if (自动清理已启用 && !取消令牌.IsCancellationRequested) {
                    try { 自动清理需要选择?.Invoke(起始空间); } catch { }
                }
                return;
            }
            // Only 最大清理 ignores file age; the occupancy trigger lives for this run only.
            var 占用触发器 = new 磁盘清理占用触发器();
            bool 忽略年龄 = 请求.模式 == 磁盘清理模式.最大清理; var 占用专项后端 = 后端 as I磁盘专项清理后端;
            if (请求.模式 != 磁盘清理模式.自动) {
                // Manual installers count as checked files and stop at cancellation or the
                // deadline.
                foreach (var 安装包 in 请求.手动安装包 ?? Array.Empty<磁盘清理安装包候选>()) {
                    if (取消令牌.IsCancellationRequested || DateTime.UtcNow >= 截止时间Utc) break;
                    结果.当前阶段 = "清理" + 安装包.名称; 结果.当前处理路径 = 安装包.路径;
                    发布(任务, 结果); 结果.已检查文件数++;
                    统计删除结果(结果, 磁盘清理安装包.删除(安装包), false);
                    更新空间(结果); 发布(任务, 结果);
                }
                结果.当前处理路径 = null;
                if (请求.手动清理Windows组件 && !请求.跳过Windows组件清理
                    && !取消令牌.IsCancellationRequested && DateTime.UtcNow < 截止时间Utc)
                {
                    结果.当前阶段 = "运行 Windows 组件清理";
                    发布(任务, 结果);
                    // Time spent in component cleanup is added to the deadline, so its ten-minute
                    // allowance does not use up the budget. Example: a 2-minute budget and a
                    // 6-minute component run move the deadline 6 minutes later.
                    var 组件计时 = Stopwatch.StartNew();
                    try {
                        // A pause reason wins over running the cleanup; a backend without the
                        // interface yields the fixed message.
                        结果.Windows组件清理说明 = 读取组件清理暂缓原因()
                            ?? (后端 as I手动Windows组件清理后端)
                                ?.运行手动Windows组件清理(TimeSpan.FromMinutes(10), 取消令牌)
                            ?? "此环境无法运行 Windows 组件清理";
                    } catch (Exception 组件异常) {
                        结果.Windows组件清理说明 = "Windows 组件清理失败";
                        记录清理错误(结果, 组件异常);
                    }
                    截止时间Utc += 组件计时.Elapsed;
                    更新空间(结果); 发布(任务, 结果);
                }
            }
            // 最大清理 empties the recycle bin before scanning targets, within the deadline.
            if (请求.模式 == 磁盘清理模式.最大清理 && DateTime.UtcNow < 截止时间Utc &&
                后端 is I磁盘清理系统兜底 清空后端) {
                清空后端.清空回收站(起始空间.根目录); 更新空间(结果);
            }
            结果.当前阶段 = "扫描清理目标"; 发布(任务, 结果);
            // Discovery is skipped entirely if the run should already stop.
            var 目标列表 = 应停止(请求, 结果, 截止时间Utc)
                ? (IReadOnlyList<磁盘清理目标>)Array.Empty<磁盘清理目标>()
                : 发现清理目标(忽略年龄, () => 应停止(请求, 结果, 截止时间Utc));
            // WeChat data is dropped for automatic runs or when excluded; automatic runs then add
            // back only login-preserving residues that carry a pre-delete check.
            if (请求.排除微信数据 || 请求.模式 == 磁盘清理模式.自动)
                目标列表 = 目标列表.Where(目标 => 目标 is null || !目标.是微信数据).ToList();
            if (请求.模式 == 磁盘清理模式.自动 && !请求.排除微信数据 &&
                !应停止(请求, 结果, 截止时间Utc) &&
                后端 is I磁盘清理微信登录保留后端 微信保留后端) {
                var 微信残余 = 微信保留后端.发现仅保留登录的微信目标(起始空间.根目录)
                    ?? Array.Empty<磁盘清理目标>();
                目标列表 = 目标列表.Concat(微信残余.Where(x => x is not null && x.是微信数据
                    && x.仅保留微信登录 && x.删除前允许清理 is not null)).ToList();
            }
            foreach (var 目标 in 目标列表) {
                if (应停止(请求, 结果, 截止时间Utc)) break; 结果.当前处理路径 = null;
                结果.当前阶段 = 目标 is null ? "跳过无效目标" : "清理" + 目标.名称; 发布(任务, 结果);
                var 可取消后端 = 后端 as I磁盘清理可取消枚举后端;
                var 分页后端 = 后端 as I磁盘清理分页枚举后端;
                var 进度后端 = 后端 as I磁盘清理扫描进度后端;
                // Paths seen for this target, compared case-insensitively; paged backends receive
                // the set, and it detects pages that bring nothing new.
                var 已处理路径 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Targets that delete empty directories use pages of 1000, all others 200.
                var 分页大小 = 目标 is { 删除空目录: true } ? 1000 : 200;
                var 本轮曾返回满页 = false;
                bool 继续本目标;
                do {
                    if (应停止(请求, 结果, 截止时间Utc)) break;
                    var 上次浏览进度Utc = DateTime.MinValue;
                    // Browsing progress is throttled to at most one publish per 100 ms.
                    Action<string>? 报告浏览进度 = 路径 => {
                        var 现在Utc = DateTime.UtcNow;
                        if (现在Utc - 上次浏览进度Utc < TimeSpan.FromMilliseconds(100)) return;
                        上次浏览进度Utc = 现在Utc;
                        结果.当前阶段 = "正在浏览" + (目标 is null ? "清理目标" : 目标.名称);
                        结果.当前处理路径 = 路径;
                        发布(任务, 结果);
                    };
                    // Backend capability picks the enumeration in order: progress-reporting,
                    // paged, cancellable, then the plain call.
                    var 候选文件 = 进度后端 is not null
                        ? 进度后端.枚举可删除文件(目标, 忽略年龄, DateTime.UtcNow, 分页大小,
                            () => 应停止(请求, 结果, 截止时间Utc), 已处理路径, 报告浏览进度)
                        : 分页后端 is not null
                        ? 分页后端.枚举可删除文件(目标, 忽略年龄, DateTime.UtcNow, 分页大小,
                            () => 应停止(请求, 结果, 截止时间Utc), 已处理路径)
                        : 可取消后端 is null
                        ? 后端.枚举可删除文件(目标, 忽略年龄, DateTime.UtcNow)
                        : 可取消后端.枚举可删除文件(目标, 忽略年龄, DateTime.UtcNow,
                            分页大小, () => 应停止(请求, 结果, 截止时间Utc));
                    候选文件 ??= Array.Empty<磁盘清理候选文件>();
                    // A full page is taken as a sign that more candidates may remain.
                    本轮曾返回满页 = 候选文件.Count >= 分页大小;
                    var 本轮完成数 = 结果.已删除文件数 + 结果.已删除目录数;
                    var 本轮新增路径数 = 0;
                    foreach (var 候选 in 候选文件) {
                        if (应停止(请求, 结果, 截止时间Utc)) break;
                        if (候选 is null || string.IsNullOrWhiteSpace(候选.路径)) continue;
                        结果.当前阶段 = 目标 is null ? "正在清理" : "正在清理" + 目标.名称;
                        结果.当前处理路径 = 候选.路径;
                        发布(任务, 结果);
                        if (已处理路径.Add(候选.路径)) 本轮新增路径数++;
                        if (候选.是目录) 结果.已检查目录数++; else 结果.已检查文件数++;
                        var 删除结果 = 后端.删除文件(目标, 候选);
                        统计删除结果(结果, 删除结果, 候选.是目录);
                        // The occupancy 专项 runs only for targets without a history filename
                        // filter, when the trigger fires, and if no earlier 专项 was attempted this
                        // run; passing 错误码 marks it as occupancy-triggered.
                        if (目标?.历史文件名筛选 is null &&
                            占用专项后端 is not null && 占用触发器.记录并尝试触发(候选, 删除结果) &&
                            !已尝试上次专项 && !应停止(请求, 结果, 截止时间Utc)) {
                            if (!执行占用专项(任务, 结果, 占用专项后端, 删除结果.错误码, 截止时间Utc, 取消令牌))
                                return;
                        }
                        更新空间(结果); 发布(任务, 结果);
                    }
                    // Without a paged backend, a page that deleted nothing ends the loop, and so
                    // does any page with no new paths. Example: 200 locked files give 0 deletions,
                    // so the same page is not fetched forever.
                    if (分页后端 is null && 结果.已删除文件数 + 结果.已删除目录数 == 本轮完成数)
                        本轮曾返回满页 = false;
                    if (本轮新增路径数 == 0) 本轮曾返回满页 = false;
                    继续本目标 = 本轮曾返回满页 && !应停止(请求, 结果, 截止时间Utc);
                } while (继续本目标);
            }
            // Fallback runs for 最大清理, for automatic runs below 10737418240 bytes (10 GiB), and for
            // 按释放量 short of its target, all within deadline and not cancelled.
            if ((请求.模式 == 磁盘清理模式.最大清理 ||
                (请求.模式 == 磁盘清理模式.自动 && 结果.当前可用字节 < 10737418240L) ||
                (请求.模式 == 磁盘清理模式.按释放量 && !磁盘清理策略.已达到定量目标(结果.开始可用字节, 结果.当前可用字节, 请求.目标释放字节))) &&
                后端 is I磁盘清理系统兜底 兜底 && DateTime.UtcNow < 截止时间Utc &&
                !取消令牌.IsCancellationRequested && (请求.模式 != 磁盘清理模式.自动 || 自动清理已启用)) {
                结果.当前阶段 = "运行 Windows 磁盘清理"; 发布(任务, 结果);
                try { 兜底.运行Windows磁盘清理(起始空间.根目录, 截止时间Utc - DateTime.UtcNow); }
                catch (Exception 组件异常) { 记录清理错误(结果, 组件异常); }
                更新空间(结果);
                // Component cleanup is started only below 1073741824 bytes (1 GiB) free, and only
                // when the request neither skipped it nor ran it manually.
                if (!请求.跳过Windows组件清理 && !请求.手动清理Windows组件 && 结果.当前可用字节 < 1073741824L &&
                    !取消令牌.IsCancellationRequested && (请求.模式 != 磁盘清理模式.自动 || 自动清理已启用) &&
                    DateTime.UtcNow < 截止时间Utc) {
                    结果.当前阶段 = "启动 Windows 组件清理"; 发布(任务, 结果);
                    try { 兜底.启动Windows组件清理(); }
                    catch (Exception 组件异常) { 记录清理错误(结果, 组件异常); }
                }
            }
            更新空间(结果);
            // Stop reasons are chosen in priority order: deadline, cancellation, automatic
            // threshold, quantity target, otherwise candidates exhausted.
            if (DateTime.UtcNow >= 截止时间Utc) 完成(任务, 结果, 磁盘清理停止原因.时间预算);
            else if (取消令牌.IsCancellationRequested) 完成(任务, 结果, 磁盘清理停止原因.用户停止);
            else if (请求.模式 == 磁盘清理模式.自动 && 结果.当前可用字节 >= 10737418240L)
                完成(任务, 结果, 磁盘清理停止原因.达到自动滞回阈值);
            else if (请求.模式 == 磁盘清理模式.按释放量 && 磁盘清理策略.已达到定量目标(起始空间.可用字节, 结果.当前可用字节, 请求.目标释放字节))
                完成(任务, 结果, 磁盘清理停止原因.达到目标);
            else 完成(任务, 结果, 磁盘清理停止原因.候选耗尽);
        } catch (Exception 异常) { 记录清理错误(结果, 异常); 完成(任务, 结果, 磁盘清理停止原因.异常); }
        finally {
            // The slot is released under the lock; a user stop pauses backend auto-resume,
            // otherwise pending 专项 work schedules a resume.
            lock (同步锁) { if (ReferenceEquals(当前系统清理任务, 任务)) 当前系统清理任务 = null; Interlocked.Exchange(ref 正在运行, 0); }
            if (结果.停止原因 == 磁盘清理停止原因.用户停止) {
                try { (后端 as I磁盘专项恢复后端)?.暂停自动恢复(); } catch { }
            }
            else if (结果.专项待恢复) 安排专项恢复();
        }
    }

    /// <summary>
    /// A null 错误码 means resuming earlier work, and a value means occupancy triggered it. Returns
    /// false only on cancellation, after completing the task as user-stopped; other failures set
    /// 专项待恢复 and return true so cleanup continues.
    /// </summary>
    private bool 执行占用专项(磁盘清理任务 任务, 磁盘清理进度 结果, I磁盘专项清理后端 专项后端,
        int? 错误码, DateTime 截止时间Utc, CancellationToken 取消令牌) {
        var 占用触发 = !错误码.HasValue;
        var 触发原因 = 错误码.HasValue ? "文件因共享锁无法清理，检查关联伪装程序" : "核验并续接上次未完成专项";
        结果.正在续接专项 = 占用触发;
        结果.当前阶段 = !占用触发 ? "文件大量占用，正在检查恶意程序"
            : 结果.专项反馈 is { 目标已完成: true, 仅缓存待处理: true }
                ? "目标已处理，更新缓存待处理" : "继续处理上次未完成项目";
        结果.专项清理说明 = 触发原因;
        更新专项反馈(结果, 磁盘专项状态.检查中, "正在核验关联程序，尚未得出检查结论");
        结果.错误详情 = "专项触发时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")
            + "\r\n" + 触发原因 + "；依据：已分类的共享冲突或锁定冲突；本次错误码="
            + (错误码.HasValue ? $"0x{错误码.Value:X8}" : "未提供") + "；每轮最多一次。";
        发布(任务, 结果);
        try {
            var 专项结果 = 专项后端.执行专项清理(截止时间Utc - DateTime.UtcNow, 取消令牌);
            if (专项结果 is null) throw new InvalidOperationException("专项清理未返回结果");
            // Backend counts are clamped at zero before being added to the run totals.
            结果.已检查文件数 += Math.Max(0L, 专项结果.已检查文件数);
            结果.已删除文件数 += Math.Max(0L, 专项结果.已删除文件数);
            结果.已删除逻辑字节数 += Math.Max(0L, 专项结果.已删除逻辑字节数);
            if (专项结果.本轮计数有效) {
                结果.专项计数已拆分 = true;
                结果.专项本轮删除文件数 = Math.Max(0L, 专项结果.本轮删除文件数);
                结果.专项累计删除文件数 = Math.Max(0L, 专项结果.累计删除文件数);
                结果.专项本轮逻辑字节 = Math.Max(0L, 专项结果.本轮逻辑字节);
                结果.专项累计逻辑字节 = Math.Max(0L, 专项结果.累计逻辑字节);
                // Marked check-only when nothing was deleted this round but earlier rounds deleted
                // files.
                结果.专项仅核验 = 结果.专项本轮删除文件数 == 0L
                    && 结果.专项累计删除文件数 > 0L;
            }
            结果.专项清理说明 = $"{触发原因}；{专项结果.摘要}";
            结果.专项后续说明 = 专项结果.后续说明;
            // A review reason forces 待复核; a status other than 已完成 passes through; otherwise 已清理 if
            // files were deleted, else 无需清理.
            var 专项状态 = !string.IsNullOrEmpty(专项结果.需复核原因)
                ? 磁盘专项状态.待复核
                : 专项结果.状态 != 磁盘专项状态.已完成
                    ? 专项结果.状态
                    : 专项结果.已删除文件数 > 0 ? 磁盘专项状态.已清理 : 磁盘专项状态.无需清理;
            更新专项反馈(结果, 专项状态, 专项结果.反馈摘要 ?? 专项结果.摘要, 专项结果.反馈);
            更新空间(结果); 发布(任务, 结果);
            // Pending cache work without a review reason counts as success with a resume pending;
            // a review reason is thrown into the general catch, which records it and continues.
            if (专项结果.缓存待处理 && string.IsNullOrEmpty(专项结果.需复核原因)) {
                结果.专项待恢复 = true; 结果.专项未完成原因 = 专项结果.失败详情;
                if (!string.IsNullOrEmpty(专项结果.失败详情)) 结果.错误 = 专项结果.失败详情;
                return true;
            }
            if (!string.IsNullOrEmpty(专项结果.需复核原因))
                throw new InvalidOperationException(专项结果.需复核原因);
            结果.专项待恢复 = false;
            return true;
        } catch (OperationCanceledException) when (取消令牌.IsCancellationRequested) {
            结果.专项待恢复 = true;
            更新专项反馈(结果, 磁盘专项状态.待复核, "专项检查已停止，尚未取得完整完成回执");
            更新空间(结果); 完成(任务, 结果, 磁盘清理停止原因.用户停止); return false;
        } catch (Exception 异常) {
            结果.专项待恢复 = true; 结果.专项清理说明 = 触发原因 + "；专项未完成，继续其他安全清理，等待恢复";
            更新专项反馈(结果,
                磁盘专项状态.待复核,
                结果.专项反馈?.状态 == 磁盘专项状态.待复核
                    ? 结果.专项反馈.说明 : "专项未取得完整完成回执，等待恢复");
            记录清理错误(结果, 异常); 更新空间(结果); 发布(任务, 结果);
            return true;
        }
    }

    /// <summary>
    /// The backend's delay wins. If it gives none and reports no unfinished work under the true
    /// check, up to three fallback delays are tried, and a throwing backend uses the same sequence.
    /// Example: the first, second and third calls give 1, 5 and 30 minutes, and a fourth gives
    /// none.
    /// </summary>
    private void 安排专项恢复() {
        lock (同步锁) {
            if (已释放 || !已启动调度 || !自动清理启用字段) return;
            TimeSpan? 延迟 = null;
            try {
                延迟 = (后端 as I磁盘专项恢复后端)?.安排自动恢复();
                if (延迟 is null && 后端 is I磁盘专项恢复后端 专项续接后端
                    && !专项续接后端.有未完成专项(true) && 无账本恢复次数 < 3)
                    延迟 = TimeSpan.FromMinutes(new[] { 1, 5, 30 }[无账本恢复次数++]);
            }
            catch {
                if (无账本恢复次数 < 3) 延迟 = TimeSpan.FromMinutes(
                    new[] { 1, 5, 30 }[无账本恢复次数++]);
            }
            if (延迟 is null) return;
            专项恢复计时器?.Dispose();
            // Any previous resume timer is replaced; the delay is at least one second.
            专项恢复计时器 = new Timer(_ => 提交自动检查("专项退避恢复"), null,
                延迟.Value < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : 延迟.Value,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Manual requests always qualify; automatic ones only for the startup reason or a reason
    /// beginning with 每日, so the clock-change reason does not.
    /// </summary>
    private static bool 应核验服务依赖(磁盘清理请求 请求) {
        if (请求 is null) return false;
        if (请求.模式 != 磁盘清理模式.自动) return true;
        var 原因 = 请求.触发原因 ?? "";
        return 原因 == "软件启动" || 原因.StartsWith("每日", StringComparison.Ordinal);
    }

    /// <summary>
    /// Deadline, cancellation, disabled automation, reaching 10737418240 free bytes for automatic
    /// runs, or a met quantity target each stop the run.
    /// </summary>
    private bool 应停止(磁盘清理请求 请求, 磁盘清理进度 结果, DateTime 截止时间Utc) {
        if (DateTime.UtcNow >= 截止时间Utc) return true; bool 已取消; lock (同步锁) 已取消 = 取消源.IsCancellationRequested;
        if (已取消) return true;
        if (请求.模式 == 磁盘清理模式.自动) return !自动清理已启用 || 结果.当前可用字节 >= 10737418240L;
        if (请求.模式 == 磁盘清理模式.按释放量) return 磁盘清理策略.已达到定量目标(结果.开始可用字节, 结果.当前可用字节, 请求.目标释放字节);
        return false;
    }
    /// <summary>
    /// Only the default backend receives the stop predicate during discovery; a null list becomes
    /// empty.
    /// </summary>
    private IReadOnlyList<磁盘清理目标> 发现清理目标(bool 忽略年龄, Func<bool>? 应停止) {
        IReadOnlyList<磁盘清理目标> 目标 =
            后端 is 默认磁盘清理后端 可取消目标后端 ? 可取消目标后端.发现目标(忽略年龄, 应停止) :
            后端.发现目标(忽略年龄) ?? Array.Empty<磁盘清理目标>();
        return 目标 ?? Array.Empty<磁盘清理目标>();
    }
    /// <summary>
    /// A null space reading keeps the old free bytes; freed bytes never go below zero; a read error
    /// is recorded only if no error exists yet.
    /// </summary>
    private void 更新空间(磁盘清理进度 结果) {
        try { var 空间 = 后端.读取系统盘空间(); 结果.当前可用字节 = 空间?.可用字节 ?? 结果.当前可用字节;
              结果.实际释放字节数 = Math.Max(0, 结果.当前可用字节 - 结果.开始可用字节); }
        catch (Exception 异常) { if (string.IsNullOrWhiteSpace(结果.错误)) 记录清理错误(结果, 异常); }
    }
    /// <summary>
    /// A null result counts as an unclassified failure; only the first unclassified problem and its
    /// error code are kept.
    /// </summary>
    private static void 统计删除结果(磁盘清理进度 结果, 磁盘清理文件结果 删除结果, bool 是目录) {
        if (删除结果?.已删除 == true) {
            if (是目录) 结果.已删除目录数++; else 结果.已删除文件数++;
            结果.已删除逻辑字节数 += Math.Max(0, 删除结果.字节数);
        }
        else {
            结果.失败文件数++;
            var 问题 = 删除结果?.问题分类 ?? 磁盘清理文件问题.未分类;
            switch (问题) {
                case 磁盘清理文件问题.文件占用: 结果.占用跳过数++; break;
                case 磁盘清理文件问题.访问受限: 结果.权限跳过数++; break;
                case 磁盘清理文件问题.已不存在: 结果.消失跳过数++; break;
                case 磁盘清理文件问题.目录非空: 结果.非空目录跳过数++; break;
                default:
                    if (结果.首个阻断问题 is null) { 结果.首个阻断问题 = 问题; 结果.首个阻断错误码 = 删除结果?.错误码; }
                    break;
            }
        }
    }
    /// <summary>
    /// The listed stages keep their own name, all others are labelled 系统文件清理; details accumulate,
    /// separated by a blank line.
    /// </summary>
    private static void 记录清理错误(磁盘清理进度 结果, Exception 异常) {
        结果.错误 = 异常.Message;
        var 阶段 = 结果.当前阶段 == "运行 Windows 磁盘清理" || 结果.当前阶段 == "启动 Windows 组件清理"
            || 结果.当前阶段 == "文件大量占用，正在检查恶意程序"
            || 结果.当前阶段 == "继续处理上次未完成项目" || 结果.当前阶段 == "目标已处理，更新缓存待处理"
            ? 结果.当前阶段 : "系统文件清理";
        var 记录 = "时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")
            + "\r\n清理阶段：" + 阶段 + "\r\n" + 清理异常诊断.格式化异常(异常);
        结果.错误详情 = string.IsNullOrEmpty(结果.错误详情) ? 记录 : 结果.错误详情 + "\r\n\r\n" + 记录;
    }
    /// <summary>
    /// Clears the current path and refreshes space before the final publish.
    /// </summary>
    private void 完成(磁盘清理任务 任务, 磁盘清理进度 结果, 磁盘清理停止原因 原因) {
        结果.停止原因 = 原因; 结果.正在运行 = false; 结果.当前处理路径 = null; 更新空间(结果); 发布(任务, 结果);
    }
    /// <summary>
    /// Feedback present on the progress replaces the cache, missing feedback is filled from it;
    /// each event receives its own clone.
    /// </summary>
    private void 发布(磁盘清理任务 任务, 磁盘清理进度 进度) {
        lock (同步锁) {
            if (进度.专项反馈 is null) 进度.专项反馈 = 最近专项反馈?.克隆();
            else 最近专项反馈 = 进度.专项反馈.克隆();
            最新 = 进度.克隆();
        }
        try { 系统清理任务进度更新?.Invoke(任务, 进度.克隆()); }
        catch { }
        try { 进度更新?.Invoke(进度.克隆()); } catch { }
    }

    /// <summary>
    /// Cancels a running job but does not wait for it; later 请求停止 calls ignore the disposed source.
    /// </summary>
    public void Dispose() {
        lock (同步锁) {
            if (已释放) return;
            已释放 = true;
            try { 取消源.Cancel(); } catch { }
            try { SystemEvents.TimeChanged -= 系统时间已变化; } catch { }
            if (微信清理服务.IsValueCreated) {
                var 微信服务 = 微信清理服务.Value;
                微信服务.扫描完成 -= 转发微信扫描结果;
                微信服务.进度更新 -= 转发微信清理进度;
                微信服务.清理完成 -= 转发微信清理结果;
                (微信服务 as IDisposable)?.Dispose();
            }
            取消源.Dispose();
            调度器?.Dispose();
            调度器 = null;
            专项恢复计时器?.Dispose();
            专项恢复计时器 = null;
        }
    }
    private static class 默认实例持有器 { internal static readonly 磁盘清理服务 实例 = new(); }
}
