using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CameraApp;
using CameraApp.Capture;
using Xunit;

public class 摄像头Tests
{
    static readonly string 日志根 = Path.Combine(Path.GetTempPath(), "camera-logs-" + Guid.NewGuid().ToString("N"));

    static 摄像头Tests()
    {
        // The capture logs go under LocalApplicationData; point it at a temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", 日志根);
    }

    static CameraRequest 请求() => new CameraRequest { RequestId = Guid.NewGuid().ToString("N"), Session = Guid.NewGuid().ToString("N"), Operation = "frame", Owner = "owner-1", Moniker = "usb-1" };

    [Fact]
    public void 枚举_采集模块未就绪时报告并退避()
    {
        CameraCaptureRuntime.ResolveHostPathAsync = () => Task.FromResult(Path.Combine(日志根, "missing", "CameraCaptureHost.exe"));
        var 首次 = Assert.ThrowsAny<Exception>(() => CameraManager.Default.GetAvailableUsbCamerasAsync().GetAwaiter().GetResult());
        Assert.IsType<FileNotFoundException>(首次);
        var 再次 = Assert.ThrowsAny<Exception>(() => CameraManager.Default.GetAvailableUsbCamerasAsync().GetAwaiter().GetResult());
        Assert.Contains("退避", 再次.Message);
        Assert.Contains("start-failed", File.ReadAllText(Directory.GetFiles(日志根, "capture.log", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void 通信_长度前缀往返与拒绝无效消息()
    {
        var 流 = new MemoryStream();
        var 原 = 请求();
        CameraWire.WriteAsync(流, 原, CancellationToken.None).GetAwaiter().GetResult();
        var 回复 = new CameraReply { RequestId = 原.RequestId, Session = 原.Session, Code = "ok", Devices = new[] { new CameraDeviceInfo { Moniker = "usb-1", Name = "摄像头" } } };
        CameraWire.WriteAsync(流, 回复, CancellationToken.None).GetAwaiter().GetResult();
        流.Position = 0;
        Assert.Equal("owner-1", CameraWire.ReadAsync<CameraRequest>(流, CancellationToken.None).GetAwaiter().GetResult().Owner);
        Assert.Equal("摄像头", CameraWire.ReadAsync<CameraReply>(流, CancellationToken.None).GetAwaiter().GetResult().Devices.Single().Name);
        Assert.Throws<InvalidDataException>(() => CameraWire.ReadAsync<CameraRequest>(new MemoryStream(new byte[] { 0, 0, 0, 0 }), CancellationToken.None).GetAwaiter().GetResult());
        Assert.Throws<InvalidDataException>(() => CameraWire.ReadAsync<CameraRequest>(new MemoryStream(new byte[] { 0, 0, 2, 0 }), CancellationToken.None).GetAwaiter().GetResult());
        Assert.Throws<EndOfStreamException>(() => CameraWire.ReadAsync<CameraRequest>(new MemoryStream(new byte[] { 10, 0, 0, 0, 1 }), CancellationToken.None).GetAwaiter().GetResult());
        var 坏 = 请求(); 坏.Session = "x";
        Assert.ThrowsAny<Exception>(() => CameraWire.WriteAsync(new MemoryStream(), 坏, CancellationToken.None).GetAwaiter().GetResult());
        Assert.Throws<InvalidDataException>(() => CameraWire.WriteAsync(new MemoryStream(), "文本", CancellationToken.None).GetAwaiter().GetResult());
    }

    sealed class 假摄像头
    {
        public DateTime 最后帧 = DateTime.MinValue; public bool 顺序, 请求 = true; public int 开始, 暂停;
        public Func<DateTime> 时钟;
        public CameraRoundRobinParticipant 参与者(string 键) => new CameraRoundRobinParticipant
        {
            Key = 键, Requested = () => 请求, LastFrameUtc = () => 最后帧, EnterSequentialMode = () => 顺序 = true,
            Pause = () => { 暂停++; return true; }, StartSlot = () => { 开始++; 最后帧 = 时钟().AddMilliseconds(1); return true; }
        };
    }

    [Fact]
    public void 轮流采集_连续超时且他路有帧才启动并逐路给时段()
    {
        var 现在 = new DateTime(2026, 1, 1, 0, 1, 40, DateTimeKind.Utc);
        Func<DateTime> 时钟 = () => 现在;
        var 日志 = new List<string>();
        var 协调 = new CameraRoundRobinCoordinator(时钟, ms => 现在 = 现在.AddMilliseconds(ms), a => { }, (s, k) => 日志.Add(s + ":" + k));
        var 甲 = new 假摄像头 { 时钟 = 时钟, 最后帧 = 现在.AddSeconds(-4) };
        var 乙 = new 假摄像头 { 时钟 = 时钟, 最后帧 = 现在.AddSeconds(-1) };
        协调.Register(甲.参与者("甲"));
        协调.Register(乙.参与者("乙"));
        Assert.False(协调.TryActivate("甲", 1));
        Assert.False(协调.TryActivate("乙", 2));
        Assert.True(协调.TryActivate("甲", 2));
        Assert.True(甲.顺序 && 乙.顺序 && 协调.IsSequential);
        Assert.True(协调.RunCycle());
        Assert.Equal(1, 甲.开始);
        Assert.Equal(1, 乙.开始);
        Assert.Contains("轮流采集收到首帧:甲", 日志);
        var 丙 = new 假摄像头 { 时钟 = 时钟 };
        协调.Register(丙.参与者("丙"));
        Assert.True(丙.顺序);
        甲.请求 = 乙.请求 = 丙.请求 = false;
        Assert.False(协调.RunCycle());
        协调.Dispose();
        Assert.False(协调.IsSequential);
    }

    [Fact]
    public void 采集问题_按错误码与文本分类()
    {
        Assert.Equal("摄像头访问被拒绝", CameraCaptureIssue.FromException(new UnauthorizedAccessException("拒绝")).Status);
        Assert.Equal("摄像头忙或被占用", CameraCaptureIssue.FromError("设备 0x800700AA 忙").Status);
        Assert.Equal("摄像头设备工作异常", CameraCaptureIssue.FromError("x", unchecked((int)0x8007001F)).Status);
        var 其他 = CameraCaptureIssue.FromException(new AggregateException(new IOException("断开")));
        Assert.Equal("摄像头采集失败", 其他.Status);
        Assert.Equal("断开", 其他.Detail);
    }
}
