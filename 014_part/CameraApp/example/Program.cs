using System;
using System.IO;
using System.Threading;
using CameraApp;
using CameraApp.Capture;

static class Program
{
    /// <summary>
    /// 用 CameraWire 把一个 CameraRequest 写进内存流再读回并打印，然后打印命令行给出的错误文本对应的状态和指引。
    /// </summary>
    static void Main(string[] args)
    {
        var request = new CameraRequest { RequestId = Guid.NewGuid().ToString("N"), Session = Guid.NewGuid().ToString("N"), Operation = "start", Owner = "example", Moniker = @"\\?\usb#vid_046d&pid_0825", MapName = @"Local\evtelix-camera-frame-1", MutexName = @"Local\evtelix-camera-mutex-1" };
        var stream = new MemoryStream();
        CameraWire.WriteAsync(stream, request, CancellationToken.None).GetAwaiter().GetResult();
        Console.WriteLine("写入 {0} 字节", stream.Length);
        // Rewound so the read starts at the first byte written.
        stream.Position = 0;
        var back = CameraWire.ReadAsync<CameraRequest>(stream, CancellationToken.None).GetAwaiter().GetResult();
        Console.WriteLine("读回: 版本={0} 操作={1} 设备={2} 映射={3}", back.Version, back.Operation, back.Moniker, back.MapName);
        // With no argument, a sample device-busy text is classified. A first argument replaces it,
        // so other error texts can be tried from the command line.
        var issue = CameraCaptureIssue.FromError(args.Length > 0 ? args[0] : "0x80070020 设备忙");
        Console.WriteLine("状态: {0}；指引: {1}；详情: {2}", issue.Status, issue.Guidance, issue.Detail);
    }
}
