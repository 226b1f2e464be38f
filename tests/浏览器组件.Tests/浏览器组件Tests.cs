using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using 浏览器组件;
using Xunit;

public class 浏览器组件Tests
{
    /// <summary>
    /// The official package is read from the local NuGet cache, which must already contain this
    /// version.
    /// </summary>
    static readonly string 官方包 = Path.Combine(
        Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages"),
        "microsoft.web.webview2", "1.0.4258.31", "microsoft.web.webview2.1.0.4258.31.nupkg");

    /// <summary>按地址应答：返回本机 NuGet 缓存里的官方包、跳转或其他内容；记录每个请求，从不访问网络。</summary>
    sealed class 本地处理器 : HttpMessageHandler
    {
        public readonly List<Uri> 请求 = new List<Uri>();
        /// <summary>
        /// By default every request gets the official package bytes.
        /// </summary>
        public Func<Uri, HttpResponseMessage> 应答 = 地址 => 包应答(File.ReadAllBytes(官方包));
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage 请求消息, CancellationToken 取消)
        {
            lock (请求) 请求.Add(请求消息.RequestUri);
            return Task.FromResult(应答(请求消息.RequestUri));
        }
    }

    static HttpResponseMessage 包应答(byte[] 内容) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(内容) };

    static HttpResponseMessage 跳转(string 地址)
    {
        var 响应 = new HttpResponseMessage(HttpStatusCode.Found);
        响应.Headers.Location = new Uri(地址);
        return 响应;
    }

    static string 新目录()
    {
        var 目录 = Path.Combine(Path.GetTempPath(), "浏览器组件测试-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(目录);
        return 目录;
    }

    static WebView2依赖准备.准备器 准备器(string 根, 本地处理器 处理器, string 架构 = "x64", string 旧目录 = null)
        => new WebView2依赖准备.准备器(Path.Combine(根, "缓存"), 旧目录 ?? Path.Combine(根, "旧"), 架构, () => 处理器);

    [Fact]
    public void 准备_下载官方包校验后提取_再次准备复用已校验目录()
    {
        var 根 = 新目录();
        var 处理器 = new 本地处理器();
        var 状态 = new List<string>();
        var 准备 = 准备器(根, 处理器);
        var 目录 = 准备.确保可用Async(CancellationToken.None, 状态.Add).Result;

        // Layout: cache/version/rid/ready-*.
        Assert.StartsWith(Path.Combine(根, "缓存", "1.0.4258.31", "win-x64", "ready-"), 目录);
        Assert.Equal(new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2-LICENSE.txt", "WebView2Loader.dll" },
            Directory.GetFiles(目录).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        // Size of the x64 loader taken from the package.
        Assert.Equal(194912, new FileInfo(Path.Combine(目录, "WebView2Loader.dll")).Length);
        Assert.Equal("api.nuget.org", Assert.Single(处理器.请求).Host);
        Assert.Contains("正在准备浏览器内核，需要几十秒到几分钟，请保持网络畅通...", 状态);
        // No staging folder may be left behind after a successful preparation.
        Assert.Empty(Directory.GetDirectories(Path.Combine(根, "缓存", "1.0.4258.31", "win-x64"), ".staging-*"));

        // A new preparer on the same root reuses the verified folder and makes no further request.
        Assert.Equal(目录, 准备器(根, 处理器).确保可用Async(CancellationToken.None, null).Result);
        Assert.Single(处理器.请求);
    }

    [Fact]
    public void 准备_只跟随官方同包地址的跳转()
    {
        var 根 = 新目录();
        var 处理器 = new 本地处理器();
        处理器.应答 = 地址 => 地址.Host == "api.nuget.org"
            ? 跳转("https://globalcdn.nuget.org/packages/microsoft.web.webview2.1.0.4258.31.nupkg")
            : 包应答(File.ReadAllBytes(官方包));
        Assert.True(Directory.Exists(准备器(根, 处理器).确保可用Async(CancellationToken.None, null).Result));
        // The redirect to the official CDN host is followed.
        Assert.Equal(new[] { "api.nuget.org", "globalcdn.nuget.org" }, 处理器.请求.Select(x => x.Host));

        var 外部 = new 本地处理器 { 应答 = 地址 => 跳转("https://mirror.example/microsoft.web.webview2.1.0.4258.31.nupkg") };
        // A redirect to any other host fails with IOException wrapping InvalidDataException, and
        // that host is never requested.
        var 异常 = Assert.Throws<AggregateException>(() => 准备器(新目录(), 外部).确保可用Async(CancellationToken.None, null).Wait());
        Assert.IsType<IOException>(异常.InnerException);
        Assert.IsType<InvalidDataException>(异常.InnerException.InnerException);
        Assert.DoesNotContain(外部.请求, x => x.Host == "mirror.example");
    }

    [Fact]
    public void 准备_内容不符时拒绝且不留下目录()
    {
        var 根 = 新目录();
        var 包 = File.ReadAllBytes(官方包);
        // Flipping one byte in the middle must fail verification.
        包[包.Length / 2] ^= 0xFF;
        var 处理器 = new 本地处理器 { 应答 = 地址 => 包应答(包) };
        var 异常 = Assert.Throws<AggregateException>(() => 准备器(根, 处理器).确保可用Async(CancellationToken.None, null).Wait());
        Assert.IsType<IOException>(异常.InnerException);
        // The package is requested twice before preparation gives up.
        Assert.Equal(2, 处理器.请求.Count);
        Assert.Empty(Directory.GetDirectories(Path.Combine(根, "缓存", "1.0.4258.31", "win-x64")));
    }

    [Fact]
    public void 准备_复用旧安装目录中按架构放置的已校验文件_不支持的架构被拒()
    {
        var 根 = 新目录();
        var 旧 = Path.Combine(根, "旧");
        using (var 包 = ZipFile.OpenRead(官方包))
        {
            // Old layout: managed DLLs and the licence at the root, and the loader under
            // runtimes/win-x86/native.
            Directory.CreateDirectory(Path.Combine(旧, "runtimes", "win-x86", "native"));
            包.GetEntry("lib/net462/Microsoft.Web.WebView2.Core.dll").ExtractToFile(Path.Combine(旧, "Microsoft.Web.WebView2.Core.dll"));
            包.GetEntry("lib/net462/Microsoft.Web.WebView2.WinForms.dll").ExtractToFile(Path.Combine(旧, "Microsoft.Web.WebView2.WinForms.dll"));
            包.GetEntry("LICENSE.txt").ExtractToFile(Path.Combine(旧, "WebView2-LICENSE.txt"));
            包.GetEntry("runtimes/win-x86/native/WebView2Loader.dll").ExtractToFile(Path.Combine(旧, "runtimes", "win-x86", "native", "WebView2Loader.dll"));
        }
        // Any download attempt fails the test.
        var 处理器 = new 本地处理器 { 应答 = 地址 => throw new HttpRequestException("不应下载") };
        var 目录 = 准备器(根, 处理器, "x86", 旧).确保可用Async(CancellationToken.None, null).Result;
        // Size of the x86 loader, which differs from the x64 one.
        Assert.Equal(155488, new FileInfo(Path.Combine(目录, "WebView2Loader.dll")).Length);
        Assert.Empty(处理器.请求);
        // An unsupported architecture is rejected by the constructor itself.
        Assert.Throws<PlatformNotSupportedException>(() => 准备器(根, 处理器, "mips"));
    }

    [Fact]
    public void 客服导航_只允许名单内主机的默认端口HTTPS()
    {
        Assert.True(客服导航规则.允许(客服导航规则.客服页面));
        // An explicit :443 counts as the default port.
        Assert.True(客服导航规则.允许("https://open.weixin.qq.com:443/a"));
        Assert.True(客服导航规则.允许("about:blank"));
        // about:blank may load, but a new window must not turn into it.
        Assert.False(客服导航规则.新窗口可转入当前页("about:blank"));
        // Rejected: http, another port, user info, a suffix host, a backslash, a percent-encoded
        // host, a space, and punycode.
        foreach (var 地址 in new[] { "http://www.kefu-portal.example/", "https://www.kefu-portal.example:8443/", "https://a@www.kefu-portal.example/",
            "https://evil.example/", "https://www.kefu-portal.example.evil.example/", "https://www.kefu-portal.example\\@evil.example/",
            "https://www.kefu-%70ortal.example/", "https://www.kefu-portal.example/ a", "https://xn--kefu-portal.example/" })
            Assert.False(客服导航规则.允许(地址), 地址);
        // 43 characters of letters, digits, '-' and '_' pass; 42 characters fail, and so does '='
        // padding.
        Assert.True(客服导航规则.有效交接票(new string('a', 40) + "-_9"));
        Assert.False(客服导航规则.有效交接票(new string('a', 42)));
        Assert.False(客服导航规则.有效交接票(new string('a', 42) + "="));
    }

    [Fact]
    public void 客服窗口_在工作区居中并不超过工作区()
    {
        var 大屏 = 客服窗口限幅.计算(new Rectangle(0, 0, 1920, 1040));
        // On 1920×1040 the window is 540×700, centred: X=(1920−540)/2=690 and Y=(1040−700)/2=170.
        Assert.Equal((690, 170, 540, 700, 360, 420), (大屏.X, 大屏.Y, 大屏.宽, 大屏.高, 大屏.最小宽, 大屏.最小高));
        var 小屏 = 客服窗口限幅.计算(new Rectangle(100, 50, 300, 400));
        // A smaller work area clamps both the size and the minimum size to the area.
        Assert.Equal((100, 50, 300, 400, 300, 400), (小屏.X, 小屏.Y, 小屏.宽, 小屏.高, 小屏.最小宽, 小屏.最小高));
        var 空 = 客服窗口限幅.计算(new Rectangle(5, 5, 0, 0));
        // An empty work area falls back to 540×700.
        Assert.Equal((540, 700), (空.宽, 空.高));
    }

    static bool 解析(string 输入, out Uri 地址, out string 错误)
    {
        // The parser is private and static; its out parameters come back in the argument array.
        var 方法 = typeof(浏览器页).GetMethod("尝试解析输入", BindingFlags.NonPublic | BindingFlags.Static);
        var 参数 = new object[] { 输入, null, null };
        var 结果 = (bool)方法.Invoke(null, 参数);
        地址 = (Uri)参数[1];
        错误 = (string)参数[2];
        return 结果;
    }

    [Fact]
    public void 浏览器页_地址栏输入_网址补全HTTPS_其他方案拒绝_关键词转为搜索()
    {
        Assert.True(解析("example.com/a", out var 地址, out _));
        Assert.Equal("https://example.com/a", 地址.AbsoluteUri);
        // host:port is taken as an address, not as a scheme.
        Assert.True(解析("localhost:8080", out 地址, out _));
        Assert.Equal("https://localhost:8080/", 地址.AbsoluteUri);
        Assert.False(解析("ftp://example.com/", out _, out var 错误));
        Assert.Equal("请输入有效的 HTTP 或 HTTPS 网址。", 错误);
        Assert.False(解析("user@example.com", out _, out _));
        // Input with a space becomes a Baidu search with the text in wd.
        Assert.True(解析("收款 语音", out 地址, out _));
        Assert.Equal("www.baidu.com", 地址.Host);
        Assert.Contains("wd=", 地址.Query);
    }
}
