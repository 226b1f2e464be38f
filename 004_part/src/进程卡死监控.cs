/*
 * Watches one process on a background thread, polling once a second. When the process stops
 * responding, it waits 20 seconds and kills the process if it is still unresponsive. The
 * constructor already starts monitoring, so 开始监控 returns early while the flag is set. 停止监控 clears
 * the flag and joins the thread. The loop also ends when the process exits, is killed or throws,
 * and it resets the flag on the way out.
 */
using System;
using System.Diagnostics;
using System.Threading;

public class 进程卡死监控
{
    private Process _process;
    private const int 超时时间 = 20000; // 20秒超时
    private Thread _monitorThread;
    private bool _isMonitoring = false;

    public 进程卡死监控(Process proc)
    {
        _process = proc;
        开始监控();
    }

    /// <summary>
    /// 开始监控进程
    /// </summary>
    public void 开始监控()
    {
        if (_isMonitoring) return;

        _isMonitoring = true;
        _monitorThread = new Thread(监控线程);
        _monitorThread.IsBackground = true;
        _monitorThread.Priority = ThreadPriority.BelowNormal;
        _monitorThread.Name = "进程卡死监控-" + _process.ProcessName;
        _monitorThread.Start();
    }

    /// <summary>
    /// 停止监控
    /// </summary>
    public void 停止监控()
    {
        _isMonitoring = false;
        if (_monitorThread != null && _monitorThread.IsAlive)
        {
            // Join can block about 21 seconds if the thread is in the 20-second wait followed by
            // the 1-second poll.
            _monitorThread.Join();
        }
    }

    /// <summary>
    /// 监控线程的主方法
    /// </summary>
    private void 监控线程()
    {
        while (_isMonitoring)
        {
            try
            {
                // 检查进程是否仍然存在
                if (_process == null || _process.HasExited)
                {
                    Console.WriteLine("微信进程监控:进程已退出");
                    break;
                }

                // 检查进程是否无响应
                if (!_process.Responding)
                {
                    // 等待20秒
                    Console.WriteLine("微信进程监控:进程未响应，等待20秒...");
                    Thread.Sleep(超时时间);

                    // 再次检查是否仍然无响应
                    if (!_process.Responding)
                    {
                        Console.WriteLine("微信进程监控:进程卡死，强制结束进程");
                        _process.Kill();
                        break;
                    }
                }

                Thread.Sleep(1000); // 每隔1秒检查一次
            }
            catch (Exception ex)
            {
                Console.WriteLine("微信进程监控: 异常" + ex.Message);
                break;
            }
        }

        // Resetting the flag lets a later 开始监控 call start a new thread after the loop ended on its
        // own.
        _isMonitoring = false;
    }
}
