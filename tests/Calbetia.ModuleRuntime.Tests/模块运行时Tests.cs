using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Calbetia.ModuleRuntime;
using Xunit;

public sealed class 模块运行时Tests : IDisposable
{
    readonly string 根 = Path.Combine(Path.GetTempPath(), "mrt-" + Guid.NewGuid().ToString("N"));
    string 程序 => Path.Combine(根, "app");
    string 状态 => Path.Combine(根, "state");
    readonly ConcurrentQueue<模块状态快照> 快照 = new ConcurrentQueue<模块状态快照>();

    public void Dispose() { try { Directory.Delete(根, true); } catch { } }

    static string 哈希(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

    object 模块(string id, string adapter, object[] dependencies, bool 坏文件 = false)
    {
        byte[] 内容 = Encoding.UTF8.GetBytes("内容-" + id);
        Directory.CreateDirectory(Path.Combine(程序, "payload"));
        File.WriteAllBytes(Path.Combine(程序, "payload", id + ".bin"), 内容);
        return new { id, version = "1.0", files = new[] { new { path = "data/" + id + ".bin", sha256 = 坏文件 ? new string('0', 64) : 哈希(内容), size = (long)内容.Length, downloadUrls = new[] { "payload/" + id + ".bin" } } }, dependencies, adapter = new { id = adapter, entry = "data/" + id + ".bin" } };
    }

    static object 依赖(string id, string requirement, string trigger) => new { moduleId = id, version = "1.0", requirement, trigger };

    模块服务 打开()
    {
        var json = new JavaScriptSerializer();
        var modules = new[]
        {
            模块("base", "files-v1", new object[0]),
            模块("voice", "files-v1", new[] { 依赖("base", "required", "beforeOwnerReady"), 依赖("extra", "optional", "onUse") }),
            模块("extra", "files-v1", new object[0]),
            模块("kept", "kept-v1", new object[0]),
            模块("broken", "files-v1", new object[0], 坏文件: true),
        };
        string 清单 = json.Serialize(new { releaseId = "r1", moduleCatalog = new { schemaVersion = 1, minFrameworkVersion = "1.0.0", entryModuleId = "voice", modules } });
        File.WriteAllText(Path.Combine(程序, "release.manifest.json"), 清单, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(程序, "module-package.json"), json.Serialize(new { protocolVersion = 1, delivery = "installer-v1", releaseId = "r1", manifestHash = 哈希(Encoding.UTF8.GetBytes(清单)) }));
        var 服务 = new 模块服务(new 模块运行上下文(程序, 状态, 程序, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "收钱快报更新核心.exe")));
        服务.状态变化 += s => 快照.Enqueue(s);
        return 服务;
    }

    sealed class 保留激活器 : 模块激活器
    {
        public int 激活次数, 释放次数;
        public string 标识 => "kept-v1";
        public bool 可取消 => true;
        public bool 保留到进程退出 => true;
        public Task<bool> 探测就绪Async(模块激活上下文 context, object capability, CancellationToken token) => Task.FromResult(true);
        public Task<object> 激活Async(模块激活上下文 context, CancellationToken token) { 激活次数++; return Task.FromResult<object>(context.材料.根目录); }
        public Task<bool> 释放Async(模块激活上下文 context, object capability) { 释放次数++; return Task.FromResult(true); }
    }

    [Fact]
    public void 获取就绪_依赖先就绪_释放后记录日志()
    {
        var 服务 = 打开();
        Assert.True(服务.已登记("voice"));
        Assert.False(服务.已登记("none"));
        using (var 句柄 = 服务.获取就绪Async<string>("voice", "s1").GetAwaiter().GetResult())
        {
            Assert.Equal(参与方式.CreatedTask, 句柄.参与);
            Assert.Equal(Path.Combine(状态, "modules", "voice", "1.0", 句柄.材料.清单哈希), 句柄.材料.根目录);
            Assert.Equal("内容-voice", File.ReadAllText(Path.Combine(句柄.材料.根目录, "data", "voice.bin")));
            Assert.True(File.Exists(Path.Combine(状态, "modules", "base", "1.0", 句柄.材料.清单哈希, "data", "base.bin")));
            var 顺序 = 快照.Where(s => s.阶段 == "ready").Select(s => s.模块ID).ToArray();
            Assert.Equal(new[] { "base", "voice" }, 顺序);
        }
        SpinWait.SpinUntil(() => 快照.Count(s => s.阶段 == "released") == 2, 5000);
        Assert.All(快照.Where(s => s.阶段 == "released"), s => Assert.Equal(激活状态.Released, s.激活));
        string 日志 = File.ReadAllText(Directory.GetFiles(Path.Combine(状态, "module-logs"), "module-*.jsonl").Single());
        Assert.Contains("\"phase\":\"released\"", 日志);
    }

    [Fact]
    public void 并发获取_加入同一次激活且只运行一次核心()
    {
        var 服务 = 打开();
        var 甲 = 服务.获取就绪Async<string>("extra", "s1");
        var 乙 = 服务.获取就绪Async<string>("extra", "s1");
        using (var a = 甲.GetAwaiter().GetResult())
        using (var b = 乙.GetAwaiter().GetResult())
        {
            Assert.Equal(参与方式.CreatedTask, a.参与);
            Assert.NotEqual(参与方式.CreatedTask, b.参与);
            Assert.Single(Directory.GetDirectories(Path.Combine(状态, "module-requests")));
        }
    }

    [Fact]
    public void 用户准备文件_显式重试不并入自动准备()
    {
        var 服务 = 打开();
        var 自动 = 服务.确保文件Async("extra");
        var 显式 = 服务.用户准备文件Async("extra");
        Assert.Equal("extra", 显式.GetAwaiter().GetResult().模块ID);
        自动.GetAwaiter().GetResult();
        var 模式 = Directory.GetFiles(Path.Combine(状态, "module-requests"), "request.json", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        Assert.Contains(模式, t => t.Contains("\"startupMode\":\"explicit\""));
        Assert.Contains(模式, t => t.Contains("\"startupMode\":\"automatic\""));
    }

    [Fact]
    public void 准备失败_报告失败并以失败状态释放()
    {
        var 服务 = 打开();
        var 错误 = Assert.Throws<模块异常>(() => 服务.获取就绪Async<string>("broken", "s1").GetAwaiter().GetResult());
        Assert.Equal("file-mismatch", 错误.错误码);
        SpinWait.SpinUntil(() => 快照.Any(s => s.阶段 == "released"), 5000);
        var 释放 = 快照.Single(s => s.阶段 == "released");
        Assert.Equal(文件状态.Failed, 释放.文件);
        Assert.Equal(调用状态.Failed, 释放.调用);
    }

    [Fact]
    public void 按需依赖_需要所属模块就绪()
    {
        var 服务 = 打开();
        var 错误 = Assert.Throws<模块异常>(() => 服务.获取按需依赖Async<string>("voice", "extra", "s1").GetAwaiter().GetResult());
        Assert.Equal("owner-not-ready", 错误.错误码);
        using (服务.获取就绪Async<string>("voice", "s1").GetAwaiter().GetResult())
        using (var 依赖 = 服务.获取按需依赖Async<string>("voice", "extra", "s1").GetAwaiter().GetResult())
            Assert.EndsWith("extra" + Path.DirectorySeparatorChar + "1.0" + Path.DirectorySeparatorChar + 依赖.材料.清单哈希, 依赖.材料.根目录);
        Assert.Throws<InvalidOperationException>(() => 服务.获取按需依赖Async<string>("voice", "base", "s1").GetAwaiter().GetResult());
    }

    [Fact]
    public void 使失效_无人使用的保留实例被拆除后可重新激活()
    {
        var 服务 = 打开();
        var 激活器 = new 保留激活器();
        服务.注册(激活器);
        Assert.Throws<ArgumentException>(() => 服务.注册(激活器));
        服务.获取就绪Async<string>("kept", "s1").GetAwaiter().GetResult().Dispose();
        using (var 再次 = 服务.获取就绪Async<string>("kept", "s1").GetAwaiter().GetResult())
            Assert.Equal(参与方式.ReusedResult, 再次.参与);
        服务.使失效("kept", "s1");
        using (var 新的 = 服务.获取就绪Async<string>("kept", "s1").GetAwaiter().GetResult())
            Assert.Equal(参与方式.CreatedTask, 新的.参与);
        Assert.Equal(2, 激活器.激活次数);
        Assert.Equal(1, 激活器.释放次数);
    }

    [Fact]
    public void 使用中使失效_句柄收到通知且释放前拒绝新用户()
    {
        var 服务 = 打开();
        var 句柄 = 服务.获取就绪Async<string>("extra", "s1").GetAwaiter().GetResult();
        服务.使失效("extra", "s1");
        Assert.True(句柄.失效通知.IsCancellationRequested);
        Assert.Equal("capability-invalid", Assert.Throws<模块异常>(() => 服务.获取就绪Async<string>("extra", "s1").GetAwaiter().GetResult()).错误码);
        句柄.释放Async().GetAwaiter().GetResult();
        Assert.True(服务.重验恢复Async("extra", "s1").GetAwaiter().GetResult());
        using (服务.获取就绪Async<string>("extra", "s1").GetAwaiter().GetResult()) { }
    }

    [Fact]
    public void 关闭作用域_通知句柄并拒绝新用户()
    {
        var 服务 = 打开();
        var 句柄 = 服务.获取就绪Async<string>("extra", "s2").GetAwaiter().GetResult();
        服务.关闭作用域("s2");
        Assert.True(句柄.失效通知.IsCancellationRequested);
        Assert.Throws<OperationCanceledException>(() => 服务.获取就绪Async<string>("extra", "s2").GetAwaiter().GetResult());
        句柄.Dispose();
    }

    [Fact]
    public void 尝试发现_需要模块包描述和更新核心()
    {
        打开();
        Assert.Null(模块运行上下文.尝试发现(Path.Combine(根, "nothing")));
        Assert.Null(模块运行上下文.尝试发现(程序));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "收钱快报更新核心.exe"), Path.Combine(程序, "收钱快报更新核心.exe"));
        var 上下文 = 模块运行上下文.尝试发现(程序);
        Assert.Equal("r1", 上下文.发布版本);
        Assert.Equal(Path.Combine(程序, "收钱快报更新核心.exe"), 上下文.更新核心);
        Assert.Null(模块宿主.当前);
        File.WriteAllText(Path.Combine(程序, "release.manifest.json"), "{\"releaseId\":\"r1\"}");
        Assert.Null(模块运行上下文.尝试发现(程序));
    }
}
