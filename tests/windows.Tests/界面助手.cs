using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

static class 界面
{
    /// <summary>在一个 STA 线程上运行界面代码，并把异常带回测试线程。</summary>
    public static void 运行(Action 动作)
    {
        Exception 错误 = null;
        var 线程 = new Thread(() => { try { 动作(); } catch (Exception e) { 错误 = e; } });
        线程.SetApartmentState(ApartmentState.STA);
        线程.Start();
        线程.Join();
        // Rethrowing on the calling thread keeps the UI-thread exception's type name and message
        // visible in the test output; the original stays as the inner exception.
        if (错误 != null) throw new Exception(错误.GetType().Name + ": " + 错误.Message, 错误);
    }

    /// <summary>让窗口在消息循环里运行一会儿（空闲事件只在消息循环里触发），然后关闭。</summary>
    public static void 运行消息循环(Form 窗口, int 毫秒 = 500)
    {
        // Application.Run only returns once the window closes, so this timer sets how long the
        // loop runs. Tick fires on the loop thread, which allows Close to be called directly.
        var 计时器 = new System.Windows.Forms.Timer { Interval = 毫秒 };
        计时器.Tick += (s, e) => { 计时器.Stop(); 窗口.Close(); };
        计时器.Start();
        Application.Run(窗口);
    }

    public static void 处理消息(int 次数 = 5)
    {
        for (int i = 0; i < 次数; i++) { Application.DoEvents(); Thread.Sleep(20); }
    }
}

