using System;
using System.Threading;
using Evtelix.DeviceControl;

static class Program
{
    /// <summary>
    /// 用命令行给出的控制中继地址运行 DeviceControlClient（带故障回执功能）几秒钟，打印状态行。
    /// 用法：Evtelix.DeviceControl.Example.exe http://127.0.0.1:PORT [设备编号] [设备令牌] [秒数]
    /// </summary>
    static void Main(string[] args)
    {
        // Without a relay URL, only the usage line is printed.
        if (args.Length == 0) { Console.WriteLine("用法：Evtelix.DeviceControl.Example.exe http://127.0.0.1:PORT [设备编号] [设备令牌] [秒数]"); return; }
        var options = new DeviceConnectionOptions { ServerUrl = args[0], DeviceId = args.Length > 1 ? args[1] : "device-1", DeviceToken = args.Length > 2 ? args[2] : "device-token" };
        // int.Parse throws on a non-numeric seconds argument.
        int seconds = args.Length > 3 ? int.Parse(args[3]) : 5;
        // A new GUID per run gives every incident a distinct id.
        string incidents = "[{\"incidentId\":\"" + Guid.NewGuid().ToString("D") + "\",\"kind\":\"printer\",\"message\":\"打印机缺纸\"}]";
        var feature = new IncidentControlFeature(() => incidents, receipt => Console.WriteLine("回执: " + receipt));
        var client = new DeviceControlClient(options, state => Console.WriteLine("状态: " + state), null, feature);
        // The run ends when this source cancels after the given seconds. GetResult blocks until
        // then.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
            client.RunAsync(stop.Token).GetAwaiter().GetResult();
    }
}
