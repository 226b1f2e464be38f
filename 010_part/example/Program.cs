using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// 在界面线程打开支付宝官网登录窗口，成功后打印返回的 Cookie；窗口记录了失败（例如 WebView2 无法启动）时打印该记录并关闭窗口。
    /// </summary>
    [STAThread]
    static void Main()
    {
        // This form only hosts the message loop; it stays minimized and off the taskbar, and
        // closing it ends Application.Run.
        var 主窗口 = new Form { Text = "示例", ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
        主窗口.Shown += async (s, e) =>
        {
            CookieContainer cookies = await 支付宝网页登录.支付宝网页登录入口.登录Async(IntPtr.Zero, CancellationToken.None, (阶段, 内容) =>
            {
                // Only the first line of the record is printed.
                Console.WriteLine("窗口记录：" + 阶段 + "：" + 内容.Split('\n')[0]);
                // BeginInvoke queues the closing on the main form's thread; every other open form,
                // including the login window, is closed.
                主窗口.BeginInvoke((Action)(() => { foreach (var 窗 in Application.OpenForms.Cast<Form>().Where(f => f != 主窗口).ToArray()) 窗.Close(); }));
            });
            Console.WriteLine(cookies == null ? "未登录，没有 Cookie" : "Cookie：" + cookies.Count);
            if (cookies != null)
                foreach (Cookie c in cookies.GetCookies(new Uri("https://auth.alipay.com/"))) Console.WriteLine("  " + c.Name + "=" + c.Value);
            主窗口.Close();
        };
        Application.Run(主窗口);
    }
}
