using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using windows;
using windows.微信清理;
using Xunit;

public class 磁盘清理Tests
{
    const long GiB = 磁盘清理策略.一GiB;

    internal class 测试后端 : I磁盘清理后端
    {
        public long 可用 = 50 * GiB, 总 = 100 * GiB;
        public readonly List<磁盘清理候选文件> 文件 = new List<磁盘清理候选文件>();
        public readonly ManualResetEventSlim 放行 = new ManualResetEventSlim(true);
        public Func<磁盘清理候选文件, 磁盘清理文件结果> 删除 = null;
        public int 删除次数;
        public 磁盘空间信息 读取系统盘空间() => new 磁盘空间信息 { 根目录 = "/", 可用字节 = Interlocked.Read(ref 可用), 总字节 = 总 };
        public IReadOnlyList<磁盘清理目标> 发现目标(bool 忽略年龄) => new[] { new 磁盘清理目标 { 根目录 = "/测试", 名称 = "测试目标" } };
        public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 忽略年龄, DateTime 当前时间Utc) { lock (文件) return 文件.ToArray(); }
        public 磁盘清理文件结果 删除文件(磁盘清理目标 目标, 磁盘清理候选文件 候选)
        {
            放行.Wait();
            Interlocked.Increment(ref 删除次数);
            if (删除 != null) return 删除(候选);
            lock (文件) 文件.Remove(候选);
            Interlocked.Add(ref 可用, 候选.字节数);
            return new 磁盘清理文件结果 { 已删除 = true, 字节数 = 候选.字节数 };
        }
        public 测试后端 加文件(int 个数, long 字节数)
        {
            for (int i = 0; i < 个数; i++) 文件.Add(new 磁盘清理候选文件 { 路径 = "/测试/" + i, 字节数 = 字节数 });
            return this;
        }
    }

    sealed class 专项测试后端 : 测试后端, I磁盘专项清理后端
    {
        public int 专项次数;
        public 磁盘专项清理结果 执行专项清理(TimeSpan 时间预算, CancellationToken 取消令牌)
        {
            专项次数++;
            return new 磁盘专项清理结果 { 状态 = 磁盘专项状态.已完成, 已删除文件数 = 1, 摘要 = "删除伪装程序 1 个" };
        }
    }

    static 磁盘清理进度 运行至结束(磁盘清理服务 服务, Func<bool> 开始)
    {
        var 结束 = new TaskCompletionSource<磁盘清理进度>();
        服务.进度更新 += 进度 => { if (!进度.正在运行 && 进度.停止原因 != 磁盘清理停止原因.未开始) 结束.TrySetResult(进度); };
        Assert.True(开始());
        Assert.True(结束.Task.Wait(20000), "清理没有结束");
        return 结束.Task.Result;
    }

    [Fact]
    public void 服务_最大清理删除全部候选后以候选耗尽结束()
    {
        var 后端 = new 测试后端().加文件(3, 1000);
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        var 任务 = 服务.创建系统清理任务(磁盘清理请求.最大清理());
        var 任务进度 = new List<磁盘清理任务>();
        服务.系统清理任务进度更新 += (所属, _) => { lock (任务进度) 任务进度.Add(所属); };
        var 结果 = 运行至结束(服务, () => 服务.尝试开始(任务));
        Assert.Equal(磁盘清理停止原因.候选耗尽, 结果.停止原因);
        Assert.Equal(3, 结果.已删除文件数);
        lock (任务进度) Assert.All(任务进度, 所属 => Assert.Same(任务, 所属));
        Assert.Equal(3000, 结果.实际释放字节数);
        Assert.Equal(结果.停止原因, 服务.最新进度.停止原因);
    }

    [Fact]
    public void 服务_运行中拒绝第二次开始_请求停止以用户停止结束()
    {
        var 后端 = new 测试后端().加文件(5, 10);
        后端.放行.Reset();
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        var 结果 = 运行至结束(服务, () =>
        {
            Assert.True(服务.尝试开始(磁盘清理请求.最大清理()));
            Assert.False(服务.尝试开始(磁盘清理请求.最大清理()));
            服务.请求停止();
            后端.放行.Set();
            return true;
        });
        Assert.Equal(磁盘清理停止原因.用户停止, 结果.停止原因);
        Assert.True(后端.删除次数 <= 1);
    }

    [Fact]
    public void 服务_启动后自动检查空间充足时结束_停止调度后不再接受自动请求()
    {
        var 后端 = new 测试后端().加文件(2, 10);
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        // A listener that waits on another thread reading the service state must not deadlock.
        bool 他线程可读 = true;
        服务.进度更新 += 进度 => { if (进度.当前阶段 == "准备中") 他线程可读 &= Task.Run(() => 服务.最新进度).Wait(5000); };
        var 结果 = 运行至结束(服务, () => { 服务.启动(); return true; });
        Assert.True(他线程可读);
        Assert.Equal(磁盘清理停止原因.空间正常, 结果.停止原因);
        Assert.Equal("软件启动", 结果.触发原因);
        Assert.Equal(0, 后端.删除次数);
        服务.停止自动调度();
        Assert.False(服务.自动清理已启用);
        Assert.False(服务.尝试开始(磁盘清理请求.自动请求()));
    }

    [Fact]
    public void 服务_预算用尽时不删除()
    {
        var 后端 = new 测试后端().加文件(2, 10);
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.Zero);
        var 结果 = 运行至结束(服务, () => 服务.尝试开始(磁盘清理请求.最大清理()));
        Assert.Equal(磁盘清理停止原因.时间预算, 结果.停止原因);
        Assert.Equal(0, 后端.删除次数);
    }

    [Fact]
    public void 服务_大容量系统盘空间不足时自动清理等待用户选择()
    {
        var 后端 = new 测试后端 { 可用 = GiB / 2, 总 = 200 * GiB }.加文件(2, 10);
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        var 需要选择 = new TaskCompletionSource<磁盘空间信息>();
        服务.自动清理需要选择 += 空间 => 需要选择.TrySetResult(空间);
        var 结果 = 运行至结束(服务, () => 服务.尝试开始(磁盘清理请求.自动请求()));
        Assert.Equal(磁盘清理停止原因.等待用户选择, 结果.停止原因);
        Assert.True(需要选择.Task.Wait(10000));
        Assert.Equal(200 * GiB, 需要选择.Task.Result.总字节);
        Assert.Equal(0, 后端.删除次数);
    }

    [Fact]
    public void 服务_按释放量达到目标即停止_不足1GiB的请求被拒()
    {
        var 后端 = new 测试后端().加文件(5, 600L * 1024 * 1024);
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        Assert.False(服务.尝试开始(磁盘清理请求.按释放量(GiB - 1)));
        var 结果 = 运行至结束(服务, () => 服务.尝试开始(磁盘清理请求.按释放量(GiB)));
        Assert.Equal(磁盘清理停止原因.达到目标, 结果.停止原因);
        Assert.Equal(2, 后端.删除次数);
    }

    [Fact]
    public void 服务_文件占用触发一次专项清理并记录反馈()
    {
        var 后端 = new 专项测试后端();
        后端.加文件(3, 10);
        后端.删除 = 候选 => new 磁盘清理文件结果 { 问题分类 = 磁盘清理文件问题.文件占用, 错误码 = unchecked((int)0x80070020) };
        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        var 结果 = 运行至结束(服务, () => 服务.尝试开始(磁盘清理请求.最大清理()));
        Assert.Equal(1, 后端.专项次数);
        Assert.Equal(3, 结果.占用跳过数);
        Assert.Equal(磁盘专项状态.已清理, 结果.专项反馈.状态);
        Assert.Equal(磁盘专项状态.已清理, 服务.读取专项反馈().状态);
        Assert.Contains("0x80070020", 结果.错误详情);
    }

    [Fact]
    public void 策略_自动触发和三点调度的边界()
    {
        Assert.True(磁盘清理策略.自动请求应触发(GiB - 1));
        Assert.False(磁盘清理策略.自动请求应触发(GiB));
        Assert.True(磁盘清理策略.自动清理需要用户选择(0));
        Assert.False(磁盘清理策略.自动清理需要用户选择(128 * GiB));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 0, 0), 磁盘清理策略.计算下一次三点(new DateTime(2026, 1, 1, 3, 0, 0)));
        Assert.Equal(new DateTime(2026, 1, 1, 3, 0, 0), 磁盘清理策略.计算下一次三点(new DateTime(2026, 1, 1, 2, 59, 0)));
        Assert.True(磁盘清理策略.已达到定量目标(100, 50, 0));
        Assert.False(磁盘清理策略.已达到定量目标(100, 50, 1));
    }

    internal static string 新目录()
    {
        var 目录 = Path.Combine(Path.GetTempPath(), "磁盘清理测试-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(目录);
        return 目录;
    }

    internal static string 写文件(string 路径, int 字节数, TimeSpan 年龄 = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(路径));
        File.WriteAllBytes(路径, new byte[字节数]);
        File.SetLastWriteTimeUtc(路径, DateTime.UtcNow - 年龄);
        return 路径;
    }

    internal static void 链接(string 目标, string 链接路径)
    {
        using var 进程 = Process.Start(new ProcessStartInfo("ln", "-s \"" + 目标 + "\" \"" + 链接路径 + "\"") { UseShellExecute = false });
        进程.WaitForExit();
        Assert.Equal(0, 进程.ExitCode);
    }

    static Windows回收站清理器 回收站(Func<long> 项目数, Func<string, int> 清空)
        => new Windows回收站清理器((string 根, out long 字节, out long 项目) => { 项目 = 项目数(); 字节 = 项目 * 10; return 0; }, 清空);

    static 默认磁盘清理后端 默认后端(string 根, 微信4目录环境 环境 = null, List<string> 作业记录 = null)
        => new 默认磁盘清理后端("/", Path.Combine(根, "Temp"), "", Path.Combine(根, "Local"),
            环境 ?? new 微信4目录环境 { 本地应用数据目录 = Path.Combine(根, "Local") }, new[] { Path.Combine(根, "ProgramData") },
            回收站(() => 0, _ => throw new InvalidOperationException("回收站已空，不应清空")),
            盘 => { 作业记录?.Add(盘); return new Windows清理进程作业(new Windows清理进程句柄(Process.Start("true"))); });

    [Fact]
    public void 默认后端_最大清理清空临时目录和微信缓存_不跟随链接()
    {
        var 根 = 新目录();
        var 外部 = 写文件(Path.Combine(根, "外部", "保留.txt"), 5);
        写文件(Path.Combine(根, "Temp", "a.tmp"), 100, TimeSpan.FromDays(3));
        写文件(Path.Combine(根, "Temp", "子目录", "b.tmp"), 200);
        链接(Path.GetDirectoryName(外部), Path.Combine(根, "Temp", "目录链接"));
        链接(外部, Path.Combine(根, "Temp", "文件链接"));
        写文件(Path.Combine(根, "Local", "CrashDumps", "x.dmp"), 300);
        var 账号 = Path.Combine(根, "Local", "Tencent", "xwechat_files", "wxid_a");
        Directory.CreateDirectory(Path.Combine(账号, "msg"));
        写文件(Path.Combine(账号, "cache", "c.dat"), 400, TimeSpan.FromDays(3));
        var 图片 = 写文件(Path.Combine(账号, "FileStorage", "Image", "i.jpg"), 500, TimeSpan.FromDays(3));
        var 作业 = new List<string>();
        using var 服务 = new 磁盘清理服务(默认后端(根, null, 作业), TimeSpan.FromMinutes(2));

        var 结果 = 运行至结束(服务, () => 服务.尝试开始(磁盘清理请求.最大清理()));

        Assert.Equal(磁盘清理停止原因.候选耗尽, 结果.停止原因);
        Assert.Equal(4, 结果.已删除文件数);
        Assert.Equal(1000, 结果.已删除逻辑字节数);
        Assert.False(Directory.Exists(Path.Combine(根, "Temp", "子目录")));
        Assert.False(File.Exists(Path.Combine(根, "Local", "CrashDumps", "x.dmp")));
        Assert.False(File.Exists(Path.Combine(账号, "cache", "c.dat")));
        Assert.True(File.Exists(外部) && File.Exists(图片));
        Assert.Equal(new[] { "/" }, 作业);
    }

    [Fact]
    public void 默认后端_按年龄枚举_排除微信数据时不动微信缓存()
    {
        var 根 = 新目录();
        写文件(Path.Combine(根, "Temp", "旧.tmp"), 1, TimeSpan.FromDays(3));
        写文件(Path.Combine(根, "Temp", "新.tmp"), 1);
        var 账号 = Path.Combine(根, "Local", "Tencent", "xwechat_files", "wxid_a");
        Directory.CreateDirectory(Path.Combine(账号, "msg"));
        var 缓存 = 写文件(Path.Combine(账号, "cache", "c.dat"), 1, TimeSpan.FromDays(3));
        var 后端 = 默认后端(根);
        var 临时 = 后端.发现目标(false).Single(x => x.名称 == "用户临时文件");
        Assert.Equal(new[] { "旧.tmp" }, 后端.枚举可删除文件(临时, false, DateTime.UtcNow).Select(x => Path.GetFileName(x.路径)));
        Assert.Equal(2, 后端.枚举可删除文件(临时, true, DateTime.UtcNow).Count);

        using var 服务 = new 磁盘清理服务(后端, TimeSpan.FromMinutes(2));
        var 请求 = 磁盘清理请求.按释放量(1000 * GiB);
        请求.排除微信数据 = true;
        var 结果 = 运行至结束(服务, () => 服务.尝试开始(请求));
        Assert.Equal(磁盘清理停止原因.候选耗尽, 结果.停止原因);
        Assert.True(File.Exists(缓存));
        Assert.True(File.Exists(Path.Combine(根, "Temp", "新.tmp")));
        Assert.False(File.Exists(Path.Combine(根, "Temp", "旧.tmp")));
    }

    [Fact]
    public void 专项反馈_保存后读回_中断的写入标记要求复核()
    {
        var 根 = 新目录();
        var 维护根 = Path.Combine(根, "ProgramData");
        var 时间 = DateTime.UtcNow.AddMinutes(-1);
        var 反馈 = 磁盘专项反馈.更新(null, 磁盘专项状态.已清理, "删除伪装程序 2 个", 时间);
        Assert.False(磁盘专项反馈存储.保存(维护根, 反馈).记录不可用);

        using (var 服务 = new 磁盘清理服务(默认后端(根), TimeSpan.FromMinutes(2)))
        {
            var 读回 = 服务.读取专项反馈();
            Assert.Equal(磁盘专项状态.已清理, 读回.状态);
            Assert.Equal("删除伪装程序 2 个", 读回.最近清理摘要);
        }
        var 轮次 = Guid.NewGuid().ToString("N");
        磁盘专项反馈存储.开始更新(维护根, 轮次);
        var 中断 = 默认后端(根).读取专项反馈();
        Assert.Equal(磁盘专项状态.待复核, 中断.状态);
        Assert.True(中断.记录不可用);
        磁盘专项反馈存储.清除更新标记(维护根, 轮次);
        Assert.Equal(磁盘专项状态.已清理, 默认后端(根).读取专项反馈().状态);
    }

    [Fact]
    public void 路径安全_根目录边界_排除关键词_保留目录_链接()
    {
        var 根 = 新目录();
        Assert.False(磁盘清理路径安全.候选位于根目录下(根, 根));
        Assert.False(磁盘清理路径安全.候选位于根目录下(Path.Combine(根, "Temp"), Path.Combine(根, "Temp2", "a")));
        Assert.True(磁盘清理路径安全.候选位于根目录下(Path.Combine(根, "Temp"), Path.Combine(根, "Temp", "a")));
        Assert.True(磁盘清理路径安全.路径命中排除关键词(根, Path.Combine(根, "MyCache", "x"), new[] { "cache" }));
        Assert.True(磁盘清理路径安全.是根目录下保留目录(根, Path.Combine(根, "A"), new[] { "a" }));
        Assert.False(磁盘清理路径安全.是根目录下保留目录(根, Path.Combine(根, "A", "B"), new[] { "B" }));
        Assert.True(磁盘清理路径安全.路径位于受保护目录(Path.Combine(根, "P", "x"), new[] { Path.Combine(根, "P") }));
        var 文件 = 写文件(Path.Combine(根, "真实", "f"), 1);
        Assert.True(磁盘清理路径安全.路径链没有重解析点(根, 文件));
        链接(Path.Combine(根, "真实"), Path.Combine(根, "链接"));
        Assert.False(磁盘清理路径安全.路径链没有重解析点(根, Path.Combine(根, "链接", "f")));
        Assert.False(磁盘清理路径安全.完整路径链没有重解析点(Path.Combine(根, "链接", "f")));
    }

    [Fact]
    public void 异常诊断_列出根因错误码和调用位置()
    {
        Exception 异常;
        try { try { throw new IOException("内层", unchecked((int)0x80070020)); } catch (Exception 内层) { throw new InvalidOperationException("外层", 内层); } }
        catch (Exception 外层) { 异常 = 外层; }
        var 文本 = 清理异常诊断.格式化异常(异常);
        Assert.StartsWith("根因错误码：0x80070020", 文本);
        Assert.Contains("异常类型：System.IO.IOException", 文本);
        Assert.Contains("调用位置：磁盘清理Tests.异常诊断_列出根因错误码和调用位置", 文本);
        Assert.Equal("未提供异常信息", 清理异常诊断.格式化异常(null));
    }

    [Fact]
    public void 回收站_已空不清空_意外错误后确认为空不报错_失败抛出()
    {
        int 清空次数 = 0;
        回收站(() => 0, _ => ++清空次数).清空("C:\\");
        Assert.Equal(0, 清空次数);
        long 剩余 = 3;
        回收站(() => 剩余, _ => { 剩余 = 0; return unchecked((int)0x8000FFFF); }).清空("C:\\");
        var 异常 = Assert.Throws<COMException>(() => 回收站(() => 3, _ => unchecked((int)0x80004005)).清空("C:\\"));
        Assert.Equal(unchecked((int)0x80004005), 异常.ErrorCode);
    }

    [Fact]
    public void 进程作业_超时后停止会结束进程()
    {
        var 进程 = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
        var 句柄 = new Windows清理进程句柄(进程);
        using (var 作业 = new Windows清理进程作业(句柄))
        {
            Assert.False(作业.等待完成(TimeSpan.FromMilliseconds(100)));
            作业.停止();
            Assert.True(句柄.已退出);
        }
        using var 完成作业 = new Windows清理进程作业(new Windows清理进程句柄(Process.Start("true")));
        Assert.True(完成作业.等待完成(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void 安装包_只发现系统盘上30天前的安装程序_删除后计入字节()
    {
        var 根 = 新目录();
        var 缓存 = Path.Combine(根, "Package Cache", "{guid}");
        var 旧 = 写文件(Path.Combine(缓存, "vc_redist.msi"), 700, TimeSpan.FromDays(40));
        写文件(Path.Combine(缓存, "新.msi"), 1);
        写文件(Path.Combine(缓存, "说明.txt"), 1, TimeSpan.FromDays(40));
        var 候选 = 磁盘清理安装包.发现("/", 根, DateTime.UtcNow);
        Assert.Equal(new[] { "vc_redist.msi" }, 候选.Select(x => x.名称));
        Assert.Empty(磁盘清理安装包.发现("D:\\", 根, DateTime.UtcNow));
        var 结果 = 磁盘清理安装包.删除(候选[0]);
        Assert.True(结果.已删除);
        Assert.Equal(700, 结果.字节数);
        Assert.False(File.Exists(旧));
        Assert.Equal(磁盘清理文件问题.已不存在, 磁盘清理安装包.删除(候选[0]).问题分类);
    }
}
