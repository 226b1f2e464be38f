/*
 * Shows a Windows Forms window that hosts an embedded browser so the user can log in on the Alipay
 * site and, in configuration mode, finish an application public-key setting; the result is a task
 * that yields the session cookies. The public entry methods build the form on an STA thread and
 * hand back its completion task. The form prepares browser dependencies, creates and initialises
 * the browser, opens the login page, then reacts to each navigation start and finish. A page
 * generation counter, raised on every navigation start and on close, lets each awaited step notice
 * that its page is stale and give up. Closing the window, outside cancellation or a ten-minute
 * timeout completes the task with null.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace 支付宝网页登录
{
    /// <summary>
    /// One window per login or configuration attempt; every handler runs on the UI thread, so the
    /// bool flags below need no locking.
    /// </summary>
    internal sealed class 官网登录窗口 : Form
    {
        /// <summary>
        /// Null until 接入浏览器 runs, either from the constructor when a browser is injected or after
        /// 准备依赖 finishes in 初始化Async.
        /// </summary>
        private I登录浏览器 浏览器;
        private readonly Func<CancellationToken, Action<string>, Task> 准备依赖;
        private readonly Func<I登录浏览器> 创建浏览器;
        private readonly Action<string, string> 记录响应;
        private readonly Func<CookieContainer, CancellationToken, Task<string>> 验证账号;
        private readonly 官网配置流程 配置;
        /// <summary>
        /// True only after the logged-in user matched 配置.用户ID and the settings page was requested;
        /// a later login page resets it.
        /// </summary>
        private bool 已进入配置;
        private bool 正在检查配置;
        /// <summary>
        /// Linked to the caller's token and cancelled after ten minutes; its registration closes
        /// the form, and 结束登录 cancels it so pending awaits stop.
        /// </summary>
        private readonly CancellationTokenSource 生命周期;
        private readonly CancellationTokenRegistration 取消注册;
        private readonly Button 检查配置 = new Button { Text = "检查配置", AutoSize = true, Enabled = false, Visible = false };
        private readonly Button 复制公钥 = new Button { Text = "复制应用公钥", AutoSize = true, Enabled = false, Visible = false };
        private bool 已关闭;
        private bool 初始化中;
        private bool 已初始化;
        private bool 正在复核;
        private bool 页面加载中;
        /// <summary>
        /// Each navigation start and 结束登录 increments this; an async step that captured an older
        /// value treats its result as stale and drops it.
        /// </summary>
        private int 页面代次;
        /// <summary>
        /// Counts 安全记录 calls so one window passes at most 12 entries to the logger.
        /// </summary>
        private int 日志次数;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting callers from resuming inline inside the UI
        /// handler that calls TrySetResult, before Close has run.
        /// </summary>
        private readonly TaskCompletionSource<CookieContainer> 完成 = new TaskCompletionSource<CookieContainer>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task<CookieContainer> 完成任务 { get { return 完成.Task; } }
        private readonly Label 指引 = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12), AutoEllipsis = false, Text = "正在准备支付宝官网验证码登录，请稍候…" };
        private readonly Button 重试 = new Button { Text = "重新加载", AutoSize = true, Enabled = false };
        private readonly Button 手动配置 = new Button { Text = "手动操作", AutoSize = true };
        /// <summary>
        /// Non-null only while an automation loop runs; the loop compares it by reference to learn
        /// whether it is still the current run.
        /// </summary>
        private System.Threading.CancellationTokenSource 自动配置取消;
        private bool 已手动接管;
        /// <summary>
        /// The last script call made by the automation loop, kept so stopping can wait for it to
        /// settle.
        /// </summary>
        private Task<string> 当前脚本任务;
        /// <summary>
        /// Completes once a stopped automation run has sent "stop" and its last script call has
        /// finished; the buttons wait on it before acting.
        /// </summary>
        private Task 停止配置任务 = Task.CompletedTask;

        /// <summary>
        /// Login-only window that verifies the session with 查询账号Async.
        /// </summary>
        internal 官网登录窗口(CancellationToken 取消, Action<string, string> 日志)
            : this(取消, 日志, null, 查询账号Async, null, null, null)
        { }

        /// <summary>
        /// Configuration-mode window; 配置 switches titles, guidance, visible buttons and the flow
        /// after login.
        /// </summary>
        internal 官网登录窗口(CancellationToken 取消, Action<string, string> 日志, 官网配置流程 配置)
            : this(取消, 日志, null, 查询账号Async, null, null, 配置)
        { }

        /// <summary>
        /// Null 准备依赖 and 创建浏览器 fall back to the real dependency loader and browser; 验证账号 is stored
        /// as given.
        /// </summary>
        internal 官网登录窗口(CancellationToken 取消, Action<string, string> 日志, I登录浏览器 浏览器, Func<CookieContainer, CancellationToken, Task<string>> 验证账号, Func<CancellationToken, Action<string>, Task> 准备依赖 = null, Func<I登录浏览器> 创建浏览器 = null, 官网配置流程 配置 = null)
        {
            this.配置 = 配置;
            this.准备依赖 = 准备依赖 ?? 支付宝浏览器依赖.准备Async;
            this.创建浏览器 = 创建浏览器 ?? 创建实际浏览器;
            this.验证账号 = 验证账号;
            this.记录响应 = 日志;
            // If the caller's token is already cancelled, the linked source starts out cancelled
            // and the registration below closes the form once its handle exists.
            生命周期 = CancellationTokenSource.CreateLinkedTokenSource(取消);
            生命周期.CancelAfter(TimeSpan.FromMinutes(10));
            Text = "支付宝官网 · 验证码登录";
            if (配置 != null)
            {
                Text = "支付宝官网 · 完成收款配置";
                指引.Text = "正在准备支付宝官网收款配置，请稍候…";
            }
            Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
            ClientSize = new System.Drawing.Size(1024, 720);
            MinimumSize = new System.Drawing.Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            ShowInTaskbar = true;
            FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button 关闭 = new Button { Text = 配置 == null ? "取消登录" : "取消配置", AutoSize = true };
            关闭.Click += (_, e) => Close();
            重试.Click += async (_, e) =>
            {
                // Clicks are ignored while an automation stop is still draining.
                if (!停止配置任务.IsCompleted) { return; }
                已手动接管 = false;
                // Clearing 已手动接管 lets automation start again when the settings page reloads;
                // before initialisation has succeeded, a retry runs the whole preparation again.
                if (已初始化) { 浏览器.导航(已进入配置 ? 配置.配置地址 : "https://auth.alipay.com/login/index.htm"); }
                else { await 初始化Async(); }
            };
            检查配置.Click += async (_, e) => { if (await 手动接管Async()) { await 检查配置Async(); } };
            复制公钥.Click += async (_, e) =>
            {
                if (!await 手动接管Async()) { return; }
                try { Clipboard.SetText(配置.应用公钥); 指引.Text = "应用公钥已复制，请粘贴到官网的应用公钥设置中，完成验证后点击“检查配置”。"; }
                catch (System.Runtime.InteropServices.ExternalException) { 指引.Text = "剪贴板暂不可用，请再次点击“复制应用公钥”。"; }
            };
            检查配置.Visible = 复制公钥.Visible = 配置 != null;
            options.Controls.Add(关闭);
            options.Controls.Add(检查配置);
            options.Controls.Add(复制公钥);
            手动配置.Visible = 配置 != null;
            手动配置.Click += (_, e) => 转为手动配置();
            options.Controls.Add(手动配置);
            options.Controls.Add(重试);
            Controls.Add(指引);
            Controls.Add(options);
            // With an injected browser attached here, 初始化Async skips dependency preparation and
            // only initialises it.
            if (浏览器 != null) { 接入浏览器(浏览器); }
            Shown += async (_, e) => await 初始化Async();
            // The callback may run on the thread that cancels or on a timer thread, so Close is
            // marshalled through BeginInvoke; the exception is swallowed when the handle goes away
            // between the check and the call.
            取消注册 = 生命周期.Token.Register(() =>
            {
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke((Action)(() => { if (!已关闭) { Close(); } }));
                    }
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// With inlining disabled, the concrete 登录浏览器 type is only needed when this method itself
        /// is compiled and run, which happens after 准备依赖 has finished.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static I登录浏览器 创建实际浏览器()
        {
            return new 登录浏览器();
        }

        /// <summary>
        /// Moves the browser control to the front of the z-order and subscribes the three events
        /// that 结束登录 later unsubscribes.
        /// </summary>
        private void 接入浏览器(I登录浏览器 实例)
        {
            浏览器 = 实例;
            Controls.Add(浏览器.控件);
            Controls.SetChildIndex(浏览器.控件, 0);
            浏览器.导航完成 += 导航完成;
            浏览器.导航开始 += 导航开始;
            浏览器.官网错误 += 记录官网错误;
        }

        /// <summary>
        /// Invoked from the thread-pool dependency preparation; status text is dropped once
        /// initialisation has finished or the window has closed.
        /// </summary>
        private void 更新准备状态(string 状态)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((Action)(() => { if (!已关闭 && 初始化中 && !已初始化) { 指引.Text = 状态; } }));
                }
            }
            catch (InvalidOperationException) { }
        }

        private async Task 初始化Async()
        {
            // 初始化中 stops the Shown handler and a retry click from running preparation twice at
            // once.
            if (初始化中 || 已关闭) { return; }
            初始化中 = true;
            重试.Enabled = false;
            try
            {
                CancellationToken 取消 = 生命周期.Token;
                取消.ThrowIfCancellationRequested();
                if (浏览器 == null)
                {
                    指引.Text = 配置 == null ? "正在准备支付宝官网验证码登录，请稍候…" : "正在准备支付宝官网收款配置，请稍候…";
                    // Dependency preparation runs off the UI thread, and its progress comes back
                    // through 更新准备状态.
                    await Task.Run(() => 准备依赖(取消, 更新准备状态), 取消);
                    // The window may have closed while preparation ran; attaching a browser then
                    // would create a control that 结束登录 never disposes.
                    if (已关闭 || 取消.IsCancellationRequested) { return; }
                    接入浏览器(创建浏览器());
                }
                await 浏览器.初始化Async(取消);
                if (已关闭 || 生命周期.IsCancellationRequested) { return; }
                已初始化 = true;
                指引.Text = 配置 == null ? "正在打开支付宝官网验证码登录…" : "正在打开支付宝官网，请选择可用的登录方式…";
                浏览器.导航("https://auth.alipay.com/login/index.htm");
            }
            catch (OperationCanceledException)
            {
                // Cancellation or the ten-minute timeout closes the window, which completes the
                // task with null.
                if (!已关闭) { Close(); }
            }
            catch (Exception ex)
            {
                if (!已关闭)
                {
                    // Whether the browser exists tells a dependency download or load failure apart
                    // from a browser initialisation failure.
                    指引.Text = 浏览器 == null
                        ? "登录组件下载或加载失败，请检查网络后点击“重新加载”，或取消登录。"
                        : "支付宝登录页面准备失败，请重新加载或取消登录。";
                    安全记录("准备官网验证码登录失败", ex.ToString());
                }
            }
            finally
            {
                // Retry is always enabled again afterwards, so the user can recover from any
                // failure.
                初始化中 = false;
                if (!已关闭) { 重试.Enabled = true; }
            }
        }

        /// <summary>
        /// A new page invalidates the running automation and any in-flight checks, and keeps both
        /// buttons disabled until the page has finished loading.
        /// </summary>
        private void 导航开始()
        {
            停止自动配置();
            页面代次++;
            页面加载中 = true;
            检查配置.Enabled = 复制公钥.Enabled = false;
        }

        private void 记录官网错误(string 错误)
        {
            if (!已关闭) { 安全记录("", 错误); }
        }

        /// <summary>
        /// Async void event handler, so every exception is caught inside; 本次代次 records which page
        /// this call belongs to.
        /// </summary>
        private async void 导航完成(bool 成功)
        {
            if (已关闭) { return; }
            页面加载中 = false;
            int 本次代次 = 页面代次;
            try
            {
                if (!成功)
                {
                    指引.Text = "支付宝官网加载失败，请检查网络后重新加载。";
                    安全记录("验证码页面加载失败", "导航未成功");
                    return;
                }
                // In login mode this tries up to six times, 300 ms apart (about 1.8 s of waiting),
                // to switch the page to verification-code login, and stops early if the page
                // changes or the window closes.
                if (登录会话规则.是登录页面(浏览器.地址))
                {
                    已进入配置 = false;
                    if (配置 != null)
                    {
                        指引.Text = "请选择可用的方式登录原收款账号。未绑定手机号可先绑定后重试，也可在登录后按官网提示使用支付密码完成安全验证。";
                        return;
                    }
                    string 切换 = null;
                    for (int i = 0; i < 6 && 本次代次 == 页面代次 && !已关闭; i++)
                    {
                        切换 = await 浏览器.选中验证码Async();
                        if (切换 == "selected") { break; }
                        await Task.Delay(300, 生命周期.Token);
                    }
                    if (已关闭 || 本次代次 != 页面代次) { return; }
                    指引.Text = 切换 == "selected"
                        ? "请在支付宝官网输入收款账号的手机号，获取并填写验证码。"
                        : 切换 == "missing"
                            ? "当前官网页面未显示验证码登录入口，请点击“重新加载”重试。"
                            : "验证码登录表单尚未显示，可再次点击官网“验证码登录”或重新加载。";
                    // The failing page content is logged only when the switch did not report
                    // "selected".
                    if (切换 != "selected") { 安全记录("官网验证码入口未自动选中", await 浏览器.获取失败页面Async()); }
                    return;
                }
                // In configuration mode, once the settings page is reached, only allowed pages
                // enable the buttons and start automation; other pages are ignored.
                if (配置 != null && 已进入配置)
                {
                    if (登录会话规则.允许导航(浏览器.地址))
                    {
                        指引.Text = "请完成公钥设置及安全验证，再点击“检查配置”。未绑定手机号可先绑定后重试，也可按官网提示使用支付密码验证。";
                        检查配置.Enabled = !正在检查配置;
                        复制公钥.Enabled = true;
                        开始自动配置();
                    }
                    return;
                }
                // 正在复核 stops overlapping session checks; a finish event that is dropped here is
                // replayed from the finally block below.
                if (!登录会话规则.允许导航(浏览器.地址) || 正在复核) { return; }
                正在复核 = true;
                try
                {
                    指引.Text = "正在确认支付宝登录状态，请稍候…";
                    CookieContainer cookies = await 浏览器.获取会话Async();
                    string 账号响应 = await 验证账号(cookies, 生命周期.Token);
                    // A navigation during the awaits makes this result stale, so it is discarded.
                    if (已关闭 || 生命周期.IsCancellationRequested || 本次代次 != 页面代次) { return; }
                    string 登录用户 = 登录会话规则.读取已登录用户(账号响应);
                    // A recognised user completes the login; in configuration mode it must equal
                    // 配置.用户ID before the settings page is opened.
                    if (登录用户 != null)
                    {
                        if (配置 != null)
                        {
                            if (!string.Equals(登录用户, 配置.用户ID, StringComparison.Ordinal))
                            {
                                指引.Text = "当前登录的支付宝与正在配置的账号不同，请在官网切换到原账号后继续。";
                                return;
                            }
                            已进入配置 = true;
                            浏览器.导航(配置.配置地址);
                            return;
                        }
                        完成.TrySetResult(cookies);
                        Close();
                        return;
                    }
                    指引.Text = "支付宝尚未确认登录，请完成官网提示的验证后点击“重新加载”。";
                    安全记录("", 账号响应);
                }
                finally
                {
                    正在复核 = false;
                    // Replays a finish event dropped during the check: for example, generation 3
                    // was captured, a new page raised it to 4 and finished while 正在复核 was true, so
                    // 4 ≠ 3 and loading is false, and the handler runs again.
                    if (!已关闭 && !页面加载中 && 本次代次 != 页面代次) { 导航完成(true); }
                }
            }
            catch (OperationCanceledException)
            {
                if (!已关闭) { Close(); }
            }
            catch (Exception ex)
            {
                if (!已关闭)
                {
                    指引.Text = "支付宝登录确认失败，请重新加载后再试。";
                    安全记录("官网验证码登录异常", ex.GetType().Name + ":" + ex.Message);
                }
            }
        }

        private async Task 检查配置Async()
        {
            // A check needs the settings page, a finished load and no other check in progress.
            if (配置 == null || !已进入配置 || 正在检查配置 || 页面加载中 || 已关闭) { return; }
            正在检查配置 = true;
            检查配置.Enabled = false;
            int 本次代次 = 页面代次;
            CancellationToken 取消 = 生命周期.Token;
            try
            {
                指引.Text = "正在检查当前应用的收款配置，请稍候…";
                CookieContainer cookies = await 浏览器.获取会话Async();
                string 账号响应 = await 验证账号(cookies, 取消);
                if (已关闭 || 取消.IsCancellationRequested || 本次代次 != 页面代次) { return; }
                string 账号 = 登录会话规则.读取已登录用户(账号响应);
                if (!string.Equals(账号, 配置.用户ID, StringComparison.Ordinal))
                {
                    指引.Text = "尚未确认原支付宝账号，请在官网完成登录或切回原账号后再检查。";
                    return;
                }
                // 验证配置 is synchronous, so it runs on the thread pool; the generation is checked
                // again afterwards, because the page may have changed meanwhile.
                bool 完成配置 = await Task.Run(() => 配置.验证配置(cookies, 取消), 取消);
                if (已关闭 || 取消.IsCancellationRequested || 本次代次 != 页面代次) { return; }
                if (!完成配置)
                {
                    指引.Text = "收款配置尚未通过检查，请继续在当前页面完成配置后再次检查。";
                    return;
                }
                完成.TrySetResult(cookies);
                Close();
            }
            catch (OperationCanceledException)
            {
                if (!已关闭) { Close(); }
            }
            catch (Exception ex)
            {
                if (!已关闭)
                {
                    指引.Text = "配置检查暂未完成，请稍后再次点击“检查配置”。";
                    安全记录("官网配置检查失败", ex.GetType().Name + ":" + ex.Message);
                }
            }
            finally
            {
                正在检查配置 = false;
                // Re-enabled only while the settings page is loaded and not loading.
                if (!已关闭) { 检查配置.Enabled = 已进入配置 && !页面加载中; }
            }
        }

        /// <summary>
        /// Sends a GET with the browser cookies, a Referer header and a 15-second timeout; a
        /// non-success status throws, which the callers' general catch turns into guidance text.
        /// </summary>
        private static async Task<string> 查询账号Async(CookieContainer cookies, CancellationToken 取消)
        {
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(
                new System.Net.Http.HttpClientHandler { CookieContainer = cookies, UseCookies = true })
            { Timeout = TimeSpan.FromSeconds(15) })
            {
                client.DefaultRequestHeaders.Referrer = new Uri("https://auth.alipay.com/");
                using (System.Net.Http.HttpResponseMessage response = await client.GetAsync("https://mrchportalweb.alipay.com/interface/login/index/queryuser", 取消))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Post-increment means calls 1 to 12 are logged and later calls return at once; exceptions
        /// from the logger are swallowed so logging can never break the flow.
        /// </summary>
        private void 安全记录(string 阶段, string 内容)
        {
            if (日志次数++ >= 12) { return; }
            try { 记录响应?.Invoke(阶段, 内容); }
            catch (Exception) { }
        }

        /// <summary>
        /// Idempotent, because both OnFormClosed and Dispose call it; it stops automation,
        /// invalidates pending steps, cancels before disposing, and completes with null, which does
        /// nothing if cookies were already set.
        /// </summary>
        private void 结束登录()
        {
            if (已关闭) { return; }
            已关闭 = true;
            停止自动配置();
            页面代次++;
            生命周期.Cancel();
            取消注册.Dispose();
            生命周期.Dispose();
            if (浏览器 != null)
            {
                浏览器.导航完成 -= 导航完成;
                浏览器.导航开始 -= 导航开始;
                浏览器.官网错误 -= 记录官网错误;
                浏览器.Dispose();
            }
            完成.TrySetResult(null);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            结束登录();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { 结束登录(); }
            base.Dispose(disposing);
        }

        private void 停止自动配置()
        {
            // The field is cleared before cancelling, so the running loop's reference check fails
            // at once, even before it observes the cancellation.
            System.Threading.CancellationTokenSource source = 自动配置取消;
            自动配置取消 = null;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
                // Draining starts only when a run was active; otherwise the earlier drain task
                // stays in place.
                停止配置任务 = 排空配置脚本Async(当前脚本任务);
            }
        }

        /// <summary>
        /// Sends a "stop" action to the page script, then waits for the last pending script call;
        /// every error is swallowed, so this task never faults.
        /// </summary>
        private async Task 排空配置脚本Async(Task<string> pending)
        {
            try { if (浏览器 is I官网配置浏览器 adapter) { await adapter.推进配置Async(配置, "stop"); } }
            catch (Exception) { }
            try { if (pending != null) { await pending; } }
            catch (Exception) { }
        }

        private async Task<bool> 手动接管Async()
        {
            // The flag keeps 开始自动配置 from restarting until retry clears it; the method returns
            // false if the window closed while waiting.
            已手动接管 = true;
            停止自动配置();
            if (!停止配置任务.IsCompleted) { 指引.Text = "正在停止自动操作，请稍候；已提交的操作仍由官网处理。"; }
            await 停止配置任务;
            return !已关闭;
        }

        private async void 转为手动配置(string 提示 = null)
        {
            if (!await 手动接管Async()) { return; }
            指引.Text = 提示 ?? "后续自动操作已停止，已提交的操作仍由官网处理。请完成设置后点击“检查配置”。";
            // Copying the key is allowed only when the settings page is loaded.
            复制公钥.Enabled = 已进入配置 && !页面加载中;
        }

        /// <summary>
        /// States reported by the page script that the loop answers by asking the script to perform
        /// that step; each runs at most once per automation run.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> 自动动作 = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        { "open-settings", "confirm-notice", "choose-key", "choose-rsa", "next-key", "next-generated", "fill-key", "submit-key", "choose-password" };

        private Task<string> 运行配置脚本(I官网配置浏览器 adapter, string action)
        {
            // Stored so 停止自动配置 can wait for the script call in flight.
            return 当前脚本任务 = adapter.推进配置Async(配置, action);
        }

        private async void 开始自动配置()
        {
            // Only one run at a time, only on the exact target settings page, and never after
            // manual takeover or during a check.
            if (!(浏览器 is I官网配置浏览器 adapter) || 已关闭 || 已手动接管 || 正在检查配置 || 自动配置取消 != null || !官网配置自动化.是目标页面(浏览器.地址, 配置)) { return; }
            // Each run owns a linked source; the finally block stops automation only if this run's
            // source is still current, so it cannot cancel a newer run.
            System.Threading.CancellationTokenSource source = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(生命周期.Token);
            自动配置取消 = source;
            System.Threading.CancellationToken token = source.Token;
            int generation = 页面代次;
            System.Collections.Generic.HashSet<string> 已执行 = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Every await is followed by this check, which fails on close, cancellation, a new
            // page, a newer run or a page that no longer matches.
            bool Current() { return !已关闭 && !token.IsCancellationRequested && generation == 页面代次 && ReferenceEquals(自动配置取消, source) && 官网配置自动化.是目标页面(浏览器.地址, 配置); }
            string lastState = null;
            DateTime progressAt = DateTime.UtcNow;
            try
            {
                指引.Text = "正在自动准备应用公钥设置，请稍候…";
                string started = await 运行配置脚本(adapter, "start");
                if (!Current()) { return; }
                // Any reply other than "started" hands control to the user straight away.
                if (started != "started") { 转为手动配置(); return; }
                while (Current())
                {
                    string state = await 运行配置脚本(adapter, "");
                    if (!Current()) { return; }
                    // progressAt moves only when the reported state changes or an action succeeds,
                    // and drives the 30-second stall check.
                    if (state != lastState) { lastState = state; progressAt = DateTime.UtcNow; }
                    // A saved setting stops automation first, so the check is not blocked by
                    // 正在检查配置 guards or by a running loop.
                    if (state == "saved") { 停止自动配置(); await 检查配置Async(); return; }
                    if (state == "manual" || state == "wrong-page" || state == "stale" || string.IsNullOrEmpty(state)) { 转为手动配置(); return; }
                    // While the user types the payment password, no action runs and the stall
                    // timeout does not apply.
                    if (state == "waiting-password") { 指引.Text = "请在支付宝官方验证框输入支付密码并点击“下一步”，完成后将自动检查配置。"; }
                    else if (自动动作.Contains(state) && !已执行.Contains(state))
                    {
                        // Before each action the logged-in account is verified again, so a
                        // switched account stops automation.
                        CookieContainer cookies = await 浏览器.获取会话Async();
                        if (!Current()) { return; }
                        string 当前账号 = 登录会话规则.读取已登录用户(await 验证账号(cookies, token));
                        if (!Current()) { return; }
                        if (!string.Equals(当前账号, 配置.用户ID, StringComparison.Ordinal)) { 转为手动配置("当前支付宝账号尚未确认或已经切换，自动配置已停止，请切回原账号后重新加载。"); return; }
                        // After the key has been submitted, only choosing password verification
                        // may still run automatically.
                        if (已执行.Contains("submit-key") && state != "choose-password") { 转为手动配置(); return; }
                        string acted = await 运行配置脚本(adapter, state);
                        if (!Current()) { return; }
                        // "stale" and "waiting-page" replies leave the step unmarked, so it is
                        // retried on the next poll.
                        if (acted == "acted") { 已执行.Add(state); progressAt = DateTime.UtcNow; 指引.Text = state == "submit-key" ? "公钥已提交，正在等待支付宝安全验证…" : "正在自动准备应用公钥设置，请稍候…"; }
                        else if (acted != "stale" && acted != "waiting-page") { 转为手动配置(); return; }
                    }
                    // For example, a state that is still unchanged 30 s after the last progress
                    // hands control to the user and logs the stop.
                    if (state != "waiting-password" && DateTime.UtcNow - progressAt > TimeSpan.FromSeconds(30)) { 转为手动配置(); 安全记录("官网自动配置停止", "页面未推进；保留手动操作"); return; }
                    // Polls every 500 ms; cancelling the token ends the delay with
                    // OperationCanceledException, which ends the run quietly.
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                if (Current()) { 转为手动配置(); 安全记录("官网自动配置停止", ex.GetType().Name); }
            }
            finally { if (ReferenceEquals(自动配置取消, source)) { 停止自动配置(); } }
        }
    }

    internal sealed class 官网配置流程
    {
        internal string 应用ID { get; }
        internal string 配置地址 { get; }
        internal string 用户ID { get; }
        internal string 应用公钥 { get; }
        internal Func<CookieContainer, CancellationToken, bool> 验证配置 { get; }

        internal 官网配置流程(string appId, string 用户ID, string 应用公钥, Func<CookieContainer, CancellationToken, bool> 验证配置)
        {
            // All three values are required; 验证配置 must be non-null too, because 检查配置Async calls it
            // directly.
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(用户ID) || string.IsNullOrWhiteSpace(应用公钥))
            { throw new ArgumentException("支付宝配置需要当前应用、账号和应用公钥"); }
            this.验证配置 = 验证配置 ?? throw new ArgumentNullException(nameof(验证配置));
            this.用户ID = 用户ID;
            应用ID = appId;
            this.应用公钥 = 应用公钥;
            // appId is percent-escaped, so its characters cannot change the path or add query
            // parameters.
            配置地址 = "https://open.alipay.com/develop/isv/sub/setting?appId=" + Uri.EscapeDataString(appId);
        }

    }

    internal static class 官网配置自动化
    {
        /// <summary>
        /// Read once when the type is first used; a missing resource throws here, which surfaces as
        /// a TypeInitializationException.
        /// </summary>
        private static readonly string 脚本 = 读取脚本();

        private static string 读取脚本()
        {
            using (System.IO.Stream stream = typeof(官网配置自动化).Assembly.GetManifestResourceStream("支付宝网页登录.官网配置自动化.js"))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream ?? throw new InvalidOperationException("官网配置脚本缺失")))
            { return reader.ReadToEnd(); }
        }

        internal static bool 是目标页面(string 地址, 官网配置流程 配置)
        {
            // Only an absolute https address on open.alipay.com with the default port and no user
            // info passes.
            if (配置 == null || !Uri.TryCreate(地址, UriKind.Absolute, out Uri uri) || uri.Scheme != "https" || uri.Host != "open.alipay.com" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) { return false; }
            if (uri.AbsolutePath != "/develop/isv/sub/setting" && uri.AbsolutePath != "/develop/pm/sub/setting") { return false; }
            int 次数 = 0;
            // Parameters are decoded form-style, with '+' read as a space, before comparing.
            foreach (string part in uri.Query.TrimStart('?').Split('&'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (Uri.UnescapeDataString(pair[0].Replace("+", " ")) != "appId") { continue; }
                // An appId with no value or a different value rejects the address outright.
                if (pair.Length != 2 || Uri.UnescapeDataString(pair[1].Replace("+", " ")) != 配置.应用ID) { return false; }
                次数++;
            }
            // Exactly one matching appId is needed: "appId=A&appId=A" counts 2 and fails.
            return 次数 == 1;
        }

        internal static string 创建脚本(官网配置流程 配置, string 动作, string 标识)
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Arguments are JSON-serialised so quotes and backslashes in them stay string
            // literals; a null action becomes an empty string.
            return 脚本 + "(" + serializer.Serialize(配置.应用ID) + "," + serializer.Serialize(配置.应用公钥) + "," + serializer.Serialize(动作 ?? "") + "," + serializer.Serialize(标识) + ")";
        }
    }

    internal static class 支付宝浏览器依赖
    {
        internal static Task 准备Async(CancellationToken 取消, Action<string> 更新状态)
        {
            // Dependencies are looked up in the program directory first, then in a per-user cache
            // under local application data.
            string programDir = System.IO.Path.GetDirectoryName(typeof(支付宝浏览器依赖).Assembly.Location);
            string cacheDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalbeTia", "AlipayWebLogin", "WebView2");
            return 浏览器组件.WebView2依赖加载.准备Async(取消, 更新状态, new[] { programDir, cacheDir });
        }
    }

    public static class 支付宝网页登录入口
    {
        /// <summary>在 UI 线程显示官网风格的登录窗口；成功后返回可复用的 Cookie。</summary>
        public static Task<CookieContainer> 登录Async(IntPtr 所有者句柄, CancellationToken 取消, Action<string, string> 记录响应)
        {
            // Windows Forms and the embedded browser need an STA thread, so any other thread fails
            // before a window is created.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException("支付宝网页登录必须在界面线程创建");
            }
            取消.ThrowIfCancellationRequested();
            官网登录窗口 form = new 官网登录窗口(取消, 记录响应);
            // A zero owner handle shows an unowned window; otherwise the window is owned by the
            // caller's native window.
            if (所有者句柄 == IntPtr.Zero) { form.Show(); }
            else { form.Show(new 原窗口(所有者句柄)); }
            return form.完成任务;
        }

        public static Task<CookieContainer> 配置Async(IntPtr 所有者句柄, CancellationToken 取消, Action<string, string> 记录响应, string appId, string 用户ID, string 应用公钥, Func<CookieContainer, CancellationToken, bool> 验证配置)
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException("支付宝官网配置必须在界面线程创建");
            }
            取消.ThrowIfCancellationRequested();
            官网登录窗口 form = new 官网登录窗口(取消, 记录响应, new 官网配置流程(appId, 用户ID, 应用公钥, 验证配置));
            if (所有者句柄 == IntPtr.Zero) { form.Show(); }
            else { form.Show(new 原窗口(所有者句柄)); }
            return form.完成任务;
        }

        /// <summary>
        /// Wraps a raw native handle so it can serve as the owner passed to Form.Show.
        /// </summary>
        private sealed class 原窗口 : IWin32Window
        {
            public IntPtr Handle { get; private set; }
            internal 原窗口(IntPtr handle) { Handle = handle; }
        }
    }
}
