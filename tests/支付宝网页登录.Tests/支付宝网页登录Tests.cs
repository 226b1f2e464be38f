using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Xunit;
using 支付宝网页登录;

/// <summary>
/// 所有窗口都在同一个 STA 线程上运行：Mono 的 WindowsFormsSynchronizationContext 把 await 的后续投递给
/// 进程里第一个界面线程，那个线程必须一直在处理消息。全部测试结束后线程退出。
/// </summary>
public sealed class 界面线程 : IDisposable
{
    /// <summary>
    /// Every action added here runs on the one STA thread, in the order it was added.
    /// </summary>
    public readonly BlockingCollection<Action> 队列 = new BlockingCollection<Action>();
    readonly Thread 线程;

    public 界面线程()
    {
        // The loop ends only after CompleteAdding. Background so a stuck action cannot keep the
        // test process alive.
        线程 = new Thread(() => { foreach (var 动作 in 队列.GetConsumingEnumerable()) 动作(); }) { IsBackground = true };
        线程.SetApartmentState(ApartmentState.STA);
        线程.Start();
    }

    /// <summary>
    /// Join waits for the running action, which can be an Application.Run, so a window that never
    /// closes blocks disposal until its safety timer fires.
    /// </summary>
    public void Dispose() { 队列.CompleteAdding(); 线程.Join(); }
}

public class 支付宝网页登录Tests : IClassFixture<界面线程>
{
    readonly BlockingCollection<Action> 界面队列;
    /// <summary>
    /// xUnit shares the class fixture across all tests here, so every window below uses the same UI
    /// thread.
    /// </summary>
    public 支付宝网页登录Tests(界面线程 线程) { 界面队列 = 线程.队列; }

    const string 用户 = "2088000000000001";
    const string 应用 = "2021000000000002";
    const string 公钥 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA";

    /// <summary>
    /// 开放平台设置页的替身：按步骤给出可见元素，点击推进到下一步；输入密码一步在被读取三次后自行完成。
    /// </summary>
    const string 替身页面 = @"
var window = this;
var Event = function (type) { this.type = type; };
var location = { hostname: '', search: '' };
var page = { step: 0, reads: 0, log: [] };
function el(tag, text, props) {
  var e = { tagName: tag, innerText: text, className: '', value: '', type: '', attrs: {},
    getAttribute: function (n) { return this.attrs[n] === undefined ? null : this.attrs[n]; },
    getClientRects: function () { return [1]; },
    click: function () { page.log.push('click:' + text); if (this.next !== undefined) page.step = this.next; },
    dispatchEvent: function (ev) { page.log.push(ev.type); } };
  for (var k in props) e[k] = props[k];
  return e;
}
var key = el('TEXTAREA', '', {});
function elements() {
  switch (page.step) {
    case 0: return [el('DIV', '接口加签方式 未设置', {}), el('BUTTON', '设置', { next: 1 })];
    case 1: return [el('BUTTON', '我知道了', { next: 2 })];
    case 2: return [el('LABEL', '证书', {}), el('LABEL', '公钥', { next: 3 })];
    case 3: return [el('LABEL', '公钥', { className: 'radio checked' }), el('SPAN', 'RSA2(SHA256)', { attrs: { role: 'radio' }, next: 4 })];
    case 4: return [el('LABEL', '公钥', { className: 'radio checked' }), el('SPAN', 'RSA2(SHA256)', { attrs: { role: 'radio', 'aria-checked': 'true' } }), el('BUTTON', '下一步', { next: 5 })];
    case 5: return [el('P', '请使用密钥工具生成密钥', {}), el('BUTTON', '下一步', { next: 6 })];
    case 6: return [key, el('BUTTON', '保存设置', { next: 7 })];
    case 7: return [el('A', '支付密码', { next: 8 })];
    case 8: if (++page.reads > 3) page.step = 9; return [el('INPUT', '', { type: 'password' })];
    default: return [el('DIV', '设置成功', {})];
  }
}
var document = {
  querySelectorAll: function () { return elements(); },
  get body() { return { innerText: elements().map(function (e) { return e.innerText; }).join(' ') }; }
};";

    /// <summary>登录浏览器的替身：导航立即完成；打开登录页后模拟用户完成登录，跳到支付宝首页；配置脚本在 Jint 里对替身页面执行。</summary>
    sealed class 替身浏览器 : I登录浏览器, I官网配置浏览器
    {
        public readonly Engine 引擎 = new Engine();
        public readonly List<string> 导航记录 = new List<string>();
        public readonly List<string> 脚本应答 = new List<string>();
        string 脚本标识;
        public 替身浏览器() { 引擎.Execute(替身页面); }
        public Control 控件 { get; } = new Panel();
        public string 地址 { get; private set; } = "";
        public event Action 导航开始;
        public event Action<bool> 导航完成;
        public event Action<string> 官网错误 { add { } remove { } }
        public Task 初始化Async(CancellationToken 取消) => Task.CompletedTask;
        public void 导航(string 新地址)
        {
            导航记录.Add(新地址);
            地址 = 新地址;
            导航开始?.Invoke();
            // Completion is posted, not raised inline, so subscribers see 导航 return before 导航完成
            // fires.
            控件.BeginInvoke((Action)(() =>
            {
                导航完成?.Invoke(true);
                // A second post stands in for the user finishing login, so a successful run
                // records exactly two navigations: the login page, then the home page.
                if (登录会话规则.是登录页面(新地址)) 控件.BeginInvoke((Action)(() => 导航("https://b.alipay.com/home")));
            }));
        }
        public Task<string> 选中验证码Async() => Task.FromResult("selected");
        public Task<CookieContainer> 获取会话Async()
        {
            var 容器 = new CookieContainer();
            容器.Add(new Cookie("ALIPAYJSESSIONID", "会话", "/", ".alipay.com"));
            return Task.FromResult(容器);
        }
        public Task<string> 获取失败页面Async() => Task.FromResult("{}");
        public Task<string> 推进配置Async(官网配置流程 配置, string 动作)
        {
            // The script runs only while the address is the target settings page, as the script
            // test checks.
            if (!官网配置自动化.是目标页面(地址, 配置)) return Task.FromResult("wrong-page");
            // "start" issues a fresh token; the script answers "stale" to any other token.
            if (动作 == "start") 脚本标识 = Guid.NewGuid().ToString("N");
            var 执行标识 = 脚本标识;
            // The token is cleared after this call has captured it, so the stop call itself still
            // carries a valid token and every later call carries null.
            if (动作 == "stop") 脚本标识 = null;
            var 网址 = new Uri(地址);
            var 序列化 = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The script reads hostname and appId from location, so location is synced to the
            // current address before each evaluation.
            引擎.Execute("location.hostname = " + 序列化.Serialize(网址.Host) + "; location.search = " + 序列化.Serialize(网址.Query) + ";");
            var 应答 = 引擎.Evaluate(官网配置自动化.创建脚本(配置, 动作, 执行标识)).AsString();
            // The tests read this list under the same lock.
            lock (脚本应答) 脚本应答.Add(动作 + "→" + 应答);
            return Task.FromResult(应答);
        }
        public void Dispose() { }
    }

    /// <summary>
    /// This is the reply shape 读取已登录用户 accepts; success must be the boolean true, because the
    /// string "true" yields null.
    /// </summary>
    static Task<string> 账号应答(string 用户ID) => Task.FromResult(
        "{\"success\":true,\"data\":{\"isLogin\":true,\"userId\":\"" + 用户ID + "\"}}");

    /// <summary>在界面线程上创建并运行窗口（替身也须在该线程创建），直到窗口关闭。</summary>
    CookieContainer 运行窗口(Func<官网登录窗口> 创建)
    {
        CookieContainer 结果 = null;
        Exception 错误 = null;
        var 完成 = new ManualResetEventSlim();
        界面队列.Add(() =>
        {
            try
            {
                var 窗 = 创建();
                // Safety net: a flow that stalls is closed after 30 s, so it fails the assertion
                // below instead of hanging the shared UI thread.
                var 保险 = new System.Windows.Forms.Timer { Interval = 30000 };
                保险.Tick += (s, e) => { 保险.Stop(); 窗.Close(); };
                保险.Start();
                Application.Run(窗);
                保险.Dispose();
                // A window closed by the timer or by a test without finishing leaves 完成任务
                // incomplete.
                Assert.True(窗.完成任务.IsCompleted);
                结果 = 窗.完成任务.Result;
            }
            catch (Exception e) { 错误 = e; }
            finally { 完成.Set(); }
        });
        完成.Wait();
        // Rethrown on the test thread; the UI-thread exception is kept as the inner exception for
        // its stack trace.
        if (错误 != null) throw new Exception(错误.Message, 错误);
        return 结果;
    }

    [Fact]
    public void 登录_验证码登录后确认账号并返回会话Cookie()
    {
        替身浏览器 浏览器 = null;
        var 日志 = new List<string>();
        // The double is assigned inside the factory so that it is created on the UI thread.
        var cookies = 运行窗口(() => new 官网登录窗口(CancellationToken.None, (阶段, 内容) => 日志.Add(阶段 + 内容), 浏览器 = new 替身浏览器(), (c, t) => 账号应答(用户)));
        Assert.NotNull(cookies);
        Assert.Equal("会话", cookies.GetCookies(new Uri("https://auth.alipay.com/"))["ALIPAYJSESSIONID"].Value);
        Assert.Equal(new[] { 登录会话规则.登录地址, "https://b.alipay.com/home" }, 浏览器.导航记录);
        // A successful login reports no stage.
        Assert.Empty(日志);
    }

    [Fact]
    public void 登录_账号未确认时不返回Cookie_关闭后结果为空()
    {
        var 日志 = new List<string>();
        官网登录窗口 窗口 = null;
        var cookies = 运行窗口(() =>
        {
            // The report closes the window through a post, so Close runs after the callback
            // returns. 窗口 is set before any report can arrive.
            窗口 = new 官网登录窗口(CancellationToken.None, (阶段, 内容) => { 日志.Add(内容); 窗口.BeginInvoke((Action)窗口.Close); }, new 替身浏览器(),
                (c, t) => Task.FromResult("{\"success\":true,\"data\":{\"isLogin\":false}}"));
            return 窗口;
        });
        Assert.Null(cookies);
        Assert.Contains("{\"success\":true,\"data\":{\"isLogin\":false}}", 日志);
    }

    [Fact]
    public void 配置_登录原账号后自动完成公钥设置并通过检查()
    {
        替身浏览器 浏览器 = null;
        int 检查次数 = 0;
        var 配置 = new 官网配置流程(应用, 用户, 公钥, (c, t) => { Interlocked.Increment(ref 检查次数); return true; });
        var cookies = 运行窗口(() => new 官网登录窗口(CancellationToken.None, (阶段, 内容) => { }, 浏览器 = new 替身浏览器(), (c, t) => 账号应答(用户), null, null, 配置));

        Assert.NotNull(cookies);
        // The check delegate must run exactly once after the key is saved.
        Assert.Equal(1, 检查次数);
        // Index 2 follows the login page and the home page.
        Assert.Equal(配置.配置地址, 浏览器.导航记录[2]);
        Assert.Equal(公钥, 浏览器.引擎.Evaluate("key.value").AsString());
        var 点击 = 浏览器.引擎.Evaluate("page.log.join('|')").AsString();
        // Matches the double's steps 0 to 8 in order; "input|change" are the events dispatched
        // while the public key is written into the textarea.
        Assert.Equal("click:设置|click:我知道了|click:公钥|click:RSA2(SHA256)|click:下一步|click:下一步|input|change|click:保存设置|click:支付密码", 点击);
        lock (浏览器.脚本应答)
        {
            Assert.Equal("start→started", 浏览器.脚本应答[0]);
            // Step 8 keeps showing the password box until it has been read more than three times,
            // so the flow polls at least once in this state.
            Assert.Contains("→waiting-password", string.Join(",", 浏览器.脚本应答));
            Assert.Contains("→saved", string.Join(",", 浏览器.脚本应答));
        }
    }

    [Fact]
    public void 配置_登录的不是原账号时不进入设置页()
    {
        替身浏览器 浏览器 = null;
        var 配置 = new 官网配置流程(应用, 用户, 公钥, (c, t) => true);
        官网登录窗口 窗口 = null;
        var cookies = 运行窗口(() =>
        {
            窗口 = new 官网登录窗口(CancellationToken.None, (阶段, 内容) => { }, 浏览器 = new 替身浏览器(), (c, t) =>
            {
                // The nested post queues the close one message round later than a single post
                // would.
                窗口.BeginInvoke((Action)(() => 窗口.BeginInvoke((Action)窗口.Close)));
                // A different user from 用户 must stop the flow before the settings page.
                return 账号应答("2088999999999999");
            }, null, null, 配置);
            return 窗口;
        });
        Assert.Null(cookies);
        Assert.DoesNotContain(配置.配置地址, 浏览器.导航记录);
    }

    [Fact]
    public void 配置脚本_口令不符为stale_停止后失效_非设置页为wrong_page_无匹配为manual()
    {
        var 引擎 = new Engine();
        // Preset to the target host and appId so the script treats this as the settings page.
        引擎.Execute(替身页面 + "location.hostname = 'open.alipay.com'; location.search = '?appId=" + 应用 + "';");
        var 配置 = new 官网配置流程(应用, 用户, 公钥, (c, t) => true);
        string 运行(string 动作, string 口令) => 引擎.Evaluate(官网配置自动化.创建脚本(配置, 动作, 口令)).AsString();
        // Before "start" there is no valid token.
        Assert.Equal("stale", 运行("", "a"));
        Assert.Equal("started", 运行("start", "a"));
        Assert.Equal("open-settings", 运行("", "a"));
        Assert.Equal("stale", 运行("", "b"));
        // An action that does not match the current step returns "waiting-page" and clicks
        // nothing.
        Assert.Equal("waiting-page", 运行("confirm-notice", "a"));
        Assert.Equal("acted", 运行("open-settings", "a"));
        Assert.Equal("confirm-notice", 运行("", "a"));
        // An unknown page with no matching element needs manual handling.
        引擎.Execute("page.step = 100; elements = function () { return [el('DIV', '别的页面', {})]; };");
        Assert.Equal("manual", 运行("", "a"));
        // An appId mismatch is "wrong-page" even with a valid token.
        引擎.Execute("location.search = '?appId=1';");
        Assert.Equal("wrong-page", 运行("", "a"));
        运行("stop", "a");
        Assert.Equal("stale", 运行("", "a"));
    }

    [Fact]
    public void 规则_登录导航_账号应答_配置参数和目标页面()
    {
        Assert.True(登录会话规则.允许导航("https://b.alipay.com/x"));
        Assert.True(登录会话规则.允许导航("https://login.taobao.com/"));
        // Only https on the default port, with an exact host match, is allowed.
        Assert.False(登录会话规则.允许导航("http://b.alipay.com/"));
        Assert.False(登录会话规则.允许导航("https://alipay.com.evil.example/"));
        Assert.False(登录会话规则.允许导航("https://b.alipay.com:8443/"));
        Assert.True(登录会话规则.是登录页面(登录会话规则.登录地址));
        // The taobao login page is allowed for navigation but does not count as the login page.
        Assert.False(登录会话规则.是登录页面("https://login.taobao.com/login/"));
        Assert.Equal(用户, 登录会话规则.读取已登录用户(账号应答(用户).Result));
        Assert.Null(登录会话规则.读取已登录用户("{\"success\":\"true\",\"data\":{\"isLogin\":true,\"userId\":\"1\"}}"));
        Assert.Null(登录会话规则.读取已登录用户("不是 JSON"));

        Assert.Throws<ArgumentException>(() => new 官网配置流程(" ", 用户, 公钥, (c, t) => true));
        Assert.Throws<ArgumentNullException>(() => new 官网配置流程(应用, 用户, 公钥, null));
        var 配置 = new 官网配置流程("a&b", 用户, 公钥, (c, t) => true);
        // appId is URL-encoded: "a&b" becomes "a%26b".
        Assert.Equal("https://open.alipay.com/develop/isv/sub/setting?appId=a%26b", 配置.配置地址);
        Assert.True(官网配置自动化.是目标页面(配置.配置地址, 配置));
        // The other path variant and extra query parameters are accepted. A repeated appId is
        // rejected (next line).
        Assert.True(官网配置自动化.是目标页面("https://open.alipay.com/develop/pm/sub/setting?x=1&appId=a%26b", 配置));
        Assert.False(官网配置自动化.是目标页面(配置.配置地址 + "&appId=a%26b", 配置));
        Assert.False(官网配置自动化.是目标页面("https://open.alipay.com/develop/other?appId=a%26b", 配置));
        Assert.False(官网配置自动化.是目标页面("https://open.alipay.com:444/develop/isv/sub/setting?appId=a%26b", 配置));
    }
}
