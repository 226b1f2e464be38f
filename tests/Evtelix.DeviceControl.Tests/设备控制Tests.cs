using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evtelix.DeviceControl;
using Microsoft.AspNetCore.SignalR;
using Xunit;

public class 设备控制Tests
{
    static DeviceConnectionOptions 选项(中继 r) => new DeviceConnectionOptions { ServerUrl = r.地址, DeviceId = "device-1", DeviceToken = "device-token" };

    static string 票据(string 前缀, long 签发秒)
    {
        string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return 前缀 + "." + B64(Encoding.ASCII.GetBytes("shop_1")) + "." + 签发秒 + "." + (签发秒 + 600) + "." + B64(new byte[32]);
    }

    [Fact]
    public void 在线_心跳探测策略刷新与中继重启后重连()
    {
        using (var r = new 中继("--heartbeat 1000 --timeout 3000"))
        using (var stop = new CancellationTokenSource())
        {
            var 状态 = new ConcurrentQueue<string>();
            var run = new DeviceControlClient(选项(r), 状态.Enqueue).RunAsync(stop.Token);
            Assert.True(中继.等到(() => 状态.Contains("online")));
            Assert.True(中继.等到(() => r.状态().Contains("\"ready\":2")));
            string 探测 = r.发送("/admin/probe");
            Assert.True(中继.等到(() => r.状态().Contains(探测)));
            r.发送("/admin/policy-changed");
            Assert.True(中继.等到(() => r.状态().Contains("\"policies\":2")));
            r.停止();
            Assert.True(中继.等到(() => 状态.Any(s => s.StartsWith("offline") || s.StartsWith("连接关闭"))));
            r.启动();
            Assert.True(中继.等到(() => r.状态().Contains("\"connections\":1"), 30000));
            stop.Cancel();
            run.Wait(10000);
        }
    }

    [Fact]
    public void 持久会话_按需空闲与续期后重连不再续期()
    {
        using (var r = new 中继("--expires-in 121000 --on-demand"))
        using (var stop = new CancellationTokenSource())
        {
            var 状态 = new ConcurrentQueue<string>();
            int 续期 = 0;
            string 新票据 = 票据("ixlavio-mobile-device-v1", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var client = new DeviceControlClient(选项(r), 状态.Enqueue) { RenewAccessToken = t => { Interlocked.Increment(ref 续期); return Task.FromResult(新票据); } };
            var run = client.RunAsync(stop.Token);
            Assert.True(中继.等到(() => 状态.Contains("persistent")));
            Assert.True(中继.等到(() => r.状态().Contains("\"onDemand\":1")));
            Assert.True(中继.等到(() => 状态.Contains("授权已续期")));
            Assert.Equal(1, 续期);
            r.停止();
            r.启动();
            Assert.True(中继.等到(() => r.状态().Contains(新票据), 30000));
            Assert.Equal(1, 续期);
            stop.Cancel();
            run.Wait(10000);
        }
    }

    [Fact]
    public void 续期票据仍在余量内_不立即再续期()
    {
        using (var r = new 中继("--expires-in 121000"))
        using (var stop = new CancellationTokenSource())
        {
            var 状态 = new ConcurrentQueue<string>();
            int 续期 = 0;
            // 设备时钟比签发方快：续期得到的票据在本机看来一百秒后到期，已在续期余量内。
            string 新票据 = 票据("ixlavio-mobile-device-v1", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 500);
            var client = new DeviceControlClient(选项(r), 状态.Enqueue) { RenewAccessToken = t => { Interlocked.Increment(ref 续期); return Task.FromResult(新票据); } };
            var run = client.RunAsync(stop.Token);
            Assert.True(中继.等到(() => 状态.Contains("授权已续期")));
            Thread.Sleep(2000);
            Assert.Equal(1, 续期);
            stop.Cancel();
            run.Wait(10000);
        }
    }

    [Fact]
    public void 续期票据用途变化_通知并重新连接()
    {
        using (var r = new 中继("--expires-in 121000"))
        using (var stop = new CancellationTokenSource())
        {
            long 现在 = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 第一张票据在十五秒后进入续期余量（给忙碌机器上的连接留出时间），再续期得到的是另一用途的票据。
            var 票据们 = new Queue<string>(new[] { 票据("ixlavio-mobile-device-v1", 现在 - 465), 票据("ixlavio-operations-device-v1", 现在) });
            int 通知 = 0;
            var 状态 = new ConcurrentQueue<string>();
            var client = new DeviceControlClient(选项(r), 状态.Enqueue)
            {
                RenewAccessToken = t => Task.FromResult(票据们.Count > 0 ? 票据们.Dequeue() : " "),
                AccessPurposeChanged = () => Interlocked.Increment(ref 通知),
            };
            var run = client.RunAsync(stop.Token);
            Assert.True(中继.等到(() => 通知 == 1, 45000));
            Assert.True(中继.等到(() => 状态.Contains("授权用途已变化，自动重新连接")));
            Assert.True(run.Wait(30000));
        }
    }

    [Fact]
    public void 故障功能_回执只交一次且本机故障上报()
    {
        using (var r = new 中继())
        using (var stop = new CancellationTokenSource())
        {
            string id = Guid.NewGuid().ToString("D");
            var 回执 = new ConcurrentQueue<string>();
            var feature = new IncidentControlFeature(() => "[{\"incidentId\":\"" + id + "\",\"kind\":\"printer\",\"message\":\"缺纸\"}]", 回执.Enqueue);
            var run = new DeviceControlClient(选项(r), s => { }, null, feature).RunAsync(stop.Token);
            Assert.True(中继.等到(() => 回执.Count == 1));
            Assert.Contains(id, 回执.Single());
            Assert.Contains(id, r.状态());
            var receipt = new IncidentReceipt { IncidentId = id, DeviceId = "device-1", State = "resolved" };
            feature.AcceptResolvedReceipt(receipt, "device-1", () => { }, s => { });
            feature.AcceptResolvedReceipt(new IncidentReceipt { IncidentId = Guid.NewGuid().ToString("D"), DeviceId = "other", State = "resolved" }, "device-1", () => { }, s => { });
            Thread.Sleep(6000);
            Assert.Single(回执);
            stop.Cancel();
            run.Wait(10000);
        }
    }

    [Fact]
    public void 设备令牌错误_中继以unauthorized拒绝()
    {
        using (var r = new 中继("--device-token other-token"))
        using (var stop = new CancellationTokenSource())
        {
            var 状态 = new ConcurrentQueue<string>();
            var feature = new IncidentControlFeature(() => "[{\"incidentId\":\"" + Guid.NewGuid().ToString("D") + "\",\"kind\":\"printer\",\"message\":\"缺纸\"}]", s => { });
            var run = new DeviceControlClient(选项(r), 状态.Enqueue, null, feature).RunAsync(stop.Token);
            Assert.True(中继.等到(() => 状态.Contains("故障上报待续：HubException:unauthorized")), string.Join("\n", 状态));
            Assert.Contains("\"incidents\":[]", r.状态());
            stop.Cancel();
            run.Wait(10000);
        }
    }

    [Fact]
    public void 回执保存失败_忘记编号并中断会话()
    {
        int 次数 = 0, 中断 = 0;
        var feature = new IncidentControlFeature(() => "[]", s => { if (++次数 == 1) throw new IOException("磁盘满"); });
        var receipt = new IncidentReceipt { IncidentId = Guid.NewGuid().ToString("D"), DeviceId = "d", State = "resolved" };
        feature.AcceptResolvedReceipt(receipt, "d", () => 中断++, s => { });
        feature.AcceptResolvedReceipt(receipt, "d", () => 中断++, s => { });
        Assert.Equal(2, 次数);
        Assert.Equal(1, 中断);
    }

    sealed class 假更新桥 : ILauncherUpdateBridge
    {
        public readonly ConcurrentQueue<DeviceUpdateRegistration> 路线 = new ConcurrentQueue<DeviceUpdateRegistration>();
        public readonly List<DeviceUpdateResult> 结果 = new List<DeviceUpdateResult>();
        public int 检查;
        public bool Supported => true;
        public string ResultsDirectory { get; } = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));
        public void SaveRoute(string serverUrl, DeviceUpdateRegistration registration) { 路线.Enqueue(registration); }
        public Task RequestCheckAsync(CancellationToken cancellation) { Interlocked.Increment(ref 检查); return Task.CompletedTask; }
        public DeviceUpdateResult[] ReadResults() { lock (结果) return 结果.ToArray(); }
        public void Acknowledge(DeviceUpdateResult result) { lock (结果) 结果.Remove(result); }
    }

    [Fact]
    public void 更新功能_登记保存路线请求检查并上报结果()
    {
        using (var r = new 中继())
        using (var stop = new CancellationTokenSource())
        {
            var 桥 = new 假更新桥();
            桥.结果.Add(new DeviceUpdateResult { RequestId = "req-1", Revision = 1, Status = "installed" });
            var run = new DeviceControlClient(选项(r), s => { }, null, new DeviceUpdateControlFeature(r.地址, 桥)).RunAsync(stop.Token);
            Assert.True(中继.等到(() => 桥.路线.Count == 1 && 桥.检查 == 1));
            Assert.Equal("device-1", 桥.路线.Single().DeviceId);
            Assert.True(中继.等到(() => r.状态().Contains("req-1")));
            Assert.True(中继.等到(() => 桥.ReadResults().Length == 0));
            r.发送("/admin/update-assigned");
            Assert.True(中继.等到(() => 桥.路线.Count == 2 && 桥.路线.Last().Revision == 2));
            stop.Cancel();
            run.Wait(10000);
            Directory.Delete(桥.ResultsDirectory, true);
        }
    }

    [Fact]
    public void 更新检查失败_持久阻断的代码只报告()
    {
        Assert.True(NativeUpdateCheckException.需要持久阻断(3021));
        Assert.False(NativeUpdateCheckException.需要持久阻断(1));
        Assert.Equal("NativeUpdateCheckException:native_3021", DeviceControlClient.FailureCode(new NativeUpdateCheckException(3021, null, 5)));
        Assert.False(new LauncherUpdateBridge(Path.Combine(Path.GetTempPath(), "none.exe"), Path.GetTempPath()).Supported);
        // 结果目录里一个半写的文件不挡住其他结果。
        var 桥 = new LauncherUpdateBridge(null, Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(桥.ResultsDirectory);
        File.WriteAllText(Path.Combine(桥.ResultsDirectory, "a.json"), "{\"requestId\":\"req-a\",\"revision\":1,\"status\":\"installed\"}");
        File.WriteAllText(Path.Combine(桥.ResultsDirectory, "b.json"), "{\"requestId\":\"req-");
        File.WriteAllText(Path.Combine(桥.ResultsDirectory, "c.json"), "{\"requestId\":\"req-c\",\"revision\":2,\"status\":\"failed\"}");
        Assert.Equal(new[] { "req-a", "req-c" }, 桥.ReadResults().Select(x => x.RequestId));
        Directory.Delete(Path.GetDirectoryName(桥.ResultsDirectory), true);
    }

    [Fact]
    public void 失败代码与重试策略()
    {
        Assert.Equal("remote_closed", DeviceControlClient.FailureCode(null));
        Assert.Equal("InvalidOperationException -> TaskCanceledException:timeout_or_cancelled", DeviceControlClient.FailureCode(new InvalidOperationException("x", new TaskCanceledException())));
        Assert.Equal("HubException:busy", DeviceControlClient.FailureCode(new HubException("An unexpected error occurred invoking 'ReportIncident' on the server. HubException: busy")));
        Assert.Equal("HubException:unclassified", DeviceControlClient.FailureCode(new HubException("An unexpected error occurred invoking 'Other' on the server. HubException: busy")));
        Assert.Equal(ControlRetryAction.WaitForRevision, ControlFailurePolicy.Action(new Exception("x", new HubException("conflict"))));
        Assert.Equal(ControlRetryAction.WaitForConnection, ControlFailurePolicy.Action(new HubException("forbidden")));
        Assert.Equal(ControlRetryAction.Reconnect, ControlFailurePolicy.Action(new HubException("superseded")));
        Assert.Equal(ControlRetryAction.Retry, ControlFailurePolicy.Action(new HubException("busy")));
        Assert.Equal(ControlRetryAction.Retry, ControlFailurePolicy.Action(null));
    }

    [Fact]
    public void 连接选项_明文只许回环()
    {
        new DeviceConnectionOptions { ServerUrl = "https://relay.example", DeviceId = "d", DeviceToken = "t" }.Validate();
        Assert.Throws<ArgumentException>(() => new DeviceConnectionOptions { ServerUrl = "http://relay.example", DeviceId = "d", DeviceToken = "t" }.Validate());
        Assert.Throws<ArgumentException>(() => new DeviceConnectionOptions { ServerUrl = "http://127.0.0.1:1", DeviceId = "d", DeviceToken = "" }.Validate());
        Assert.Throws<ArgumentNullException>(() => new DeviceControlClient(null, null));
    }
}
