using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>Starts the control relay stand-in (stubs/control-relay) on a free loopback port.</summary>
sealed class 中继 : IDisposable
{
    Process 进程;
    public readonly int 端口;
    readonly string 参数;
    public string 地址 => "http://127.0.0.1:" + 端口;

    public 中继(string 参数 = "")
    {
        var 监听 = new TcpListener(IPAddress.Loopback, 0);
        监听.Start(); 端口 = ((IPEndPoint)监听.LocalEndpoint).Port; 监听.Stop();
        this.参数 = 参数;
        启动();
    }

    public void 启动()
    {
        string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/control-relay/bin/Debug/ControlRelay.dll"));
        进程 = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + 地址 + " " + 参数) { UseShellExecute = false, RedirectStandardOutput = true });
        string 行;
        while ((行 = 进程.StandardOutput.ReadLine()) != null && !行.StartsWith("listening")) { }
    }

    public void 停止() { try { 进程.Kill(); 进程.WaitForExit(); } catch (Exception) { } }

    public string 发送(string 路径) { using (var c = new WebClient()) return c.UploadString(地址 + 路径, ""); }

    public string 状态() { using (var c = new WebClient()) { c.Encoding = System.Text.Encoding.UTF8; return c.DownloadString(地址 + "/admin/state"); } }

    public static bool 等到(Func<bool> 条件, int 毫秒 = 15000)
    {
        var 计时 = Stopwatch.StartNew();
        while (计时.ElapsedMilliseconds < 毫秒) { try { if (条件()) return true; } catch (Exception) { } Thread.Sleep(100); }
        return false;
    }

    public void Dispose() { 停止(); }
}
