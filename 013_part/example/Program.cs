using System;
using System.IO;
using System.Linq;
using System.Threading;

static class Program
{
    /// <summary>准备并加载 WebView2 组件（可复用目录由命令行给出），打印加载所用的目录。</summary>
    static int Main(string[] args)
    {
        // With no argument, the preparer gets no extra directories to reuse.
        var 可复用目录 = args.Length > 0 ? new[] { Path.GetFullPath(args[0]) } : new string[0];
        浏览器组件.WebView2依赖加载.准备Async(CancellationToken.None, Console.WriteLine, 可复用目录).GetAwaiter().GetResult();
        // First throws if no assembly named Microsoft.Web.WebView2.Core is loaded after
        // preparation.
        var 核心 = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "Microsoft.Web.WebView2.Core");
        Console.WriteLine("已加载：" + Path.GetDirectoryName(核心.Location));
        Console.WriteLine("版本：" + 核心.GetName().Version);
        return 0;
    }
}
