/*
 * Hosts a WebView2 login page that can only go to HTTPS alipay.com or taobao.com hosts on the
 * default port, and turns its state into events and session data for the caller. 初始化Async must
 * finish before 导航, the script methods or 获取会话Async are called, because they all use CoreWebView2.
 * During setup it blocks permissions, downloads and pop-ups, and injects a script that posts
 * visible error text back as web messages, which arrive as 官网错误. The NavigationStarting and
 * NavigationCompleted handlers share 当前导航, so only the latest allowed navigation reports
 * completion. At the end, alipay-domain cookies can be copied into a CookieContainer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace 支付宝网页登录
{
    /// <summary>
    /// Pure checks and constants shared by the browser's event handlers and by callers; none of
    /// them touch the WebView.
    /// </summary>
    internal static class 登录会话规则
    {
        internal const string 登录地址 = "https://auth.alipay.com/login/index.htm";
        internal const string 账号地址 =
            "https://mrchportalweb.alipay.com/interface/login/index/queryuser";

        internal const string 验证码切换脚本 =
            "(() => {\n" +
            " const visible = e => e && e.getClientRects().length > 0 && !['hidden','collapse'].includes(getComputedStyle(e).visibility);\n" +
            " const tab = document.querySelector('#J-loginMethod-tabs [data-status=\"show_sms_login\"]');\n" +
            " if (!visible(tab)) return 'missing';\n" +
            " if (!tab.classList.contains('active')) tab.click();\n" +
            " return tab.classList.contains('active') && visible(document.querySelector('#J-sms-account'))\n" +
            "   && visible(document.querySelector('#J-input-sms')) ? 'selected' : 'pending';\n" +
            "})()";

        /// <summary>
        /// Matches the bare domain or any subdomain. Null is treated as empty and fails. The suffix
        /// needs its leading dot, so "evil-alipay.com" is rejected while "auth.alipay.com" passes.
        /// </summary>
        internal static bool 是支付宝域名(string 主机)
        {
            return string.Equals(主机, "alipay.com", StringComparison.OrdinalIgnoreCase) ||
                (主机 ?? "").EndsWith(".alipay.com", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool 允许导航(string 地址)
        {
            Uri uri;
            return Uri.TryCreate(地址, UriKind.Absolute, out uri) &&
                uri.Scheme == Uri.UriSchemeHttps &&
                string.IsNullOrEmpty(uri.UserInfo) &&
                uri.IsDefaultPort &&
                (是支付宝域名(uri.Host) ||
                    uri.Host.Equals("taobao.com", StringComparison.OrdinalIgnoreCase) ||
                    uri.Host.EndsWith(".taobao.com", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Narrower than 允许导航: taobao hosts are excluded and the path must start with "/login/".
        /// The path of 登录地址, "/login/index.htm", passes.
        /// </summary>
        internal static bool 是登录页面(string 地址)
        {
            Uri uri;
            return 允许导航(地址) && Uri.TryCreate(地址, UriKind.Absolute, out uri) &&
                是支付宝域名(uri.Host) &&
                uri.AbsolutePath.StartsWith("/login/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the userId only when top-level "success" is boolean true, "data" is an object,
        /// its "isLogin" is boolean true, and "userId" is a non-blank string. A numeric userId, or
        /// "success" given as the string "true", yields null. Malformed JSON surfaces as
        /// ArgumentException and also yields null.
        /// </summary>
        internal static string 读取已登录用户(string json)
        {
            try
            {
                Dictionary<string, object> body = new JavaScriptSerializer()
                    .DeserializeObject(json) as Dictionary<string, object>;
                object success;
                object data;
                if (body == null || !body.TryGetValue("success", out success) ||
                    !(success is bool) || !(bool)success || !body.TryGetValue("data", out data))
                {
                    return null;
                }
                Dictionary<string, object> payload = data as Dictionary<string, object>;
                object isLogin;
                object userValue;
                if (payload == null || !payload.TryGetValue("isLogin", out isLogin) ||
                    !(isLogin is bool) || !(bool)isLogin ||
                    !payload.TryGetValue("userId", out userValue))
                {
                    return null;
                }
                string user = userValue as string;
                return string.IsNullOrWhiteSpace(user) ? null : user;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
    }

    internal interface I登录浏览器 : IDisposable
    {
        Control 控件 { get; }
        string 地址 { get; }
        event Action 导航开始;
        event Action<bool> 导航完成;
        event Action<string> 官网错误;
        Task 初始化Async(CancellationToken 取消);
        void 导航(string 地址);
        Task<string> 选中验证码Async();
        Task<CookieContainer> 获取会话Async();
        Task<string> 获取失败页面Async();
    }

    internal interface I官网配置浏览器
    {
        Task<string> 推进配置Async(官网配置流程 配置, string 动作);
    }

    /// <summary>
    /// Single WebView2-backed implementation of both interfaces. 配置脚本标识 links the start, step and
    /// stop calls of one configuration run.
    /// </summary>
    internal sealed class 登录浏览器 : I登录浏览器, I官网配置浏览器
    {
        private readonly WebView2 浏览器 = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Id of the most recent navigation that passed the filter. Completions carrying any other
        /// id are dropped.
        /// </summary>
        private ulong 当前导航;
        /// <summary>
        /// Set to a new token on "start" and cleared on "stop"; other actions reuse whatever value
        /// it holds.
        /// </summary>
        private string 配置脚本标识;
        public Control 控件 { get { return 浏览器; } }
        /// <summary>
        /// Empty string before anything has loaded.
        /// </summary>
        public string 地址 { get { return 浏览器.Source == null ? "" : 浏览器.Source.AbsoluteUri; } }
        public event Action 导航开始;
        public event Action<bool> 导航完成;
        public event Action<string> 官网错误;

        /// <summary>
        /// Cancellation is checked after each await because the WebView2 calls take no token. Each
        /// call gets a uniquely named in-private profile, so no cookies or storage carry over from
        /// earlier logins, even though the user data folder is shared.
        /// </summary>
        public async Task 初始化Async(CancellationToken 取消)
        {
            await 浏览器组件.浏览器运行时准备.确保可用Async(取消);
            string root = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "renvonix", "支付宝网页登录");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                null, root, null);
            取消.ThrowIfCancellationRequested();
            CoreWebView2ControllerOptions options = env.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "Login" + Guid.NewGuid().ToString("N");
            options.IsInPrivateModeEnabled = true;
            await 浏览器.EnsureCoreWebView2Async(env, options);
            取消.ThrowIfCancellationRequested();
            CoreWebView2 core = 浏览器.CoreWebView2;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Every permission request is denied and every download is cancelled, without
            // prompting.
            core.PermissionRequested += delegate(object _,
                CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = CoreWebView2PermissionState.Deny;
            };
            core.DownloadStarting += delegate(object _,
                CoreWebView2DownloadStartingEventArgs e)
            {
                e.Cancel = true;
            };
            // A blocked navigation is cancelled before 当前导航 or 导航开始 change, so the caller never
            // sees it start or complete.
            core.NavigationStarting += delegate(object _,
                CoreWebView2NavigationStartingEventArgs e)
            {
                if (!登录会话规则.允许导航(e.Uri))
                {
                    e.Cancel = true;
                    return;
                }
                当前导航 = e.NavigationId;
                if (导航开始 != null) 导航开始();
            };
            // Pop-ups never open a window; an allowed target loads in this same view instead, and
            // NavigationStarting then filters it again.
            core.NewWindowRequested += delegate(object _,
                CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
                if (登录会话规则.允许导航(e.Uri)) core.Navigate(e.Uri);
            };
            // When a redirect supersedes a navigation, the older id no longer matches 当前导航 and its
            // completion is ignored.
            浏览器.NavigationCompleted += delegate(object _,
                CoreWebView2NavigationCompletedEventArgs e)
            {
                if (e.NavigationId == 当前导航 && 导航完成 != null) 导航完成(e.IsSuccess);
            };
            // Only messages from login pages are read. The body must be an object with kind
            // "alipay-login-error" and a string text. Text is capped at 2000 characters again on
            // this side, and malformed JSON is swallowed.
            core.WebMessageReceived += delegate(object _,
                CoreWebView2WebMessageReceivedEventArgs e)
            {
                if (!登录会话规则.是登录页面(e.Source)) return;
                try
                {
                    Dictionary<string, object> body = new JavaScriptSerializer()
                        .DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                    object kindValue;
                    object textValue;
                    if (body != null && body.TryGetValue("kind", out kindValue) &&
                        kindValue as string == "alipay-login-error" &&
                        body.TryGetValue("text", out textValue) && textValue is string)
                    {
                        string text = (string)textValue;
                        if (!string.IsNullOrWhiteSpace(text) && 官网错误 != null)
                        {
                            官网错误(text.Substring(0, Math.Min(text.Length, 2000)));
                        }
                    }
                }
                catch (ArgumentException) { }
            };
            // Runs on every new document. It joins the visible ".sl-error-text" texts and posts
            // them only when they change. DOM mutations are batched into one report 200 ms later,
            // so a burst of changes sends at most one message.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "(() => {\n" +
                " let previous = ''; let scheduled = false;\n" +
                " const report = () => {\n" +
                "   scheduled = false;\n" +
                "   const text = Array.from(document.querySelectorAll('.sl-error-text'))\n" +
                "     .filter(e => e.getClientRects().length > 0).map(e => e.innerText.trim()).filter(Boolean).join('\\n').slice(0, 2000);\n" +
                "   if (text && text !== previous) { previous = text; window.chrome.webview.postMessage({kind:'alipay-login-error',text}); }\n" +
                " };\n" +
                " const start = () => { report(); new MutationObserver(() => { if (!scheduled) { scheduled=true; setTimeout(report,200); } }).observe(document.documentElement,{childList:true,subtree:true,characterData:true,attributes:true}); };\n" +
                " if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded',start,{once:true}); else start();\n" +
                "})()");
        }

        /// <summary>
        /// Throws if called before 初始化Async has created CoreWebView2.
        /// </summary>
        public void 导航(string 地址) { 浏览器.CoreWebView2.Navigate(地址); }

        /// <summary>
        /// The token is read before "stop" clears it, so the stop script still receives the run's
        /// token. For example, start makes token A, a step sends A, stop sends A and then resets
        /// the field to null. ExecuteScriptAsync returns JSON, so the script's string result is
        /// unwrapped here.
        /// </summary>
        public async Task<string> 推进配置Async(官网配置流程 配置, string 动作)
        {
            if (!官网配置自动化.是目标页面(地址, 配置))
                return "wrong-page";
            if (动作 == "start") 配置脚本标识 = Guid.NewGuid().ToString("N");
            string 执行标识 = 配置脚本标识;
            if (动作 == "stop") 配置脚本标识 = null;
            string 返回 = await 浏览器.ExecuteScriptAsync(
                官网配置自动化.创建脚本(配置, 动作, 执行标识));
            return new JavaScriptSerializer().Deserialize<string>(返回);
        }

        /// <summary>
        /// The result is "missing" when the SMS tab is not visible, and "selected" when the tab is
        /// active and both SMS fields are visible. It is "pending" otherwise, which can happen
        /// right after the click in the same run, before the fields render.
        /// </summary>
        public async Task<string> 选中验证码Async()
        {
            string 返回 = await 浏览器.ExecuteScriptAsync(
                "(() => {\n" +
                " const visible = e => e && e.getClientRects().length > 0 && !['hidden','collapse'].includes(getComputedStyle(e).visibility);\n" +
                " const tab = document.querySelector('#J-loginMethod-tabs [data-status=\"show_sms_login\"]');\n" +
                " if (!visible(tab)) return 'missing';\n" +
                " if (!tab.classList.contains('active')) tab.click();\n" +
                " return tab.classList.contains('active') && visible(document.querySelector('#J-sms-account'))\n" +
                "   && visible(document.querySelector('#J-input-sms')) ? 'selected' : 'pending';\n" +
                "})()");
            return new JavaScriptSerializer().Deserialize<string>(返回);
        }

        public async Task<CookieContainer> 获取会话Async()
        {
            // Allows 1000 cookies in total and 100 per domain, each up to 8192 bytes.
            CookieContainer 容器 = new CookieContainer(1000, 100, 8192);
            foreach (CoreWebView2Cookie item in await 浏览器.CoreWebView2.CookieManager.GetCookiesAsync(null))
            {
                // The leading dot is trimmed so domain cookies like ".alipay.com" pass the
                // exact-match check; cookies for any other domain are skipped.
                if (!登录会话规则.是支付宝域名(item.Domain.TrimStart('.'))) continue;
                try
                {
                    Cookie cookie = new Cookie(item.Name, item.Value, item.Path, item.Domain)
                    {
                        Secure = item.IsSecure,
                        HttpOnly = item.IsHttpOnly
                    };
                    // Session cookies keep no expiry, so they stay session cookies in the
                    // container.
                    if (!item.IsSession) cookie.Expires = item.Expires;
                    容器.Add(cookie);
                }
                catch (CookieException) { }
            }
            return 容器;
        }

        /// <summary>
        /// Unlike the other script calls, the raw ExecuteScriptAsync result is returned. It is a
        /// JSON string literal that itself contains the stringified diagnostic object, so callers
        /// must decode it twice.
        /// </summary>
        public async Task<string> 获取失败页面Async()
        {
            return await 浏览器.ExecuteScriptAsync(
                "(() => {\n" +
                " const visible = e => !!e && e.getClientRects().length > 0 && !['hidden','collapse'].includes(getComputedStyle(e).visibility);\n" +
                " const tab = document.querySelector('#J-loginMethod-tabs [data-status=\"show_sms_login\"]');\n" +
                " return JSON.stringify({title:document.title,path:location.pathname,\n" +
                "   smsTabPresent:!!tab,smsTabVisible:visible(tab),smsTabSelected:!!tab && tab.classList.contains('active'),\n" +
                "   smsAccountVisible:visible(document.querySelector('#J-sms-account')),smsCodeVisible:visible(document.querySelector('#J-input-sms')),\n" +
                "   errors:Array.from(document.querySelectorAll('.sl-error-text')).map(x=>x.innerText),code:typeof ERRORCODE==='string'?ERRORCODE:null});\n" +
                "})()");
        }

        public void Dispose() { 浏览器.Dispose(); }
    }
}
