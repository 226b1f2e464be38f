using System;
using System.IO;
using Evtelix.DeviceControl.Execution;
using Xunit;

public class 执行生命周期Tests : IDisposable
{
    readonly string 根 = Path.Combine(Path.GetTempPath(), "exec-" + Guid.NewGuid().ToString("N"));
    DateTimeOffset 现在 = DateTimeOffset.FromUnixTimeMilliseconds(1700000000000);

    public void Dispose() { try { Directory.Delete(根, true); } catch { } }

    ExecutionLifecycle 打开(ExecutionRetentionPolicy 策略 = null) => new ExecutionLifecycle("device-1", 根, () => 现在, 策略);

    /// <summary>A version 7 task id created at the given time.</summary>
    static string 任务编号(DateTimeOffset 创建)
    {
        string 时间 = 创建.ToUnixTimeMilliseconds().ToString("x12");
        string 随机 = Guid.NewGuid().ToString("N");
        return 时间.Substring(0, 8) + "-" + 时间.Substring(8, 4) + "-7" + 随机.Substring(0, 3) + "-8" + 随机.Substring(3, 3) + "-" + 随机.Substring(6, 12);
    }

    ExecutionRequest 请求(DateTimeOffset 创建) => new ExecutionRequest { TaskId = 任务编号(创建), DeviceId = "device-1", Operation = "start", FileName = "tool.exe", ExpiresAt = 创建.ToUnixTimeMilliseconds() + 240000 };

    [Fact]
    public void 接纳_五分钟窗口旧编号与时钟回拨()
    {
        var 生命周期 = 打开();
        Assert.Null(生命周期.CheckNew(请求(现在.AddSeconds(-10))));
        Assert.Equal("expired", 生命周期.CheckNew(请求(现在.AddMinutes(-6))));
        Assert.Equal("expired", 生命周期.CheckNew(请求(现在.AddMinutes(1))));
        Assert.Equal("legacy_task_id", 生命周期.CheckNew(new ExecutionRequest { TaskId = Guid.NewGuid().ToString("D"), DeviceId = "device-1", Operation = "start", ExpiresAt = 现在.ToUnixTimeMilliseconds() + 1000 }));
        var 回拨前 = 现在;
        现在 = 现在.AddMinutes(-2);
        Assert.Equal("clock_error", 生命周期.CheckNew(请求(现在)));
        现在 = 回拨前;
        Assert.Equal("storage_pressure", 打开(new ExecutionRetentionPolicy { MaxPendingBytes = 1024 }).Reserve(0, true));
        Assert.Null(生命周期.Reserve(100, true));
        Assert.Equal("storage_pressure", 生命周期.Reserve(-1, false));
    }

    [Fact]
    public void 开始完成交付_维护后成摘要并在重开后仍在()
    {
        var 生命周期 = 打开();
        var 任务 = 请求(现在);
        Assert.Null(生命周期.CheckNew(任务));
        Directory.CreateDirectory(Path.Combine(根, 任务.TaskId));
        File.WriteAllText(Path.Combine(根, 任务.TaskId, "task.json"), "{}");
        生命周期.Started(任务);
        Assert.True(生命周期.IsPending(任务.TaskId));
        var 结果 = ExecutionReply.For(任务, "ok");
        结果.State = "completed"; 结果.ExitCode = 0;
        生命周期.Completed(任务, 结果);
        Assert.Equal("pending", 结果.DeliveryState);
        生命周期.Delivered(任务.TaskId);
        Assert.False(生命周期.IsPending(任务.TaskId));
        File.Delete(Path.Combine(根, 任务.TaskId, "task.json"));
        现在 = 现在.AddDays(2);
        Assert.Contains(任务.TaskId, 生命周期.Maintain(id => false));
        var 摘要 = Assert.Single(生命周期.ReadSummaries());
        Assert.Equal("completed", 摘要.State);
        Assert.Equal("tool.exe", 摘要.Program);
        Assert.True(打开().TryReadSummary(任务, out var 回复));
        Assert.Equal("ok", 回复.Code);
        Assert.True(回复.DetailsExpired);
        Assert.Equal("relay_received", 回复.DeliveryState);
        var 改动 = 请求(现在); 改动.TaskId = 任务.TaskId; 改动.FileName = "other.exe";
        Assert.True(打开().TryReadSummary(改动, out 回复));
        Assert.Equal("conflict", 回复.Code);
        // A retired task id is too old to be accepted again.
        Assert.Equal("expired", 打开().CheckNew(任务));
    }

    [Fact]
    public void 状态丢失_拒绝新任务()
    {
        打开();
        File.Delete(Path.Combine(根, "lifecycle.v1.json"));
        Assert.Equal("storage_pressure", 打开().CheckNew(请求(现在)));
    }
}
