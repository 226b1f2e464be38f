/*
 * Hosts a WebView2 inside a UserControl that has a toolbar, a status bar and a retry button, and
 * creates the view only after the control is first shown. 准备Async awaits dependency preparation
 * off the UI thread and then runs 装入网页Async, which builds the environment and view, turns off
 * page-to-host features, and limits navigation, new windows, downloads and permissions. At the end
 * it stores the 导航 and history delegates, and the buttons call them through 执行网页操作. 清理网页 clears
 * those delegates, disables the controls and disposes the view. It runs after a failed setup,
 * after the browser process exits, and on Dispose, which also cancels the 关闭 token so a setup
 * still in progress stops touching the UI.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace 浏览器组件 {
  internal sealed class 浏览器页 : UserControl {
    private static readonly Uri 百度首页 = new Uri("https://www.baidu.com/");
    private readonly TextBox 地址栏 = new TextBox {
      Dock = DockStyle.Fill,
      AccessibleName = "网址",
      Margin = new Padding(4),
    };
    private readonly Button 后退 = 创建按钮("←", "后退");
    private readonly Button 前进 = 创建按钮("→", "前进");
    private readonly Button 刷新 = 创建按钮("↻", "刷新");
    private readonly Button 打开 = 创建按钮("打开", "打开");
    private readonly Button 重试 = 创建按钮("重试", "重试");
    private readonly Label 状态 = new Label {
      AutoSize = true,
      Margin = new Padding(4, 6, 4, 0),
    };
    private readonly Panel 内容 = new Panel {
      Dock = DockStyle.Fill,
      BackColor = SystemColors.Window,
    };
    private readonly ToolTip 提示 = new ToolTip();
    /// <summary>
    /// Cancelled once, in Dispose. The preparation steps and the process-failure handler check its
    /// token before they touch controls.
    /// </summary>
    private readonly CancellationTokenSource 关闭 = new CancellationTokenSource();
    private Control 网页;
    /// <summary>
    /// Is non-null only after the view is fully wired. 准备Async treats it as "already loaded", and
    /// 清理网页 resets it so a retry can run.
    /// </summary>
    private Action<Uri> 导航;
    private Action 执行后退;
    private Action 执行前进;
    private Action 执行刷新;
    /// <summary>
    /// Lets Load and VisibleChanged start preparation only once. Later attempts come only from the
    /// retry button.
    /// </summary>
    private bool 已尝试;
    /// <summary>
    /// Blocks overlapping runs, for example when retry is clicked while a setup is still awaiting.
    /// </summary>
    private bool 正在准备;

    internal 浏览器页() {
      Name = "浏览器页";
      TableLayoutPanel 工具栏 = new TableLayoutPanel {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(4),
        ColumnCount = 5,
        RowCount = 1,
      };
      工具栏.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      工具栏.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      工具栏.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      // The address box takes all the width left over, and the other columns size to their
      // buttons.
      工具栏.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      工具栏.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      工具栏.Controls.Add(后退, 0, 0);
      工具栏.Controls.Add(前进, 1, 0);
      工具栏.Controls.Add(刷新, 2, 0);
      工具栏.Controls.Add(地址栏, 3, 0);
      工具栏.Controls.Add(打开, 4, 0);
      FlowLayoutPanel 状态栏 = new FlowLayoutPanel {
        Dock = DockStyle.Top,
        AutoSize = true,
        Visible = false,
      };
      状态栏.Controls.Add(状态);
      状态栏.Controls.Add(重试);
      // The bar shows only while the status text is non-empty, so setting "" hides it.
      状态.TextChanged += delegate { 状态栏.Visible = 状态.Text.Length > 0; };
      // WinForms docks the last-added control first, so the toolbar sits on top, the status bar
      // below it, and the Fill panel takes the rest.
      Controls.Add(内容);
      Controls.Add(状态栏);
      Controls.Add(工具栏);

      foreach (Button 按钮 in new[] { 后退, 前进, 刷新 }) 提示.SetToolTip(按钮, 按钮.AccessibleName);
      // Navigation controls stay disabled until 装入网页Async enables them; 创建按钮 enables only the
      // retry button.
      地址栏.Enabled = false;
      重试.Visible = false;
      打开.Click += delegate { 打开输入地址(); };
      地址栏.KeyDown += delegate(object _, KeyEventArgs e) {
        if (e.KeyCode != Keys.Return) return;
        // Stops Enter from going on to the text box after it has been handled as "open".
        e.SuppressKeyPress = true;
        打开输入地址();
      };
      后退.Click += delegate { 执行网页操作(执行后退); };
      前进.Click += delegate { 执行网页操作(执行前进); };
      刷新.Click += delegate { 执行网页操作(执行刷新); };
      重试.Click += async delegate { await 准备Async(); };
    }

    private static Button 创建按钮(string 文本, string 名称) {
      return new Button {
        Text = 文本,
        AccessibleName = 名称,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(30, 0),
        Enabled = 名称 == "重试",
      };
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      按需准备();
    }

    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      按需准备();
    }

    private void 按需准备() {
      // Starts preparation without awaiting it, only once the control is visible and has a window
      // handle.
      if (!已尝试 && Visible && IsHandleCreated) 准备Async();
    }

    private async Task 准备Async() {
      // Does nothing if a run is active, a view is already loaded, or the control is being torn
      // down.
      if (正在准备 || 导航 != null || Disposing || IsDisposed) return;
      已尝试 = 正在准备 = true;
      CancellationToken 取消 = 关闭.Token;
      状态.Text = "正在准备浏览器…";
      重试.Visible = false;
      try {
        // Passes a WebView2 folder beside the executable to the dependency step as a candidate
        // location.
        string 私有WebView2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2");
        await Task.Run(() => WebView2依赖加载.准备Async(取消, null, new[] { 私有WebView2 }), 取消);
        取消.ThrowIfCancellationRequested();
        await 装入网页Async(取消);
      } catch (OperationCanceledException) when (取消.IsCancellationRequested) {
      } catch (Exception 错误) {
        // Once disposal has begun, the controls may be gone, so no status is written.
        if (取消.IsCancellationRequested) return;
        记录失败(string.Empty, 错误);
        清理网页();
        状态.Text = "浏览器暂时无法打开。请检查网络后重试。";
      } finally {
        正在准备 = false;
        // Shows retry only when no view was loaded, and skips this after disposal.
        if (!取消.IsCancellationRequested) 重试.Visible = 导航 == null;
      }
    }

    private async Task 装入网页Async(CancellationToken 取消) {
      CoreWebView2Environment 环境;
      try {
        await Task.Run(() => 浏览器运行时准备.确保可用Async(取消), 取消);
        取消.ThrowIfCancellationRequested();
        string 数据目录 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeTia", "Browser");
        // A null browser folder selects the installed runtime, and the second argument sets the
        // user-data folder under LocalApplicationData.
        环境 = await CoreWebView2Environment.CreateAsync(null, 数据目录);
      } catch (WebView2RuntimeNotFoundException) {
        // Nothing has been created yet, so there is nothing to clean up. Returning normally leaves
        // 导航 null, and the finally block in 准备Async then shows retry.
        取消.ThrowIfCancellationRequested();
        状态.Text = "缺少 WebView2 运行时。安装后可重试。";
        return;
      }

      取消.ThrowIfCancellationRequested();
      Microsoft.Web.WebView2.WinForms.WebView2 视图 = new Microsoft.Web.WebView2.WinForms.WebView2 {
        Dock = DockStyle.Fill,
        AllowExternalDrop = false,
      };
      // Assigned before EnsureCoreWebView2Async so that, if that call throws, 清理网页 still disposes
      // the half-set-up view.
      网页 = 视图;
      内容.Controls.Add(视图);
      await 视图.EnsureCoreWebView2Async(环境);
      取消.ThrowIfCancellationRequested();

      CoreWebView2 核心 = 视图.CoreWebView2;
      // Turns off web messages, host objects and dev tools, so pages can't reach into the host.
      核心.Settings.IsWebMessageEnabled = false;
      核心.Settings.AreHostObjectsAllowed = false;
      核心.Settings.AreDevToolsEnabled = false;
      核心.NavigationStarting += delegate(object _, CoreWebView2NavigationStartingEventArgs e) {
        Uri 网址;
        // Allows only about:blank or an http/https address with a host and no credentials; a file:
        // address, for example, is cancelled.
        e.Cancel = e.Uri != "about:blank" && !尝试网页地址(e.Uri, out 网址);
        状态.Text = e.Cancel ? "仅支持 HTTP 和 HTTPS 网页。" : "";
      };
      核心.NavigationCompleted += delegate(object _, CoreWebView2NavigationCompletedEventArgs e) {
        // Skips OperationCanceled, which a cancelled or superseded navigation reports, so only
        // real load errors show a message.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) 状态.Text = "网页加载失败。";
      };
      // Leaves the text alone while the user is editing it, that is, while the box is focused and
      // modified.
      核心.SourceChanged += delegate { if (!地址栏.Focused || !地址栏.Modified) 地址栏.Text = 核心.Source == "about:blank" ? "" : 核心.Source; };
      核心.HistoryChanged += delegate { 后退.Enabled = 核心.CanGoBack; 前进.Enabled = 核心.CanGoForward; };
      核心.NewWindowRequested += delegate(object _, CoreWebView2NewWindowRequestedEventArgs e) {
        e.Handled = true;
        Uri 网址;
        // Opens a user-initiated http/https popup in this same view; every other popup is dropped.
        if (e.IsUserInitiated && 尝试网页地址(e.Uri, out 网址)) 核心.Navigate(网址.AbsoluteUri);
      };
      核心.LaunchingExternalUriScheme += delegate(object _, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
      核心.PermissionRequested += delegate(object _, CoreWebView2PermissionRequestedEventArgs e) {
        e.State = CoreWebView2PermissionState.Deny;
      };
      核心.DownloadStarting += delegate(object _, CoreWebView2DownloadStartingEventArgs e) {
        e.Cancel = true;
        e.Handled = true;
        状态.Text = "此页面不支持下载文件。";
      };
      核心.ProcessFailed += delegate(object _, CoreWebView2ProcessFailedEventArgs e) {
        // Only an exit of the browser process tears the view down; other failure kinds are
        // ignored.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited || 取消.IsCancellationRequested || !IsHandleCreated) return;
        // Queues the teardown on the message loop instead of disposing the view inside its own
        // event.
        BeginInvoke(new Action(delegate {
          // The view may already be cleared, or replaced by a newer one after a retry.
          if (取消.IsCancellationRequested || 网页 != 视图) return;
          清理网页();
          状态.Text = "浏览器已停止。";
          重试.Visible = true;
        }));
      };

      // From here on, 准备Async treats the page as loaded.
      导航 = delegate(Uri 地址) { 核心.Navigate(地址.AbsoluteUri); };
      执行后退 = 核心.GoBack;
      执行前进 = 核心.GoForward;
      执行刷新 = 核心.Reload;
      状态.Text = "";
      打开.Enabled = 刷新.Enabled = 地址栏.Enabled = true;
      // Goes through 执行网页操作 so a COM or invalid-state failure on the first navigation becomes a
      // status message.
      执行网页操作(delegate { 导航(百度首页); });
    }

    private void 打开输入地址() {
      string 输入 = 地址栏.Text.Trim();
      if (输入.Length == 0) {
        状态.Text = "请输入网址或关键词。";
        return;
      }
      Uri 地址;
      string 错误提示;
      if (!尝试解析输入(输入, out 地址, out 错误提示)) {
        状态.Text = 错误提示;
        return;
      }
      地址栏.Modified = false;
      // 导航 may have been cleared by a browser exit, so a null delegate does nothing.
      执行网页操作(delegate { 导航?.Invoke(地址); });
    }

    private static bool 尝试解析输入(string 输入, out Uri 地址, out string 错误提示) {
      地址 = null;
      错误提示 = "请输入有效的 HTTP 或 HTTPS 网址。";
      int 方案结束 = 输入.IndexOf("://", StringComparison.Ordinal);
      if (方案结束 > 0 && Uri.CheckSchemeName(输入.Substring(0, 方案结束))) return 尝试网页地址(输入, out 地址);
      Uri 网址;
      if (Uri.TryCreate("https://" + 输入, UriKind.Absolute, out 网址)) {
        // Rejects embedded credentials; "mailto:a@b", for example, parses with user info
        // "mailto:a" and is refused.
        if (网址.UserInfo.Length != 0) return false;
        if (网址.IsLoopback || 网址.HostNameType == UriHostNameType.IPv6 || 网址.Host.Contains(".") || 输入.StartsWith(网址.Host + ":", StringComparison.OrdinalIgnoreCase)) {
          地址 = 网址;
          return true;
        }
      }
      // Input that is already an absolute URI of some other form is refused rather than searched.
      if (Uri.TryCreate(输入, UriKind.Absolute, out 网址)) return false;
      // If even the search URI can't be built, the caller shows this length message.
      错误提示 = "搜索内容过长，请缩短后再试。";
      return Uri.TryCreate(百度首页.AbsoluteUri + "s?wd=" + WebUtility.UrlEncode(输入), UriKind.Absolute, out 地址);
    }

    private static bool 尝试网页地址(string 文本, out Uri 地址) {
      return Uri.TryCreate(文本, UriKind.Absolute, out 地址) && (地址.Scheme == Uri.UriSchemeHttp || 地址.Scheme == Uri.UriSchemeHttps) && 地址.Host.Length > 0 && 地址.UserInfo.Length == 0;
    }

    /// <summary>
    /// Only InvalidOperationException and COMException are caught; any other exception still
    /// propagates.
    /// </summary>
    private void 执行网页操作(Action 操作) {
      try {
        操作?.Invoke();
      } catch (Exception 错误) when (错误 is InvalidOperationException || 错误 is COMException) {
        记录失败(string.Empty, 错误);
        状态.Text = "网页暂时无法打开。";
      }
    }

    private void 清理网页() {
      // Clears the delegates before disposing, so no button handler can reach the view being
      // released.
      导航 = null;
      执行刷新 = 执行前进 = 执行后退 = null;
      打开.Enabled = 刷新.Enabled = 前进.Enabled = 后退.Enabled = 地址栏.Enabled = false;
      Control 要释放 = 网页;
      网页 = null;
      try {
        要释放?.Dispose();
      } catch (Exception 错误) when (错误 is InvalidOperationException || 错误 is COMException) {
        记录失败(string.Empty, 错误);
      }
    }

    protected override void Dispose(bool disposing) {
      // The token check makes a repeated Dispose skip this block. Cancelling first makes a pending
      // 准备Async stop before it writes to controls.
      if (disposing && !关闭.IsCancellationRequested) {
        关闭.Cancel();
        清理网页();
        关闭.Dispose();
        提示.Dispose();
      }
      base.Dispose(disposing);
    }

    private static void 记录失败(string 阶段, Exception 错误) {
      // Logs only the stage, the exception type name and the HRESULT, not the message.
      Trace.TraceWarning("浏览器{0}失败（{1}，0x{2:X8}）", 阶段, 错误.GetType().Name, 错误.HResult);
    }
  }
}
