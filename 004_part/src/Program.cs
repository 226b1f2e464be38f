/*
 * Starts Notepad, watches it for hangs on a background thread until a key is pressed, then stops
 * the watcher and prints any error.
 */
using System;
using System.Diagnostics;

class Program
{
    static void Main()
    {
        try
        {
            // 启动记事本进程
            Process process = Process.Start("notepad.exe");

            // 创建进程监控实例
            进程卡死监控 监控器 = new 进程卡死监控(process);
            // The constructor already started monitoring, so this call returns at once.
            监控器.开始监控();

            Console.WriteLine("微信进程监控:按任意键停止监控");
            Console.ReadKey();

            // 停止监控
            监控器.停止监控();
        }
        catch (Exception ex)
        {
            Console.WriteLine("发生错误: " + ex.Message);
        }
    }
}
