/*
 * Hosts a support page inside a WebView2 control on the UI thread and allows navigation only to
 * HTTPS hosts on an allowlist. 初始化Async must finish before 打开地址 or 打开设备会话 will work. It creates a
 * private profile with a unique name, attaches the shared restrictions and handlers, and sets the
 * ready state last. A pop-up request from the page is served by a single reused 客服辅助窗 that shares
 * the same environment and controller options. An in-progress flag and a generation counter guard
 * that window, and Dispose bumps the counter so pending helper work drops its window. 客服导航规则
 * decides navigations in the main view, its frames, the helper and pop-up targets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace 浏览器组件
{
    internal sealed class 实际客服浏览器 : I客服浏览器, I客服设备导航
    {
        /// <summary>
        /// Dropping files or links onto the control is disabled, so a drop cannot steer the view to
        /// an address.
        /// </summary>
        private readonly WebView2 网页 = new WebView2
        {
            Name = "客服网页",
            Dock = DockStyle.Fill,
            AllowExternalDrop = false
        };

        private CoreWebView2 核心;
        /// <summary>
        /// Kept after initialisation so 创建辅助Async can build the helper view in the same
        /// environment, under the same private profile name.
        /// </summary>
        private CoreWebView2Environment 环境;
        private CoreWebView2ControllerOptions 控制器选项;
        /// <summary>
        /// Holds the generated profile name, so 删除自有配置 deletes the profile only when its name still
        /// matches this one.
        /// </summary>
        private string 自有配置名;
        private 客服辅助窗 辅助窗;
        /// <summary>
        /// Set to 1 only once the core view has all restrictions and handlers attached, reset
        /// to 0 on dispose, and set to 2 on a process failure so that a reload can restore it to 1.
        /// </summary>
        private int 就绪;
        /// <summary>
        /// Starts at 0, and the first Dispose swaps it to 1. Later Dispose calls return early, and
        /// the event handlers check it to ignore events that arrive after disposal.
        /// </summary>
        private int 已释放;
        /// <summary>
        /// Only Dispose increments this. A helper creation that captured an older value fails 辅助仍有效
        /// and disposes its own window.
        /// </summary>
        private int 辅助代次;
        /// <summary>
        /// Set to 1 by a compare-exchange from 0 when a helper creation starts, so only one can run
        /// at a time. The finally of 创建辅助Async resets it.
        /// </summary>
        private int 辅助进行中;

        /// <summary>
        /// Optional static hook, called with each main and helper core view after the restrictions
        /// are attached. 通知就绪 swallows its exceptions.
        /// </summary>
        internal static Action<CoreWebView2, CoreWebView2Environment> 核心就绪后 { get; set; }
        /// <summary>
        /// Optional static hook, awaited after the helper view is prepared and before it is
        /// attached and shown. When it is null the helper is shown straight away.
        /// </summary>
        internal static Func<Task> 辅助显示前 { get; set; }

        public Control 控件 { get { return 网页; } }

        public bool 已就绪
        {
            // True only in state 1, so both a process failure (state 2) and disposal make 打开地址
            // show a reload prompt instead of navigating.
            get { return Volatile.Read(ref 就绪) == 1 && Volatile.Read(ref 已释放) == 0; }
        }

        /// <summary>
        /// Raised with a message for the user, or with null after a successful navigation so the
        /// message is cleared; exceptions from handlers are swallowed.
        /// </summary>
        public event Action<string> 需要提示;

        public async Task 初始化Async(string 用户数据目录, CancellationToken 取消)
        {
            if (String.IsNullOrWhiteSpace(用户数据目录))
                throw new ArgumentException("客服浏览器目录无效");
            // Checked before the environment is created because the control and its events must
            // stay on the UI thread.
            确认界面线程();
            取消.ThrowIfCancellationRequested();
            // ConfigureAwait(true) resumes on the UI thread, which 确认界面线程 verifies again after
            // each await.
            CoreWebView2Environment 已创建环境 = await CoreWebView2Environment.CreateAsync(null, 用户数据目录, null)
                .ConfigureAwait(true);
            环境 = 已创建环境;
            取消.ThrowIfCancellationRequested();
            确认界面线程();
            // If the browser was disposed during the await, this stops without throwing, and 就绪
            // stays 0.
            if (网页.IsDisposed || Volatile.Read(ref 已释放) != 0) return;
            控制器选项 = 环境.CreateCoreWebView2ControllerOptions();
            // A fresh GUID per instance ("Support-" followed by 32 hex digits) gives each browser
            // its own profile, which 删除自有配置 can later delete without affecting any other.
            String 配置名 = "Support-" + Guid.NewGuid().ToString("N");
            控制器选项.ProfileName = 配置名;
            // 整个客服独立配置只用于 WebView2 自己的存储，关闭任何持久化资料。
            控制器选项.IsInPrivateModeEnabled = true;
            await 网页.EnsureCoreWebView2Async(环境, 控制器选项).ConfigureAwait(true);
            取消.ThrowIfCancellationRequested();
            确认界面线程();
            CoreWebView2 已创建核心 = 网页.CoreWebView2;
            核心 = 已创建核心;
            自有配置名 = 配置名;
            if (核心 == null) throw new InvalidOperationException("客服浏览器没有就绪");
            // The restrictions and all three handlers are attached before 就绪 becomes 1, so 已就绪
            // never reports true for a view whose navigations go unchecked.
            装上相同限制(核心);
            核心.NavigationCompleted += 导航已完成;
            核心.NewWindowRequested += 请求新窗口;
            核心.ProcessFailed += 进程已失败;
            通知就绪(核心, 环境);
            Volatile.Write(ref 就绪, 1);
        }

        private static void 应用安全边界(CoreWebView2 视图)
        {
            CoreWebView2Settings 设置 = 视图.Settings;
            // 客服是原生 Message 跳转，页面不应有任何 Web 消息或原生对象入口。
            设置.IsWebMessageEnabled = false;
            设置.AreHostObjectsAllowed = false;
        }

        /// <summary>
        /// This method never throws; every failure is reported through 需要提示. A navigation that
        /// passes here is checked again by 导航即将开始.
        /// </summary>
        public void 打开地址(string 地址)
        {
            try
            {
                if (!已就绪 || 核心 == null)
                {
                    触发提示("页面没有打开，请点重新加载");
                    return;
                }
                if (!客服导航规则.允许(地址))
                {
                    触发提示("已拦截非官方页面");
                    return;
                }
                核心.Navigate(地址);
            }
            catch
            {
                触发提示("页面没有打开，请点重新加载");
            }
        }

        /// <summary>
        /// The view is not rebuilt. State 2 goes back to 1, state 0 (not initialised or disposed)
        /// is left alone, and then the fixed page is requested.
        /// </summary>
        public void 重新加载()
        {
            Interlocked.CompareExchange(ref 就绪, 1, 2);
            打开地址(客服导航规则.客服页面);
        }

        public void 打开设备会话(string handoff)
        {
            确认界面线程();
            if (!已就绪 || 核心 == null || 环境 == null)
                throw new InvalidOperationException("客服浏览器没有就绪");
            // The ticket must be exactly 43 base64url characters, so it can go into the form body
            // without any URL encoding.
            if (!客服导航规则.有效交接票(handoff))
                throw new ArgumentException("客服交接已失效");
            // ASCII encoding loses nothing here, because the ticket was checked to hold only ASCII
            // letters, digits, '-' and '_'.
            MemoryStream 正文 = new MemoryStream(Encoding.ASCII.GetBytes("desktopTicket=" + handoff), false);
            // Each header line ends with CRLF. The fixed page's host is on the allowlist, so this
            // POST also passes 导航即将开始.
            CoreWebView2WebResourceRequest 请求 = 环境.CreateWebResourceRequest(
                客服导航规则.客服页面, "POST", 正文,
                "Content-Type: application/x-www-form-urlencoded\r\n" +
                "Cache-Control: no-store\r\n" +
                "X-Support-Desktop-Navigation: 1\r\n");
            核心.NavigateWithWebResourceRequest(请求);
        }

        /// <summary>
        /// Teardown runs in order: mark disposed, bump the generation, clear readiness, close the
        /// helper, detach the handlers, delete the profile, clear the fields, dispose the control.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref 已释放, 1) != 0) return;
            // Bumping the generation first means any 创建辅助Async still awaiting will dispose its own
            // window when it resumes.
            Interlocked.Increment(ref 辅助代次);
            Volatile.Write(ref 就绪, 0);
            关闭并释放辅助();
            try
            {
                CoreWebView2 已关联核心 = 核心;
                if (已关联核心 != null)
                {
                    卸下相同限制(已关联核心);
                    已关联核心.NavigationCompleted -= 导航已完成;
                    已关联核心.NewWindowRequested -= 请求新窗口;
                    已关联核心.ProcessFailed -= 进程已失败;
                }
            }
            catch { }
            // Must run before 核心 is cleared, because 删除自有配置 reads the profile through 核心.
            删除自有配置();
            核心 = null;
            控制器选项 = null;
            自有配置名 = null;
            try { if (!网页.IsDisposed) 网页.Dispose(); } catch { }
        }

        private void 确认界面线程()
        {
            // WebView2 的控件与 CoreWebView2 事件必须留在界面线程。
            if (网页.IsDisposed || 网页.InvokeRequired)
                throw new InvalidOperationException("客服浏览器必须在界面线程创建");
        }

        /// <summary>
        /// Static, so the same delegate can be attached to and detached from both the main and
        /// helper views. If the rule check throws, the navigation is still cancelled.
        /// </summary>
        private static void 导航即将开始(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                if (!客服导航规则.允许(e.Uri)) e.Cancel = true;
            }
            catch
            {
                try { e.Cancel = true; } catch { }
            }
        }

        private void 导航已完成(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess) 触发提示(null);
                else 触发提示("页面没有打开，请点重新加载");
            }
            catch { }
        }

        /// <summary>
        /// Every request is marked Handled and a deferral is taken. The deferral moves to 创建辅助Async
        /// only when the target is allowed and not blank, no helper exists, and none is being
        /// built. In every other case the finally completes it without setting NewWindow.
        /// </summary>
        private void 请求新窗口(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            CoreWebView2Deferral 推迟 = null;
            bool 已交给后台 = false;
            try
            {
                try { 推迟 = e.GetDeferral(); } catch { }
                try { e.Handled = true; } catch { }
                if (Volatile.Read(ref 已释放) != 0 || 核心 == null) return;
                if (!客服导航规则.新窗口可转入当前页(e.Uri)) return;
                // An existing helper is brought forward instead of opening a second one. A hidden
                // helper that is still being prepared makes this request be refused.
                if (尝试激活已有辅助()) return;
                if (Interlocked.CompareExchange(ref 辅助进行中, 1, 0) != 0) return;
                // The generation is captured before any awaiting, so a Dispose that happens
                // meanwhile can be detected.
                int 本次代次 = Volatile.Read(ref 辅助代次);
                // The deferral now belongs to the background task, so the finally below must not
                // complete it.
                CoreWebView2Deferral 交给后台 = 推迟;
                推迟 = null;
                已交给后台 = true;
                稳住(创建辅助Async(e, 交给后台, 本次代次));
            }
            catch
            {
                // If something throws after the hand-off, the in-progress flag is reset here,
                // since the background task may never reach its own reset.
                if (已交给后台) Volatile.Write(ref 辅助进行中, 0);
            }
            finally
            {
                if (!已交给后台 && 推迟 != null) { try { 推迟.Complete(); } catch { } }
            }
        }

        private async Task 创建辅助Async(CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2Deferral 推迟, int 代次)
        {
            客服辅助窗 窗 = null;
            try
            {
                if (!辅助仍有效(代次) || 环境 == null || 控制器选项 == null) return;
                窗 = new 客服辅助窗();
                // Assigned before the first await, so a concurrent request sees the hidden window
                // and is refused by 尝试激活已有辅助.
                辅助窗 = 窗;
                // Clears the field on close only if it still points at this window, so a newer
                // helper is not forgotten.
                窗.FormClosed += (来源, 参数) => { if (辅助窗 == 窗) 辅助窗 = null; };
                await 窗.准备Async(环境, 控制器选项).ConfigureAwait(true);
                Func<Task> 等待显示 = 辅助显示前;
                if (等待显示 != null) await 等待显示().ConfigureAwait(true);
                // Validity is checked again after each await, because Dispose can run while it is
                // suspended.
                if (!辅助仍有效(代次) || 窗.IsDisposed || 窗.核心视图 == null)
                {
                    释放辅助引用(窗);
                    return;
                }
                // Setting NewWindow gives the requested page to the helper view. This must happen
                // before the deferral is completed in finally.
                e.NewWindow = 窗.核心视图;
                if (!辅助仍有效(代次) || 窗.IsDisposed)
                {
                    释放辅助引用(窗);
                    return;
                }
                // When a parent form exists the helper is shown owned by it; otherwise it is shown
                // unowned.
                Form 主窗 = 网页.FindForm();
                if (主窗 != null && !主窗.IsDisposed) 窗.Show(主窗);
                else 窗.Show();
                if (!辅助仍有效(代次)) 释放辅助引用(窗);
            }
            catch
            {
                // On any failure the helper is disposed and the exception is dropped; finally
                // still resets the flag and completes the deferral.
                释放辅助引用(窗);
            }
            finally
            {
                // The flag is reset before the deferral completes, so a pop-up raised as a result
                // can start a new helper.
                Volatile.Write(ref 辅助进行中, 0);
                try { if (推迟 != null) 推迟.Complete(); } catch { }
            }
        }

        private bool 辅助仍有效(int 代次)
        {
            return 代次 == Volatile.Read(ref 辅助代次)
                && Volatile.Read(ref 已释放) == 0
                && !网页.IsDisposed;
        }

        /// <summary>
        /// Returns true whenever a live helper exists, and false only when there is none or it is
        /// disposed. A visible helper is restored from minimised and activated.
        /// </summary>
        private bool 尝试激活已有辅助()
        {
            // 隐藏的临时辅助也必须拒绝。
            客服辅助窗 当前 = 辅助窗;
            if (当前 == null || 当前.IsDisposed) return false;
            if (!当前.Visible) return true;
            try
            {
                if (当前.WindowState == FormWindowState.Minimized) 当前.WindowState = FormWindowState.Normal;
                当前.Activate();
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The field is cleared only if it still refers to this window, but the window passed in is
        /// disposed either way.
        /// </summary>
        private void 释放辅助引用(客服辅助窗 窗)
        {
            if (窗 != null && 辅助窗 == 窗) 辅助窗 = null;
            try { if (窗 != null && !窗.IsDisposed) 窗.Dispose(); } catch { }
        }

        /// <summary>
        /// The field is detached first, so no other path can reach the window. Disposal is posted
        /// to the window's thread when the caller is on a different one.
        /// </summary>
        private void 关闭并释放辅助()
        {
            客服辅助窗 窗 = 辅助窗;
            辅助窗 = null;
            if (窗 == null) return;
            try
            {
                if (窗.IsDisposed) return;
                if (窗.InvokeRequired) 窗.BeginInvoke(new Action(delegate
                {
                    try { if (!窗.IsDisposed) 窗.Dispose(); } catch { }
                }));
                else 窗.Dispose();
            }
            catch { }
        }

        private static void 开始下载(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // 客服不是下载入口，拒绝而不是另存，避免用户保存钓鱼程序。
            try { e.Cancel = true; } catch { }
            try { e.Handled = true; } catch { }
        }

        /// <summary>
        /// Every permission request from the page is answered with Deny.
        /// </summary>
        private static void 请求权限(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try { e.State = CoreWebView2PermissionState.Deny; } catch { }
        }

        /// <summary>
        /// Only moves state 1 to 2. A view that is not ready or already disposed keeps its state,
        /// and 重新加载 restores it to 1.
        /// </summary>
        private void 进程已失败(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                Interlocked.CompareExchange(ref 就绪, 2, 1);
                触发提示("客服浏览器中断，请点重新加载");
            }
            catch { }
        }

        /// <summary>
        /// Each new frame gets its own NavigationStarting handler that applies the same rule. These
        /// lambdas are not detached by 卸下相同限制.
        /// </summary>
        private static void 框架已创建(object sender, CoreWebView2FrameCreatedEventArgs e)
        {
            try
            {
                e.Frame.NavigationStarting += (来源, 参数) =>
                {
                    try
                    {
                        if (!客服导航规则.允许(参数.Uri)) 参数.Cancel = true;
                    }
                    catch
                    {
                        try { 参数.Cancel = true; } catch { }
                    }
                };
            }
            catch { }
        }

        /// <summary>
        /// Used for both the main view and the helper view. The settings changed by 应用安全边界 are not
        /// reverted by 卸下相同限制.
        /// </summary>
        internal static void 装上相同限制(CoreWebView2 视图)
        {
            应用安全边界(视图);
            视图.NavigationStarting += 导航即将开始;
            视图.DownloadStarting += 开始下载;
            视图.PermissionRequested += 请求权限;
            视图.FrameCreated += 框架已创建;
        }

        internal static void 卸下相同限制(CoreWebView2 视图)
        {
            视图.NavigationStarting -= 导航即将开始;
            视图.DownloadStarting -= 开始下载;
            视图.PermissionRequested -= 请求权限;
            视图.FrameCreated -= 框架已创建;
        }

        internal static void 通知就绪(CoreWebView2 视图, CoreWebView2Environment 所用环境)
        {
            Action<CoreWebView2, CoreWebView2Environment> 通知 = 核心就绪后;
            if (通知 == null || 视图 == null) return;
            try { 通知(视图, 所用环境); } catch { }
        }

        /// <summary>
        /// The continuation reads Exception, so a faulted task's exception counts as observed and
        /// is not reported as unobserved.
        /// </summary>
        private static void 稳住(Task 任务)
        {
            if (任务 == null) return;
            任务.ContinueWith(delegate(Task 完成) { try { GC.KeepAlive(完成.Exception); } catch { } },
                TaskScheduler.Default);
        }

        private void 触发提示(string 文本)
        {
            Action<string> 处理 = 需要提示;
            if (处理 == null) return;
            try { 处理(文本); } catch { }
        }

        private void 删除自有配置()
        {
            // 只删除本组件创建的独立配置，绝不触碰应用默认的 WebView2 用户资料。
            try
            {
                // Depends on 核心 still being set, which is why Dispose calls this before clearing
                // it.
                if (核心 == null || String.IsNullOrEmpty(自有配置名)) return;
                CoreWebView2Profile 配置 = 核心.Profile;
                // If the profile's name differs (compared ignoring case), the profile is left
                // untouched.
                if (配置 == null || !String.Equals(配置.ProfileName, 自有配置名,
                        StringComparison.OrdinalIgnoreCase)) return;
                配置.Delete();
            }
            catch { }
        }
    }

    /// <summary>
    /// Hidden top-level window for the single pop-up, with its own WebView2 that reuses the main
    /// browser's environment and options.
    /// </summary>
    internal sealed class 客服辅助窗 : Form, IDisposable
    {
        private readonly WebView2 网页 = new WebView2
        {
            Name = "客服辅助网页",
            Dock = DockStyle.Fill,
            AllowExternalDrop = false
        };
        private CoreWebView2 核心;
        private int 已释放;

        /// <summary>
        /// Null until 准备Async succeeds, and null again after disposal.
        /// </summary>
        internal CoreWebView2 核心视图 { get { return 核心; } }

        internal 客服辅助窗()
        {
            Text = "客服";
            Name = "客服辅助窗口";
            AccessibleName = "客服";
            ShowInTaskbar = true;
            MinimizeBox = true;
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            AutoScaleMode = AutoScaleMode.None;
            Font = SystemFonts.MessageBoxFont;
            客服窗口限幅.应用到(this, 客服窗口限幅.读取工作区());
            Controls.Add(网页);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applies the centred bounds again once the window handle exists; failures here are
            // ignored.
            try { 客服窗口限幅.应用到(this, 客服窗口限幅.读取工作区()); } catch { }
        }

        internal async Task 准备Async(CoreWebView2Environment 环境, CoreWebView2ControllerOptions 选项)
        {
            // 辅助窗继续使用客服页同一环境；创建窗同时预留真实句柄，但不显示。
            if (IsDisposed || 网页.IsDisposed || 网页.InvokeRequired)
                throw new InvalidOperationException("客服辅助窗口必须在界面线程创建");
            if (环境 == null || 选项 == null)
                throw new InvalidOperationException("客服辅助窗口必须复用主视图配置");
            // Both handles are created before EnsureCoreWebView2Async, so the view has a native
            // parent while the form stays hidden.
            if (!IsHandleCreated) CreateHandle();
            if (!网页.IsHandleCreated) 网页.CreateControl();
            await 网页.EnsureCoreWebView2Async(环境, 选项).ConfigureAwait(true);
            // If the form was disposed during the await, 核心 stays null, and 创建辅助Async treats that
            // as a failure.
            if (IsDisposed || Volatile.Read(ref 已释放) != 0) return;
            CoreWebView2 已创建核心 = 网页.CoreWebView2;
            核心 = 已创建核心;
            if (核心 == null) throw new InvalidOperationException("客服辅助窗口没有就绪");
            实际客服浏览器.装上相同限制(核心);
            核心.NewWindowRequested += 请求新窗口;
            核心.WindowCloseRequested += 窗口请求关闭;
            实际客服浏览器.通知就绪(核心, 环境);
        }

        /// <summary>
        /// Pop-ups from the helper stay inside the helper: an allowed target is opened in place,
        /// and anything else is dropped. The deferral is always completed.
        /// </summary>
        private void 请求新窗口(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            CoreWebView2Deferral 推迟 = null;
            try
            {
                try { 推迟 = e.GetDeferral(); } catch { }
                try { e.Handled = true; } catch { }
                if (Volatile.Read(ref 已释放) != 0 || 核心 == null) return;
                // 不再创建三级窗；页面内复制跳转转到当前辅助视图，默认安全规则仍在相同导航事件里检查。
                if (!客服导航规则.新窗口可转入当前页(e.Uri)) return;
                核心.Navigate(e.Uri);
            }
            catch
            {
            }
            finally
            {
                try { if (推迟 != null) 推迟.Complete(); } catch { }
            }
        }

        private void 窗口请求关闭(object sender, object e)
        {
            try
            {
                if (IsDisposed) return;
                // Close is posted rather than called, so the form closes after this event handler
                // returns. Closing raises FormClosed, which clears the main browser's reference.
                BeginInvoke(new Action(delegate
                {
                    try { if (!IsDisposed) Close(); } catch { }
                }));
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first disposing call detaches the handlers and disposes the view;
            // base.Dispose still runs on every call.
            if (disposing && Interlocked.Exchange(ref 已释放, 1) == 0)
            {
                try
                {
                    CoreWebView2 已关联核心 = 核心;
                    if (已关联核心 != null)
                    {
                        已关联核心.NewWindowRequested -= 请求新窗口;
                        已关联核心.WindowCloseRequested -= 窗口请求关闭;
                        实际客服浏览器.卸下相同限制(已关联核心);
                    }
                }
                catch { }
                核心 = null;
                try { if (!网页.IsDisposed) 网页.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    internal static class 客服导航规则
    {
        internal const String 客服页面 = "https://www.kefu-portal.example/support.aspx";
        /// <summary>
        /// Matched, ignoring case, against the host text scanned from the raw address, not only
        /// against what Uri reports.
        /// </summary>
        private static readonly HashSet<String> 允许主机 = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            "www.kefu-portal.example", "kefu-portal.example", "mobile.kefu-portal.example", "open.weixin.qq.com",
            "mp.weixin.qq.com", "login.weixin.qq.com"
        };

        /// <summary>
        /// Rejects null, any length other than 43, and any character outside A–Z, a–z, 0–9, '-' and
        /// '_', so '=' padding also fails.
        /// </summary>
        internal static bool 有效交接票(string 票)
        {
            // 43 个 unpadded base64url 字符对应 32 字节。
            if (票 == null || 票.Length != 43) return false;
            foreach (char 字符 in 票)
            {
                bool 小写 = 字符 >= 'a' && 字符 <= 'z';
                bool 大写 = 字符 >= 'A' && 字符 <= 'Z';
                bool 数字 = 字符 >= '0' && 字符 <= '9';
                if (!小写 && !大写 && !数字 && 字符 != '-' && 字符 != '_') return false;
            }
            return true;
        }

        internal static bool 允许(string 地址)
        {
            // Backslashes are refused because Uri parsing treats them as slashes in http(s)
            // addresses, which would make it disagree with the raw scan.
            if (String.IsNullOrWhiteSpace(地址) || 地址.IndexOf('\\') >= 0) return false;
            foreach (char 字符 in 地址)
            {
                if (Char.IsWhiteSpace(字符) || Char.IsControl(字符)) return false;
            }
            // about:blank is accepted before any URI parsing; every other address must parse as
            // absolute HTTPS on the default port with no user info.
            if (String.Equals(地址, "about:blank", StringComparison.OrdinalIgnoreCase)) return true;
            Uri 网址;
            if (!Uri.TryCreate(地址, UriKind.Absolute, out 网址)) return false;
            if (!String.Equals(网址.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            // 端口空 URI 与显式默认端口都表示 HTTPS 的 443；IdnHost 用于规范化国际域名比较。
            if (!网址.IsDefaultPort || !String.IsNullOrEmpty(网址.UserInfo)) return false;
            String 原始主机;
            // The scanned host must be on the allowlist and equal both Uri.Host and IdnHost, so an
            // address that Uri reads differently from the raw scan is refused.
            if (!尝试取原始主机(地址, out 原始主机)) return false;
            if (!允许主机.Contains(原始主机)) return false;
            return String.Equals(网址.Host, 原始主机, StringComparison.OrdinalIgnoreCase)
                && String.Equals(网址.IdnHost, 原始主机, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool 新窗口可转入当前页(string 地址)
        {
            // Blank is excluded, so a pop-up to about:blank never opens or redirects a window.
            return 允许(地址) && !String.Equals(地址, "about:blank", StringComparison.OrdinalIgnoreCase);
        }

        private static bool 尝试取原始主机(string 地址, out string 主机)
        {
            主机 = null;
            int 方案结束 = 地址.IndexOf("://", StringComparison.Ordinal);
            if (方案结束 <= 0) return false;
            int 权限开始 = 方案结束 + 3;
            if (权限开始 >= 地址.Length) return false;
            int 权限结束 = 权限开始;
            while (权限结束 < 地址.Length && 地址[权限结束] != '/' && 地址[权限结束] != '?' && 地址[权限结束] != '#')
                权限结束 += 1;
            string 权限 = 地址.Substring(权限开始, 权限结束 - 权限开始);
            // 容器和凭据会被系统分析器分歧利用，直接拒绝。
            if (权限.Length == 0 || 权限.IndexOf('@') >= 0 || 权限.IndexOf('%') >= 0) return false;
            if (权限.IndexOf('[') >= 0 || 权限.IndexOf(']') >= 0 || 权限.IndexOf(' ') >= 0) return false;
            // The last colon splits off the port. "a.b:8443" fails because "8443" is not "443",
            // and "a.b:" fails because its port is empty.
            int 冒号 = 权限.LastIndexOf(':');
            if (冒号 >= 0)
            {
                // 只接受最后的显式 HTTPS 默认端口。
                if (权限.Substring(冒号 + 1) != "443") return false;
                权限 = 权限.Substring(0, 冒号);
            }
            // Rejects a leading or trailing dot such as "a.b.". Because only ASCII letters,
            // digits, dots and hyphens pass, an address with a non-ASCII host never matches.
            if (权限.Length == 0 || 权限[0] == '.' || 权限[权限.Length - 1] == '.') return false;
            for (int 序 = 0; 序 < 权限.Length; 序 += 1)
            {
                char 字符 = 权限[序];
                bool 合法 = (字符 >= 'a' && 字符 <= 'z') || (字符 >= 'A' && 字符 <= 'Z')
                    || (字符 >= '0' && 字符 <= '9') || 字符 == '.' || 字符 == '-';
                if (!合法) return false;
            }
            主机 = 权限;
            return true;
        }
    }
}
